/*
 * Decides from the consent in a StatsStore whether usage counts may go out, plans when the next
 * beat is due, and sends delete requests. Tick turns a due time into one beat built by Next. The
 * request runs through Background, and its answer returns through ToUi to BeatDone, which records
 * it and plans the next send from the answer's kind. The inFlight and forgetting flags keep at
 * most one request open, and a delete asked for during a beat waits in queuedForget. Start must
 * run before Tick sends anything.
 */
using System;
using System.Threading;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.Stats
{
    public sealed class StatsClient
    {
        readonly StatsStore store;
        public IStatsTransport Transport;
        public Func<DateTime> Now = () => DateTime.UtcNow;
        public Random Rng = new Random();
        /// <summary>
        /// Background runs the request and ToUi its completion. The default ToUi calls the action
        /// directly, so without a replacement BeatDone and ForgetDone run on the pool thread.
        /// </summary>
        public Action<Action> Background = a => ThreadPool.QueueUserWorkItem(o => a());
        public Action<Action> ToUi = a => a();
        public Action Save = () => { };
        public Action Changed = () => { };
        public Action<string> Note = s => { };
        public Func<string> GameKey = () => "none";
        public Func<string> Lang = () => "en";
        public Func<bool> DiskKill = () => false;
        public string App = "0.3.1-beta";
        public string Win;
        public string Binding;

        string state = "off";
        DateTime? due;
        bool inFlight, forgetting, stopped, started;
        int offline;
        DateTime? waitUntil;
        Action<StatsAnswer> forgetDone;
        /// <summary>
        /// Holds an id whose delete request waits for the beat in flight; BeatDone starts it with
        /// forgetDone as the callback.
        /// </summary>
        string queuedForget;

        public StatsClient(StatsStore s) { store = s; }
        public StatsStore Store { get { return store; } }
        public DateTime? Due { get { return due; } }
        public DateTime? WaitUntil { get { return waitUntil; } }
        public bool InFlight { get { return inFlight; } }
        public bool Forgetting { get { return forgetting; } }
        public bool Stopped { get { return stopped; } }
        public bool Inert { get { return Transport == null; } }
        /// <summary>
        /// True only when this run has a Binding, consent has been answered, and the stored binding
        /// differs; Start then unbinds the store so consent is asked again.
        /// </summary>
        public bool Mismatch { get { return Binding != null && store.Consent != null && store.Bound != Binding; } }

        /// <summary>
        /// The checks run in a fixed order: killed outranks update, update outranks reask, and only
        /// a client that is On reports stopped or its own state.
        /// </summary>
        public string State
        {
            get
            {
                if (store.Killed) return "killed";
                if (NeedsUpdate) return "update";
                if (store.Consent == "yes" && NeedsAsk && !Mismatch) return "reask";
                if (!On) return "off";
                return stopped ? "stopped" : state;
            }
        }
        // True while yes is stored and the server knows a privacy version newer than the one this Studio shows; nothing is sent until Studio is updated.
        public bool NeedsUpdate { get { return !store.Killed && !Mismatch && store.Consent == "yes" && store.ServerPv > 1; } }
        // The update notice is shown once per newer version.
        public bool ShowUpdate { get { return NeedsUpdate && store.UpdateSeen < store.ServerPv; } }
        /// <summary>
        /// With yes stored, it asks again when the stored privacy version is below 1, the server
        /// knows a newer one, or no install id exists. For example, Pv 1, ServerPv 1 and an id ask
        /// nothing. A stored no is asked again only on a binding mismatch.
        /// </summary>
        public bool NeedsAsk
        {
            get
            {
                if (store.Killed) return false;
                if (Mismatch) return true;
                string c = store.Consent;
                if (c == null) return true;
                if (c != "yes") return false;
                if (store.ServerPv > 1) return false; // newer privacy than this Studio shows, the notice is update and nothing is asked or sent
                return store.Pv < 1 || store.ServerPv > store.Pv || store.Id == null;
            }
        }
        /// <summary>
        /// The single gate for sending and counting: every consent condition must hold and an
        /// install id must exist.
        /// </summary>
        public bool On { get { return !store.Killed && !Mismatch && store.Consent == "yes" && store.Id != null && !NeedsAsk && !NeedsUpdate; } }
        public bool CanForget { get { return !forgetting && (store.Id != null || store.ForgetPending != null); } }

        /// <summary>
        /// Unbinds settings written under another binding and retries a pending delete, even when
        /// statistics are killed. When sending is on, it plans the first beat 20 to 40 seconds out,
        /// because the upper bound of Next is exclusive.
        /// </summary>
        public void Start()
        {
            started = true;
            if (Win == null) Win = WinVersion.Major();
            if (Mismatch)
            {
                store.Unbind(); // another PC wrote these settings, Studio asks again here and keeps no install number from there
                Note("stats: these settings come from another PC or Windows user; Studio asks again here and keeps no install number from there");
                Save();
            }
            if (store.ForgetPending != null) RunForget(store.ForgetPending, null);
            if (store.Killed)
            {
                Note("stats: turned off in settings.json (statsOff); nothing is sent" +
                     (store.ForgetPending != null ? " except the delete request the player asked for" : ""));
                Changed();
                return;
            }
            if (On) Plan(Rng.Next(20, 41));
            Changed();
        }

        /// <summary>
        /// Never plans earlier than 150 seconds after the last OK answer. With the last OK 60 s
        /// ago, Plan(30) lands 90 s from now rather than 30.
        /// </summary>
        void Plan(int seconds)
        {
            DateTime t = Now().AddSeconds(seconds);
            if (store.LastOkUtc != null && store.LastOkUtc.Value.AddSeconds(150) > t)
                t = store.LastOkUtc.Value.AddSeconds(150);
            due = t;
            state = "waiting";
        }

        public static string NewId() { return Guid.NewGuid().ToString("D").ToLowerInvariant(); }

        /// <summary>
        /// Returns false without change when killed or an update is needed. A new install id
        /// replaces a missing one or one equal to the pending delete id, so an id being deleted is
        /// not sent again. The first beat still obeys Plan's 150-second floor.
        /// </summary>
        public bool Yes()
        {
            if (store.Killed || NeedsUpdate) return false;
            if (Mismatch) store.Unbind();
            store.Consent = "yes";
            store.Pv = 1;
            store.Bound = Binding;
            if (store.Id == null || store.Id == store.ForgetPending)
            {
                store.Id = NewId();
                store.ClearLast();
            }
            if (store.ForgetRefused != null && store.ForgetRefused != store.Id) store.ForgetRefused = null;
            store.DeletedUtc = null;
            store.ClearPending();
            store.AnsweredUtc = Now();
            stopped = false;
            offline = 0;
            waitUntil = null;
            Plan(5); // the first count goes out shortly after turning sending on
            Note("stats: sending turned on");
            Save();
            Changed();
            return true;
        }

        /// <summary>
        /// Keeps the install id, which Forget still reads, but drops pending counts and the planned
        /// beat.
        /// </summary>
        public void No()
        {
            if (Mismatch) store.Unbind();
            bool had = store.Consent == "yes";
            store.Consent = "no";
            store.Pv = 1;
            store.Bound = Binding;
            store.ClearPending();
            store.AnsweredUtc = Now();
            due = null;
            waitUntil = null;
            state = "off";
            Note(had ? "stats: sending turned off" : "stats: the player said no; nothing is sent");
            Save();
            Changed();
        }

        // Marks the update notice as seen for the server's current privacy version.
        public void UpdateSeen()
        {
            if (store.ServerPv <= store.UpdateSeen) return;
            store.UpdateSeen = store.ServerPv;
            Save();
            Changed();
        }

        /// <summary>
        /// Makes the next Tick send at once; it is ignored while a beat is in flight or sending is
        /// off.
        /// </summary>
        public void Poke()
        {
            if (On && !inFlight) due = Now();
        }

        public void CountBuild() { Count(1, 0); }
        public void CountInstall() { Count(0, 1); }

        void Count(int build, int install)
        {
            if (!On) return;
            store.AddPending(build, install);
            Save();
            Changed();
        }

        /// <summary>
        /// Each beat carries at most 20 builds and 20 installs: with 27 builds pending it sends 20,
        /// and BeatDone passes that 20 to Subtract. Lang goes out only as uk or en.
        /// </summary>
        public StatsBeat Next()
        {
            return new StatsBeat
            {
                Id = store.Id,
                App = App,
                Game = Safe(GameKey, "none"),
                Lang = Safe(Lang, "en") == "uk" ? "uk" : "en",
                Win = Win ?? WinVersion.Major(),
                Build = Math.Min(20, store.PendingBuild),
                Install = Math.Min(20, store.PendingInstall),
            };
        }

        static string Safe(Func<string> f, string fallback)
        {
            try { string r = f == null ? null : f(); return string.IsNullOrEmpty(r) ? fallback : r; }
            catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Reads the disk flag through DiskKill on each send; an exception there counts as not
        /// killed.
        /// </summary>
        bool KilledNow()
        {
            if (store.Killed) return true;
            bool d;
            try { d = DiskKill != null && DiskKill(); } catch (Exception) { d = false; }
            return d || store.Killed;
        }

        /// <summary>
        /// Sends only when started, idle, due and not killed. A disk kill, a missing transport or a
        /// failed Problem check each clears due, so nothing is retried until something plans again.
        /// </summary>
        public void Tick()
        {
            if (!started || inFlight || forgetting || due == null || store.Killed || Now() < due.Value) return;
            if (!On || stopped) { due = null; Changed(); return; }
            if (KilledNow())
            {
                due = null;
                state = "off";
                Note("stats: statsOff is set in settings.json; nothing more is sent");
                Changed();
                return;
            }
            if (Transport == null)
            {
                due = null;
                state = "inert";
                Note("stats: this run has no endpoint; nothing is sent");
                Changed();
                return;
            }
            StatsBeat b = Next();
            string bad = b.Problem();
            if (bad != null)
            {
                due = null;
                stopped = true;
                Note("stats: the message failed its own check (" + bad + "); nothing is sent in this session");
                Changed();
                return;
            }
            string json = b.Json();
            IStatsTransport t = Transport;
            // Transport is captured and inFlight set before queuing, so a second Tick or a delete
            // cannot start a parallel call.
            inFlight = true;
            due = null;
            Changed();
            Background(() =>
            {
                StatsAnswer a = Call(t, "/api/beat", json);
                ToUi(() => BeatDone(a, json, b));
            });
        }

        /// <summary>
        /// A null answer or an exception becomes an offline answer, so the completion handlers
        /// always get one.
        /// </summary>
        static StatsAnswer Call(IStatsTransport t, string path, string json)
        {
            try { return t.Post(path, json) ?? StatsAnswer.Offline("no answer"); }
            catch (Exception e) { return StatsAnswer.Offline(e.GetType().Name); }
        }

        /// <summary>
        /// The answer is recorded only if the install id is unchanged since the beat was built. A
        /// queued delete runs next and skips rescheduling, and a client no longer On, or with a new
        /// id, plans nothing.
        /// </summary>
        void BeatDone(StatsAnswer a, string json, StatsBeat b)
        {
            inFlight = false;
            DateTime now = Now();
            if (store.Id == b.Id)
            {
                store.SetLast(now, a, json);
                if (a.Kind == StatsKind.Ok) store.LastOkUtc = now;
            }
            if (queuedForget != null)
            {
                string fid = queuedForget;
                queuedForget = null;
                Save();
                RunForget(fid, forgetDone);
                Changed();
                return;
            }
            if (!On || store.Id != b.Id)
            {
                Save();
                Changed();
                return;
            }
            switch (a.Kind)
            {
                case StatsKind.Ok:
                    offline = 0;
                    waitUntil = null;
                    // Ev null or true both pass the sent counts to Subtract; only an explicit
                    // false leaves them pending.
                    if (a.Ev != false) store.Subtract(b.Build, b.Install);
                    // A privacy version from the server newer than the stored one stops sending; ServerPv is what NeedsAsk and NeedsUpdate read.
                    if (a.Pv != null && a.Pv.Value > store.Pv)
                    {
                        store.ServerPv = a.Pv.Value;
                        due = null;
                        state = "reask";
                        Note("stats: the privacy version is now " + a.Pv.Value + (a.Pv.Value > 1 ? ", newer than this Studio can show; sending stops until Studio is updated" : "; sending stops until the player answers again"));
                    }
                    else
                    {
                        // A missing Next becomes 300 seconds before StatsInfo.Clamp, and Schedule
                        // then spreads the result from 0.9 to just under 1.1 times it.
                        Schedule(StatsInfo.Clamp(a.Next ?? 300), true);
                        state = "ok";
                    }
                    break;
                case StatsKind.Rate:
                    // Waits the larger of RetryAfter and Next without jitter, and waitUntil
                    // exposes that time.
                    Schedule(StatsInfo.Clamp(Math.Max(a.RetryAfter, a.Next ?? 0)), false);
                    waitUntil = due;
                    state = "rate";
                    break;
                case StatsKind.Paused:
                    // Paused defaults to six hours and Storage below to one hour; both report the
                    // paused state.
                    Schedule(StatsInfo.Clamp(a.Next ?? 21600), false);
                    waitUntil = due;
                    state = "paused";
                    break;
                case StatsKind.Storage:
                    Schedule(StatsInfo.Clamp(a.Next ?? 3600), false);
                    waitUntil = due;
                    state = "paused";
                    break;
                case StatsKind.Stop:
                    stopped = true;
                    due = null;
                    state = "stopped";
                    Note("stats: the server answered " + a.Status + (a.Error != null ? " " + a.Error : "") + (a.Why != null ? " (" + a.Why + ")" : "") + "; nothing more is sent in this session");
                    break;
                default:
                    // Backs off by consecutive failures: the first uses OfflineMinutes[0], each
                    // later one the next entry, and the last entry repeats once the table runs
                    // out. Every kind not handled above lands here.
                    int i = Math.Min(offline, StatsInfo.OfflineMinutes.Length - 1);
                    int m = StatsInfo.OfflineMinutes[i];
                    offline++;
                    due = now.AddMinutes(m);
                    waitUntil = null;
                    state = "offline";
                    break;
            }
            Save();
            Changed();
        }

        void Schedule(int seconds, bool jitter)
        {
            double s = seconds;
            if (jitter) s *= 0.9 + 0.2 * Rng.NextDouble();
            due = Now().AddSeconds(s);
        }

        /// <summary>
        /// Answers done with null when there is no id or a delete is already running. Otherwise it
        /// sets consent to no and saves the id in ForgetPending before the request, so Start can
        /// retry it after a restart.
        /// </summary>
        public void Forget(Action<StatsAnswer> done)
        {
            string id = store.Id ?? store.ForgetPending;
            if (id == null || forgetting)
            {
                if (done != null) done(null);
                return;
            }
            store.Consent = "no";
            store.Pv = 1;
            store.Bound = Binding;
            store.ClearPending();
            store.ForgetPending = id; // ask again until the server confirms
            store.ForgetRefused = null;
            due = null;
            waitUntil = null;
            state = "off";
            Note("stats: the player asked to delete the data sent so far");
            Save();
            Changed();
            RunForget(id, done);
        }

        /// <summary>
        /// While a request is open, it only keeps the callback and, during a beat, queues the id
        /// for BeatDone. Without a transport, the callback gets an offline answer and ForgetPending
        /// stays for the next start.
        /// </summary>
        void RunForget(string id, Action<StatsAnswer> done)
        {
            if (forgetting || inFlight)
            {
                if (done != null) forgetDone = done;
                if (inFlight && !forgetting) queuedForget = id;
                return;
            }
            if (Transport == null)
            {
                Note("stats: this run has no endpoint; the delete request waits");
                if (done != null) done(StatsAnswer.Offline("no endpoint"));
                return;
            }
            forgetting = true;
            forgetDone = done;
            string json = StatsBeat.ForgetJson(id);
            IStatsTransport t = Transport;
            Changed();
            Background(() =>
            {
                StatsAnswer a = Call(t, "/api/forget", json);
                ToUi(() => ForgetDone(a, id));
            });
        }

        /// <summary>
        /// On OK, the pending delete and a matching install id are cleared, so a later Yes draws a
        /// new id. The callback is taken first and called last, after the store is saved.
        /// </summary>
        void ForgetDone(StatsAnswer a, string id)
        {
            forgetting = false;
            Action<StatsAnswer> arrived = forgetDone;
            forgetDone = null;
            if (a.Kind == StatsKind.Ok)
            {
                if (store.ForgetPending == id) store.ForgetPending = null;
                if (store.Id == id)
                {
                    store.Id = null;
                    store.ClearLast();
                    store.DeletedUtc = Now();
                }
                store.ForgetRefused = null;
                Note("stats: the server deleted " + a.Deleted + " record(s); the install number is reset");
            }
            else if (a.Refusal)
            {
                // A refusal ends retries: ForgetPending is cleared, the install id is kept, and
                // the refused id and status are recorded.
                if (store.ForgetPending == id) store.ForgetPending = null;
                store.ForgetRefused = id;
                store.ForgetRefusedStatus = a.Status;
                Note("stats: the server refused the delete request (" + a.Status + " " + a.Error + "); nothing was deleted, the install number is kept so the player can ask by hand");
            }
            else
            {
                Note("stats: the delete request did not reach the server (" + (a.Status > 0 ? a.Status + (a.Error != null ? " " + a.Error : "") : a.Why ?? "offline") + "); it is retried at the next start");
            }
            Save();
            Changed();
            if (arrived != null) arrived(a);
        }
    }
}
