/*
 * Shows a PreviewScene as a lit 3D view you can orbit, and turns mouse clicks on its meshes back
 * into engine coordinates for the scene's pick callback. Setting Scene runs Rebuild, which
 * recreates every model, fits the camera to the mesh bounds, and runs any new view command or
 * wiggle. It then calls Place, which sets the camera from yaw, pitch, dist, center and pan and
 * redraws the numbered 2D chips over the projected pick points. Mouse and keyboard handlers only
 * change those camera fields and call Place again. Palette brush changes are merged into one
 * Rebuild that keeps the current view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ZoneModStudio.Core.Import3d;

namespace ZoneModStudio.App.Ui
{
    /// Interactive draft preview: orbit/zoom with the mouse, click a pick point
    /// to tell the app where a handle goes, hinge wiggle on request. Owns no
    /// data - everything arrives in the PreviewScene.
    public sealed class ModelPreview : Border
    {
        /// <summary>
        /// Every new Scene value rebuilds all 3D content. The old value is passed along so Rebuild
        /// can tell a first scene (old null) from a replacement when deciding whether to keep the
        /// camera.
        /// </summary>
        public static readonly DependencyProperty SceneProperty = DependencyProperty.Register(
            nameof(Scene), typeof(PreviewScene), typeof(ModelPreview),
            new FrameworkPropertyMetadata(null, (d, e) => ((ModelPreview)d).Rebuild(e.OldValue as PreviewScene)));

        /// <summary>
        /// These are the palette resource keys read for brushes. Keys must stay above Themed,
        /// because static initializers run in textual order and MakeThemed reads Keys.
        /// </summary>
        static readonly string[] Keys = { "Metal", "GoldText", "Info", "Bright", "Disabled", "Muted", "Good", "Gold", "Bg", "Text" };
        static readonly Dictionary<string, DependencyProperty> Themed = MakeThemed();
        public PreviewScene Scene { get { return (PreviewScene)GetValue(SceneProperty); } set { SetValue(SceneProperty, value); } }

        readonly Viewport3D vp = new Viewport3D();
        readonly PerspectiveCamera cam = new PerspectiveCamera { FieldOfView = 35 };
        readonly ModelVisual3D root = new ModelVisual3D();
        /// <summary>
        /// Holds scene meshes only, mapped from model to node name. HitAt checks it so clicks on
        /// the ghost, sockets or pick markers are ignored.
        /// </summary>
        readonly Dictionary<GeometryModel3D, string> nodes = new Dictionary<GeometryModel3D, string>();
        /// <summary>
        /// Maps a node name to its model so Wiggle can find it. When two meshes share a node name,
        /// the later one wins.
        /// </summary>
        readonly Dictionary<string, GeometryModel3D> byNode = new Dictionary<string, GeometryModel3D>(StringComparer.Ordinal);
        Point3D center;
        /// <summary>
        /// Orbit state in viewport (Y up) space. Yaw and pitch are in degrees and dist is the
        /// camera's distance from the target, which is center plus pan. Extent is the largest side
        /// of the bounds and sets the zoom limits.
        /// </summary>
        double yaw = -20, pitch = 12, dist = 100, extent = 50;
        Vector3D pan;
        Point down;
        /// <summary>
        /// down is the last mouse position seen during a drag. moved turns true after 3 pixels of
        /// travel, which separates a click from a drag. right selects panning over orbiting.
        /// </summary>
        bool dragging, moved, right;
        /// <summary>
        /// These hold the last ViewSeq and WiggleSeq acted on. Starting at -1 lets a first sequence
        /// number of zero or above run.
        /// </summary>
        int seen = -1, viewSeen = -1;
        DispatcherTimer timer;

        public ModelPreview()
        {
            vp.Camera = cam;
            vp.Children.Add(root);
            vp.ClipToBounds = true;
            // labels and brushes are instance field initializers, so they already exist when this
            // constructor body runs, even though they are declared further down.
            var grid = new Grid();
            grid.Children.Add(vp);
            grid.Children.Add(labels);      //> Over the 3D so the numbers always win
            Child = grid;
            Background = Brushes.Transparent;
            ClipToBounds = true;
            Focusable = true;
            MinHeight = 100;
            Cursor = Cursors.Cross;
            foreach (string key in Keys)
            {
                DependencyProperty dp;
                if (!Themed.TryGetValue(key, out dp)) continue;
                // Every key in Keys has a property from MakeThemed, so each key gets a brushes
                // entry here.
                brushes[key] = dp;
                //> A resource reference resolves the current palette brush and
                //>  follows it when the resources change.
                SetResourceReference(dp, key);
            }
            // Chip positions depend on the viewport size through Project, so a resize redraws
            // them.
            SizeChanged += (o, e) => PlaceLabels();
        }

        //> Theme key -> the dependency property that holds that palette brush.
        readonly Dictionary<string, DependencyProperty> brushes = new Dictionary<string, DependencyProperty>(StringComparer.Ordinal);
        /// <summary>
        /// True while a rebuild is queued, so the burst of brush callbacks from one theme switch
        /// schedules only one Rebuild.
        /// </summary>
        bool themePending;
        static Dictionary<string, DependencyProperty> MakeThemed()
        {
            var dict = new Dictionary<string, DependencyProperty>(StringComparer.Ordinal);
            // Registers one Brush property per key, named "Theme" plus the key. Each change is
            // routed to ThemeChanged on the instance.
            foreach (string key in Keys)
                dict[key] = DependencyProperty.Register("Theme" + key, typeof(Brush), typeof(ModelPreview),
                    new FrameworkPropertyMetadata(null, (d, e) => ((ModelPreview)d).ThemeChanged()));
            return dict;
        }

        //> A theme switch changes several brushes at once. Rebuild once per
        //>  dispatch, and keep the view.
        void ThemeChanged()
        {
            if (themePending) return;
            themePending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                themePending = false;
                // Rebuild may call Frame, which refits center, dist and extent and clears pan. The
                // view is saved here and restored afterwards.
                Point3D keepCenter = center;
                Vector3D keepPan = pan;
                double keepDist = dist, keepExtent = extent;
                if (Scene != null) { viewSeen = Scene.ViewSeq; seen = Scene.WiggleSeq; }    //> Restyling must not replay camera or animation
                Rebuild(Scene);
                center = keepCenter; pan = keepPan;
                dist = keepDist; extent = keepExtent;
                Place();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// LabelCount and LabelDebug report the overlay state: pick count, chip count and viewport
        /// size in whole pixels.
        /// </summary>
        public int LabelCount { get { return labels.Children.Count; } }
        public string LabelDebug
        {
            get { return "picks " + pickAt.Count + ", labels " + labels.Children.Count + ", view " + vp.ActualWidth.ToString("0") + "x" + vp.ActualHeight.ToString("0"); }
        }

        /// <summary>
        /// Returns a pick point's screen position in viewport pixels. Returns null when the id has
        /// no point or the point can't be projected.
        /// </summary>
        public double[] ProjectPick(string id)
        {
            Point3D at;
            if (!pickAt.TryGetValue(id, out at)) return null;
            Point sp;
            if (!Project(at, out sp)) return null;
            return new[] { sp.X, sp.Y };
        }

        //. Pinhole projection of the camera, built from its own directions.
        public bool Project(Point3D p, out Point screen)
        {
            // Returns false while the viewport has no size, or when the point is at or before the
            // near plane. WPF's FieldOfView is horizontal, so f is the focal length in pixels from
            // half the width. For example, width 800 and 35 degrees give f = 400 / tan(17.5°) ≈
            // 1268.7, so a point 10 units right at depth 100 lands at x ≈ 526.9.
            screen = new Point();
            double w = vp.ActualWidth, h = vp.ActualHeight;
            if (w <= 0 || h <= 0) return false;
            Vector3D look = cam.LookDirection;
            look.Normalize();
            Vector3D right = Vector3D.CrossProduct(look, cam.UpDirection);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look);
            Vector3D rel = p - cam.Position;
            double depth = Vector3D.DotProduct(rel, look);
            if (depth <= cam.NearPlaneDistance) return false;
            double f = w / 2 / Math.Tan(cam.FieldOfView * Math.PI / 360);
            screen = new Point(w / 2 + Vector3D.DotProduct(rel, right) / depth * f,
                               h / 2 - Vector3D.DotProduct(rel, up) / depth * f);
            return true;
        }

        //> 2D overlays on top of the 3D, one numbered chip per pick point.
        readonly Canvas labels = new Canvas { IsHitTestVisible = false };
        /// <summary>
        /// Maps a pick id to its viewport-space position. Rebuild refills it; PlaceLabels,
        /// ProjectPick and LabelDebug read it.
        /// </summary>
        readonly Dictionary<string, Point3D> pickAt = new Dictionary<string, Point3D>(StringComparer.Ordinal);

        void PlaceLabels()
        {
            // Chips are rebuilt from scratch on every call, and Place calls this after each camera
            // change. Points behind the camera get no chip.
            labels.Children.Clear();
            Brush fg = BrushOf("Bg"), badge = BrushOf("Good");
            foreach (var pick in pickAt)
            {
                Point screen;
                if (!Project(pick.Value, out screen)) continue;
                // The chip number is the id's position in PreviewScene.PickOrder, counted from 1.
                // An id not in that list shows 0.
                int n = Array.IndexOf(PreviewScene.PickOrder, pick.Key) + 1;
                var chip = new Border
                {
                    Background = badge, CornerRadius = new System.Windows.CornerRadius(8),
                    Padding = new Thickness(5, 0, 5, 1),
                    Child = new TextBlock { Text = n.ToString(CultureInfo.InvariantCulture),
                        Foreground = fg, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 11 }
                };
                // The offset puts the chip up and to the right of its marker so it doesn't cover
                // it.
                Canvas.SetLeft(chip, screen.X + 6);
                Canvas.SetTop(chip, screen.Y - 18);
                labels.Children.Add(chip);
            }
        }

        /// <summary>
        /// Uses the themed property value first, then a resource lookup by the same key, then gray,
        /// so a missing palette entry still draws.
        /// </summary>
        Brush BrushOf(string key)
        {
            DependencyProperty dp;
            Brush b = brushes.TryGetValue(key, out dp) ? GetValue(dp) as Brush : null;
            return b ?? TryFindResource(key) as Brush ?? Brushes.Gray;
        }

        //. The engine works Z up, the Viewport3D here Y up: swap Y and Z.
        static Point3D P(double[] ue) { return new Point3D(ue[0], ue[2], ue[1]); }
        /// <summary>
        /// Reverses P, mapping a viewport point back to engine order (p.X, p.Z, p.Y). HitAt uses it
        /// to report picks in engine coordinates.
        /// </summary>
        public static double[] Ue(Point3D p) { return new[] { p.X, p.Z, p.Y }; }

        /// <summary>
        /// Copies only the color of a solid palette brush into a new frozen brush with its own
        /// opacity. Any other kind of brush becomes gray.
        /// </summary>
        Brush Of(string key, double opacity)
        {
            var solid = BrushOf(key) as SolidColorBrush;
            var b = new SolidColorBrush(solid == null ? Colors.Gray : solid.Color) { Opacity = opacity };
            b.Freeze();
            return b;
        }

        //> One material per layer. The highlighted node turns gold and, while
        //>  a highlight is set, every other node is dimmed.
        Material Mat(string layer) { return Mat(layer, false, false); }
        Material Mat(string layer, bool lit, bool dim)
        {
            // For example, layer "ghost" gives Muted at 0.22. A metal node while another node is
            // highlighted gives Metal capped at 0.3. The lit node gives Gold at its layer's
            // opacity. Unknown layers use Metal.
            string key = lit ? "Gold" : layer == "moving" ? "GoldText"
                : layer == "mag" ? "Info" : layer == "muz" ? "Bright"
                : layer == "skip" ? "Disabled" : layer == "ghost" ? "Muted" : "Metal";
            double opacity = layer == "ghost" ? 0.22 : layer == "skip" ? 0.35 : 1.0;
            if (dim && !lit) opacity = Math.Min(opacity, 0.3);
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(Of(key, opacity)));
            // Ghost and skip layers stay matte; the others get a faint white highlight with
            // specular power 20.
            if (layer != "ghost" && layer != "skip")
                group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), 20));
            group.Freeze();
            return group;
        }

        static MeshGeometry3D Geometry(DraftMesh m)
        {
            var geo = new MeshGeometry3D();
            var pts = new Point3DCollection(m.Points.Count);
            foreach (double[] q in m.Points) pts.Add(P(q));
            // Swapping Y and Z mirrors the mesh, which reverses its winding:
            // swap within each triangle so the faces stay front-facing.
            var tri = new Int32Collection(m.Indices.Count);
            // The loop stops at the last complete triple, so trailing indices that don't form a
            // triangle are dropped. For example, indices 0, 1, 2 become 0, 2, 1.
            for (int t = 0; t + 2 < m.Indices.Count; t += 3)
            {
                tri.Add(m.Indices[t]); tri.Add(m.Indices[t + 2]); tri.Add(m.Indices[t + 1]);
            }
            geo.Positions = pts; geo.TriangleIndices = tri; geo.Freeze();
            return geo;
        }

        //> A small octahedron for pick points and a cube for sockets. Fat
        //>  enough to see; not a model, just where a handle would go.
        GeometryModel3D Diamond(double[] at, double size, string key)
        {
            // Builds six vertices at half the size along each axis, joined by eight faces. The
            // emissive layer at 0.6 keeps the marker visible on its unlit side, and using the same
            // material on the back shows it from inside too.
            var geo = new MeshGeometry3D();
            Point3D c = P(at);
            double h = size / 2;
            geo.Positions = new Point3DCollection { new Point3D(c.X + h, c.Y, c.Z), new Point3D(c.X - h, c.Y, c.Z),
                new Point3D(c.X, c.Y + h, c.Z), new Point3D(c.X, c.Y - h, c.Z),
                new Point3D(c.X, c.Y, c.Z + h), new Point3D(c.X, c.Y, c.Z - h) };
            geo.TriangleIndices = new Int32Collection { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4,
                2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
            geo.Freeze();
            var m = new MaterialGroup();
            m.Children.Add(new DiffuseMaterial(Of(key, 1)));
            m.Children.Add(new EmissiveMaterial(Of(key, 0.6)));
            m.Freeze();
            return new GeometryModel3D(geo, m) { BackMaterial = m };
        }

        GeometryModel3D Box(double[] at, double size, string key)
        {
            var geo = new MeshGeometry3D();
            Point3D c = P(at);
            double h = size / 2;
            var pts = new Point3DCollection();
            // The bits of i choose the corner: bit 0 sets X, bit 1 Y and bit 2 Z, taking the low
            // side when the bit is clear. So vertex 0 is (-h, -h, -h) and vertex 7 is (+h, +h,
            // +h). The twelve triangles below use two per face.
            for (int i = 0; i < 8; i++)
                pts.Add(new Point3D(c.X + ((i & 1) == 0 ? -h : h), c.Y + ((i & 2) == 0 ? -h : h),
                    c.Z + ((i & 4) == 0 ? -h : h)));
            int[] t = { 0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4, 2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5 };
            geo.Positions = pts;
            geo.TriangleIndices = new Int32Collection(t);
            geo.Freeze();
            var m = new DiffuseMaterial(Of(key, 1)); m.Freeze();
            return new GeometryModel3D(geo, m) { BackMaterial = m };
        }

        void Rebuild(PreviewScene old)
        {
            // The new group replaces root.Content entirely, so nothing from the previous scene
            // remains.
            var group = new Model3DGroup();
            //> Two lights so neither the front nor the back goes flat.
            group.Children.Add(new AmbientLight(Color.FromRgb(85, 85, 88)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(232, 230, 224), new Vector3D(-0.4, -0.7, -0.6)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(80, 85, 96), new Vector3D(0.6, 0.3, 0.5)));
            nodes.Clear();
            byNode.Clear();
            PreviewScene s = Scene;
            // The bounds start inverted, so lo[0] <= hi[0] later means at least one mesh point was
            // seen. They are kept in engine order, which Frame swaps.
            var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
            if (s != null)
            {
                foreach (DraftMesh m in s.Meshes)
                {
                    // Empty meshes add no model, no pick target and no bounds.
                    if (m.Points.Count == 0) continue;
                    bool lit = s.Highlight != null && s.Highlight == m.Node;
                    // The third argument dims every non-lit node whenever any highlight is set.
                    var mat = Mat(m.Layer, lit, s.Highlight != null);
                    var gm = new GeometryModel3D(Geometry(m), mat)
                        { BackMaterial = mat, Transform = new Transform3DGroup() };
                    nodes[gm] = m.Node;
                    byNode[m.Node] = gm;
                    group.Children.Add(gm);
                    foreach (double[] q in m.Points)
                        for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], q[i]); hi[i] = Math.Max(hi[i], q[i]); }
                }
                if (s.Ghost != null && s.Ghost.Points.Count > 0)
                {
                    var mat = Mat("ghost");
                    group.Children.Add(new GeometryModel3D(Geometry(s.Ghost), mat) { BackMaterial = mat });
                }
                // Marker size follows the X width of the bounds, with a floor of 0.4. A width of
                // 100 gives 1.2; a width of 20 gives 0.24, which becomes 0.4. With no mesh points
                // the width is negative infinity, so 0.4 applies.
                double mark = Math.Max(0.4, (hi[0] - lo[0]) * 0.012);
                foreach (var pair in s.Sockets)
                    group.Children.Add(Box(pair.Value, mark * 0.8, "Muted"));
                pickAt.Clear();
                foreach (var pair in s.Picks)
                {
                    // A pick with a null position gets neither a marker nor a chip.
                    if (pair.Value == null) continue;
                    group.Children.Add(Diamond(pair.Value, mark * 2.2, "Good"));
                    pickAt[pair.Key] = P(pair.Value);
                }
            }
            else pickAt.Clear();
            root.Content = group;
            if (lo[0] <= hi[0] && (s == null || !s.KeepCamera || old == null)) Frame(lo, hi);   //> Recentring on every rebuild made the preview bounce while iterating
            // The last non-empty bounds are kept so the view command and ResetView can refit after
            // a scene with no points.
            if (lo[0] <= hi[0]) { lastLo = lo; lastHi = hi; }
            // A view command runs once per ViewSeq. "side" changes only the angles; any other
            // command restores the default angles and refits.
            if (s != null && s.ViewCmd != null && s.ViewSeq != viewSeen)
            {
                viewSeen = s.ViewSeq;
                if (s.ViewCmd == "side") { yaw = -90; pitch = 0; }      //> Side view
                else if (lastLo != null) { yaw = -20; pitch = 12; Frame(lastLo, lastHi); }
            }
            Place();
            // The wiggle follows the same once-per-sequence rule. A node with no Moves entry
            // slides, and a node with no pivot turns about its bounds center.
            if (s != null && s.Wiggle != null && s.WiggleSeq != seen)
            {
                seen = s.WiggleSeq;
                double[] pvt;
                Wiggle(s.Wiggle, s.Moves.ContainsKey(s.Wiggle) ? s.Moves[s.Wiggle] : "slide",
                    s.Pivots.TryGetValue(s.Wiggle, out pvt) ? pvt : null);
            }
        }

        double[] lastLo, lastHi;
        void Frame(double[] lo, double[] hi)
        {
            // The center is the bounds midpoint with engine Z moved to viewport Y. For example,
            // bounds of 200 by 50 by 30 give extent 200. At aspect 4.8 that makes dist = 200 × 1.9
            // × 2 = 760, and at aspect 2.4 or narrower it is 380. Before layout, aspect is taken
            // as 2.4, and the extent floor of 1 keeps a flat model zoomable.
            center = new Point3D((lo[0] + hi[0]) / 2, (lo[2] + hi[2]) / 2, (lo[1] + hi[1]) / 2);
            extent = Math.Max(1, Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2])));
            //> Fit the largest extent, not the diagonal, or small
            //>  models sit as tiny dots in a sea of canvas.
            double aspect = vp.ActualWidth > 0 && vp.ActualHeight > 0 ? vp.ActualWidth / vp.ActualHeight : 2.4;
            dist = extent * 1.9 * Math.Max(1, aspect / 2.4);
            pan = new Vector3D();
        }

        public void ResetView()
        {
            yaw = -20; pitch = 12;
            if (lastLo != null) Frame(lastLo, lastHi);
            Place();
        }

        void Place()
        {
            // dir is the unit vector from the target to the camera. The default yaw -20 and pitch
            // 12 give about (-0.335, 0.208, 0.919). LookDirection points back along it; Project
            // normalizes it, so its length doesn't matter.
            double y = yaw * Math.PI / 180, p = pitch * Math.PI / 180;
            var dir = new Vector3D(Math.Cos(p) * Math.Sin(y), Math.Sin(p), Math.Cos(p) * Math.Cos(y));
            Point3D at = center + pan;
            cam.Position = at + dir * dist;
            cam.LookDirection = -dir * dist;
            cam.UpDirection = new Vector3D(0, 1, 0);
            // The near plane sits at 1% of dist (at least 0.01) and the far plane at 20 times
            // dist, so the depth range scales with the zoom.
            cam.NearPlaneDistance = Math.Max(0.01, dist * 0.01);
            cam.FarPlaneDistance = dist * 20;
            PlaceLabels();          //> The overlay must follow the camera, it lives outside the 3D
        }

        void Wiggle(string node, string kind, double[] pivotAt)
        {
            GeometryModel3D gm;
            // "none" or an unknown node returns without touching any running animation.
            if (kind == "none" || !byNode.TryGetValue(node, out gm)) return;
            System.Windows.Media.Media3D.Rect3D b = gm.Bounds;
            Point3D pivot = pivotAt != null ? P(pivotAt) : new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
            DateTime start = DateTime.UtcNow;
            // Stopping the previous timer means only one wiggle animates at a time.
            if (timer != null) timer.Stop();
            timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(30) };
            timer.Tick += (o, e) =>
            {
                // Runs for 0.6 seconds with ticks every 30 ms. At 0.3 s, t is 0.5 and a is 1,
                // giving full amplitude: a 15-degree turn about viewport Z through the pivot, a
                // 10-unit drop along viewport Y, or an 8-unit slide toward -X. The last tick
                // restores Identity.
                double t = (DateTime.UtcNow - start).TotalSeconds / 0.6;
                if (t >= 1)
                {
                    gm.Transform = Transform3D.Identity;
                    timer.Stop();
                    return;
                }
                double a = Math.Sin(t * Math.PI);       //> Out and back, not a linear ramp
                if (kind == "turn")
                {
                    var rot = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 15 * a);
                    gm.Transform = new RotateTransform3D(rot, pivot);
                }
                else if (kind == "drop")
                    gm.Transform = new TranslateTransform3D(0, -10 * a, 0);
                else
                    gm.Transform = new TranslateTransform3D(-8 * a, 0, 0);
            };
            timer.Start();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            down = e.GetPosition(this);
            dragging = true;
            moved = false;
            // The right button pans; any other button orbits.
            right = e.ChangedButton == MouseButton.Right;
            // Capturing the mouse keeps move and release events arriving after the pointer leaves
            // the control.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            Point at = e.GetPosition(this);
            Vector d = at - down;
            // Movement is ignored until it passes 3 pixels; after that, every move counts. down is
            // updated on each move, so d is the step since the last event.
            if (!moved && d.Length < 3) return;
            moved = true;
            down = at;
            if (right)
            {
                // side is the horizontal right vector for the current yaw. f scales the drag so
                // crossing the full control height moves the target by dist. For example, dist 100
                // and height 400 give 0.25 units per pixel.
                double y = yaw * Math.PI / 180;
                var side = new Vector3D(Math.Cos(y), 0, -Math.Sin(y));
                double f = dist / Math.Max(1, ActualHeight);
                pan += -side * d.X * f + new Vector3D(0, 1, 0) * d.Y * f;
            }
            else
            {
                yaw -= d.X * 0.5;
                // Orbits half a degree per pixel. Pitch is limited to ±85 degrees so the view
                // direction never lines up with the fixed up vector, which would make the cross
                // products in Project zero.
                pitch = Math.Max(-85, Math.Min(85, pitch + d.Y * 0.5));
            }
            Place();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (!dragging) return;
            dragging = false;
            ReleaseMouseCapture();
            // Only a non-right click without a drag picks, using the position relative to the
            // viewport.
            if (!moved && !right)
            {
                double[] at = HitAt(e.GetPosition(vp));
                PreviewScene s = Scene;
                if (at != null && s != null && s.OnPick != null) s.OnPick(at);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Walks the hit results under the point. Returns the hit position of the first reported
        /// scene mesh in engine order, or null if no scene mesh is hit.
        /// </summary>
        public double[] HitAt(Point at)
        {
            double[] found = null;
            VisualTreeHelper.HitTest(vp, null, r =>
            {
                var hit = r as RayMeshGeometry3DHitTestResult;
                var gm = hit == null ? null : hit.ModelHit as GeometryModel3D;
                if (gm != null && nodes.ContainsKey(gm))
                {
                    found = Ue(hit.PointHit);
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(at));
            return found;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch scales dist by 0.88 (in) or 1.14 (out), kept between 0.2 and 10
            // times extent. For example, extent 50 allows 10 to 500.
            dist = Math.Max(extent * 0.2, Math.Min(extent * 10, dist * (e.Delta > 0 ? 0.88 : 1.14)));
            Place();
            e.Handled = true;
        }

        //> Keyboard: arrows orbit, plus/minus zoom, Home resets the view.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case Key.Left: yaw += 10; break;
                case Key.Right: yaw -= 10; break;
                case Key.Up: pitch = Math.Min(85, pitch + 10); break;
                case Key.Down: pitch = Math.Max(-85, pitch - 10); break;
                // Keys use the wheel's factors. Zooming in is clamped only at the near limit, and
                // zooming out only at the far limit.
                case Key.Add: case Key.OemPlus: dist = Math.Max(extent * 0.2, dist * 0.88); break;
                case Key.Subtract: case Key.OemMinus: dist = Math.Min(extent * 10, dist * 1.14); break;
                case Key.Home: ResetView(); e.Handled = true; return;
                // Other keys stay unhandled and keep routing to other handlers.
                default: return;
            }
            Place();
            e.Handled = true;
        }

        //> Side-on view at zero pitch.
        public void SideView()
        {
            // Yaw -90 at zero pitch gives dir (-1, 0, 0), so the camera sits on the -X side
            // looking toward +X. Distance and pan are kept.
            yaw = -90; pitch = 0;
            Place();
        }
    }
}
