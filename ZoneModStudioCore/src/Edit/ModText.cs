using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core;

namespace ZoneModStudio.Core.Edit {
	// The mod as a text document: one line per value, records named in the current language rather
	// than by key, parked lines behind a tilde. Writes the whole mod as text, parses and checks a
	// text, plans the changes it makes, applies them to a project and merges a file with the project.
	public static class ModText {
		public const string Magic = "# zms-text 1";
		public const string Extension = ".zms.txt";
		public const int MaxBytes = 4 * 1024 * 1024;
		public const double MaxMagnitude = 1e28;
		static readonly string[] Kinds = new[] { "weapon", "armor", "item", "npc", "trader" };

		// What a record is called right now, in the requested language. Traders are titled by their
		// own labels; otherwise the record's name in that language, then the other one, then what the
		// labeller gives, then nothing.
		public static string NameOf(GameIndex gi, Record r, string lang, Func<Record, string, string> labels) {
			if (r == null) {
				return null;
			}
			if (r.Kind == Kinds[4]) {
				return TraderLabels.Title(gi, r, lang);
			}
			string own = lang == "uk" ? (r.NameUk ?? r.NameEn) : (r.NameEn ?? r.NameUk);
			return own ?? (labels != null ? labels(r, lang) : null);
		}

		// A name in its normalized form, with the separator dot read as a space.
		public static string Norm(string s) {
			return GameIndex.Normalize((s ?? "").Replace("·", " "));
		}

		static void Put(Dictionary<string, List<Record>> map, string k, Record r) {
			if (String.IsNullOrEmpty(k)) {
				return;
			}
			List<Record> list;
			if (!map.TryGetValue(k, out list)) {
				list = new List<Record>();
				map[k] = list;
			}
			if (!list.Contains(r)) {
				list.Add(r);
			}
		}

		// Names resolvable from a typed line: every visible record of the named kinds, and anything the
		// labeller titles that has no name of its own, in both languages.
		public static Names NameIndex(GameIndex gi, Func<Record, string, string> labels) {
			var n = new Names();
			foreach (Record r in gi.Records) {
				bool named = Array.IndexOf(Kinds, r.Kind) >= 0 && !r.Hidden;
				bool labelled = labels != null && r.NameUk == null && r.NameEn == null
					&& r.Kind != Kinds[4] && (labels(r, "uk") != null || labels(r, "en") != null);
				if (!named && !labelled) {
					continue;
				}
				foreach (string lang in new[] { "uk", "en" }) {
					string name = NameOf(gi, r, lang, labels);
					if (name != null && (r.NameUk != null || r.NameEn != null || r.Kind == Kinds[4] || labelled)) {
						Put(n.ByName, Norm(name), r);
					}
				}
				Put(n.ByKey, r.Key, r);
			}
			return n;
		}

		static RecordCard CardOf(Names names, GameIndex gi, Record r) {
			RecordCard card;
			if (!names.Cards.TryGetValue(r.Id, out card)) {
				card = RecordCard.Build(gi, r);
				names.Cards[r.Id] = card;
			}
			return card;
		}

		// A number as a text value shows it: fixed point, the locale's own decimal mark, at most six
		// decimals, no scientific notation, no separators.
		public static string Num(double v, string lang) {
			double r = Math.Round(v, 6, MidpointRounding.AwayFromZero);
			string s = r.ToString("0.######", CultureInfo.InvariantCulture);
			if (s == "-0") {
				s = "0";
			}
			return lang == "uk" ? s.Replace('.', ',') : s;
		}

		// The header line: the mod's title in the requested language, then the other one, then the
		// mod's technical name.
		static string Header(Project p, string lang) {
			JObject title = p.Data.Obj("title");
			string t = title == null ? null : title.Str(lang);
			if (String.IsNullOrEmpty(t) && title != null) {
				t = title.Str(lang == "uk" ? "en" : "uk");
			}
			if (String.IsNullOrEmpty(t)) {
				t = p.ModName;
			}
			return Magic + " · " + t.Replace("\r", " ").Replace("\n", " ")
				+ " · " + Strings.Get(lang, "modtext.header.lang") + ": " + lang;
		}

		// A single entry's value as the line's right-hand side — what the format shows for it.
		public static string ValueOf(EditEntry e, FieldDef def, string lang, bool technical) {
			if (e.Kind == "bool") {
				return e.Value == "true" ? (lang == "uk" ? "так" : "true") : (lang == "uk" ? "ні" : "false");
			}
			double v = e.NumericValue();
			if (!technical && def != null && def.Converter != null) {
				v = NumberInput.ToDisplay(def.Converter, v);
			}
			return Num(v, technical ? "en" : lang);
		}

		// One entry as a line: the labelled form when it resolves back to the same entry, the
		// technical form otherwise.
		public static string LineFor(EditEntry e, bool off, GameIndex gi, string lang,
				Func<Record, string, string> labels, Names names) {
			Record rec = gi.Get(e.Layer, e.Group, e.Root);
			string fid = Owners.FieldOf(e);
			FieldDef def = fid == null ? null : FieldCatalog.Get(fid, e.Group);
			string target = rec == null || def == null || def.IsElementField
				? null : Labelled(e, rec, def, gi, lang, labels, names);
			string body;
			if (target != null) {
				body = target + " = " + ValueOf(e, def, lang, false);
			} else {
				body = TechnicalTarget(e) + " = " + ValueOf(e, def, lang, true);
			}
			return (off ? "~ " : "") + body;
		}

		public static string TechnicalTarget(EditEntry e) {
			return (e.Layer == "base" ? "" : e.Layer + ":") + e.Group + ":" + e.Root + " " + e.PathText;
		}

		// "Калашников · health_norma" — the record's own name, then the field's label; plus " (key)"
		// when the name does not single out this record, and " [layer]" off the base layer. Null when
		// the record has no typeable name, or when the line would not resolve back to exactly this
		// entry.
		static string Labelled(EditEntry e, Record rec, FieldDef def, GameIndex gi, string lang,
				Func<Record, string, string> labels, Names names) {
			Record owner = Owners.Of(gi, rec, lang, def.Id);
			if (owner == null && labels != null && rec.NameUk == null && rec.NameEn == null
				&& labels(rec, lang) != null) {
				// A record named only by the labeller owns its field itself.
				owner = rec;
			}
			if (owner == null) {
				return null;
			}
			string name = NameOf(gi, owner, lang, labels);
			if (String.IsNullOrEmpty(name) || name.IndexOf('=') >= 0 || name.IndexOf('#') >= 0
				|| name.StartsWith("~", StringComparison.Ordinal)) {
				return null;
			}
			List<Record> same;
			names.ByName.TryGetValue(Norm(name), out same);
			bool named = owner.NameUk != null || owner.NameEn != null || owner.Kind == Kinds[4];
			bool duo = same != null && same.Count == 1 && same[0] == owner && named;
			var sb = new StringBuilder(name);
			if (!duo) {
				sb.Append(" (").Append(owner.Key).Append(')');
			}
			if (owner.Layer != "base") {
				sb.Append(" [").Append(owner.Layer).Append(']');
			}
			sb.Append(" · ").Append(def.Label(lang));
			string target = sb.ToString();
			var re = new TextLine();
			if (!ResolveLabelled(target, re, gi, lang, labels, names) || re.Key != e.Key) {
				return null;
			}
			return target;
		}

		// ---- writing ----

		public static string Write(Project p, GameIndex gi, string lang, Func<Record, string, string> labels) {
			Names names = NameIndex(gi, labels);
			var sb = new StringBuilder();
			sb.Append(Header(p, lang)).Append("\r\n");
			foreach (EditEntry e in p.Edits) {
				sb.Append(LineFor(e, false, gi, lang, labels, names)).Append("\r\n");
			}
			foreach (EditEntry e in p.Disabled) {
				sb.Append(LineFor(e, true, gi, lang, labels, names)).Append("\r\n");
			}
			return sb.ToString();
		}

		// ---- parsing and planning ----

		static void Fail(TextParse t, TextLine l, string code, params string[] args) {
			l.Kind = "error";
			l.Error = new TextError { Line = l.No, Code = code, Args = args ?? new string[0] };
			t.Errors.Add(l.Error);
		}

		// gi may be null for a syntax-only parse: lines then carry Target and ValueText for a later
		// resolve.
		public static TextParse Parse(string text, GameIndex gi, string lang, Func<Record, string, string> labels) {
			var t = new TextParse();
			text = text ?? "";
			if (text.StartsWith("\uFEFF", StringComparison.Ordinal)) {
				t.Bom = true;
				text = text.Substring(1);
			}
			// The line ending is kept as found so a merge writes the file back the same way; a
			// text with no line break at all gets CRLF, the same as Write.
			t.Eol = text.Contains("\r\n") ? "\r\n" : (text.Contains("\n") ? "\n" : "\r\n");
			// An empty text counts as ending in a newline, so a merge into it appends a final line
			// ending after the header it adds.
			t.FinalEol = text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal);
			string norm = text.Replace("\r\n", "\n");
			string[] raw = norm.Split('\n');
			// When the text ends in a newline, Split leaves one empty trailing element; it is
			// dropped so "a\n" is one line, not a line plus a blank.
			int n = t.FinalEol && raw.Length > 0 && raw[raw.Length - 1].Length == 0 ? raw.Length - 1 : raw.Length;
			Names names = gi == null ? null : NameIndex(gi, labels);
			for (int i = 0; i < n; i++) {
				var l = new TextLine { No = i + 1, Raw = raw[i] };
				t.Lines.Add(l);
				ParseLine(t, l, gi, lang, labels, names);
			}
			return t;
		}

		static void ParseLine(TextParse t, TextLine l, GameIndex gi, string lang,
				Func<Record, string, string> labels, Names names) {
			string s = l.Raw.Trim();
			if (s.Length == 0) {
				l.Kind = "blank";
				return;
			}
			if (s.StartsWith("#", StringComparison.Ordinal)) {
				l.Kind = "comment";
				return;
			}
			l.Kind = "edit";
			if (s.StartsWith("~", StringComparison.Ordinal)) {
				l.Off = true;
				s = s.Substring(1).Trim();
			}
			int eq = s.IndexOf('=');
			if (eq <= 0) {
				Fail(t, l, "syntax", s);
				return;
			}
			l.Target = s.Substring(0, eq).Trim();
			string val = s.Substring(eq + 1);
			// A comment needs whitespace before the hash, so a value such as "5#" stays part of
			// the value and is refused as a number, not silently cut.
			int cut = val.IndexOf(" #", StringComparison.Ordinal);
			if (cut < 0) {
				cut = val.IndexOf("\t#", StringComparison.Ordinal);
			}
			if (cut >= 0) {
				val = val.Substring(0, cut);
			}
			l.ValueText = val.Trim();
			if (gi == null) {
				return;
			}
			// A target with the dot separator or " | " is taken as labelled; anything else must be
			// the technical "layer:group:root path" form.
			bool ok = l.Target.IndexOf('·') >= 0 || l.Target.IndexOf(" | ", StringComparison.Ordinal) >= 0
				? ResolveLabelled(l.Target, l, gi, lang, labels, names)
				: ResolveTechnical(l.Target, l, gi);
			if (!ok) {
				// The resolvers fill Error themselves and return false without registering it;
				// here it is marked and added to the parse's errors once.
				if (l.Error == null) {
					Fail(t, l, "record", l.Target);
				} else {
					l.Kind = "error";
					t.Errors.Add(l.Error);
				}
				return;
			}
			Value(t, l, gi, lang);
		}

		public static bool ResolveTechnical(string target, TextLine l, GameIndex gi) {
			l.Technical = true;
			int sp = -1;
			for (int i = 0; i < target.Length; i++) {
				if (char.IsWhiteSpace(target[i])) {
					sp = i;
					break;
				}
			}
			// sp is 0 only when the target starts with whitespace; after the Trim in ParseLine
			// that cannot happen, so this mainly catches a target with no space at all.
			if (sp <= 0) {
				l.Error = new TextError { Line = l.No, Code = "syntax", Args = new[] { target } };
				return false;
			}
			string head = target.Substring(0, sp);
			string path = target.Substring(sp).Trim();
			string[] parts = head.Split(':');
			string layer = "base";
			string group, root;
			if (parts.Length == 3) {
				layer = parts[0];
				group = parts[1];
				root = parts[2];
			} else if (parts.Length == 2) {
				group = parts[0];
				root = parts[1];
			} else {
				l.Error = new TextError { Line = l.No, Code = "record", Args = new[] { head } };
				return false;
			}
			Record rec = gi.Get(layer, group, root);
			if (rec == null) {
				l.Error = new TextError { Line = l.No, Code = "record", Args = new[] { head } };
				return false;
			}
			var segs = new List<string>(path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
			CfgNode tree = gi.Tree(rec);
			// A field the record lacks names the value its parents hand down.
			CfgNode node = tree == null ? null : tree.Find(segs) ?? Magazines.Inherited(gi, rec, segs);
			// Only a leaf can be set: a node with children is a section, and an empty path would
			// name the whole record.
			if (node == null || node.Kids != null || segs.Count == 0) {
				l.Error = new TextError { Line = l.No, Code = "path", Args = new[] { path, head } };
				return false;
			}
			l.Record = rec;
			l.Owner = rec;
			l.Path = segs;
			FieldDef def = FieldCatalog.ByPath(rec.Group, segs);
			l.FieldId = def == null ? null : def.Id;
			l.Key = RecordCompare.KeyOf(rec, segs);
			return true;
		}

		public static bool ResolveLabelled(string target, TextLine l, GameIndex gi, string lang,
				Func<Record, string, string> labels, Names names) {
			// The field is what follows the last separator; everything before it names the record.
			int split = target.LastIndexOf('·');
			int sepLen = 1;
			int barSplit = target.LastIndexOf(" | ", StringComparison.Ordinal);
			// Whichever separator comes last wins, so a name may itself contain the other one; "A
			// · B | hp" splits at " | ".
			if (barSplit > split) {
				split = barSplit;
				sepLen = 3;
			}
			string name = target.Substring(0, split).Trim();
			string field = target.Substring(split + sepLen).Trim();
			string layer = null;
			// A trailing "[layer]" is taken first; when the key comes after it, as in "Name [x]
			// (key)", the layer is lifted out from before the key below.
			Match lm = LayerTail.Match(name);
			if (lm.Success) {
				layer = lm.Groups[1].Value;
				name = name.Substring(0, lm.Index).Trim();
			}
			Match km = KeyTail.Match(name);
			if (layer == null && km.Success) {
				string head = name.Substring(0, km.Index).Trim();
				Match lm2 = LayerTail.Match(head);
				if (lm2.Success) {
					layer = lm2.Groups[1].Value;
					name = head.Substring(0, lm2.Index).Trim() + " " + name.Substring(km.Index).Trim();
				}
			}
			List<Record> found = null;
			string typed = name;
			List<Record> all;
			if (names.ByName.TryGetValue(Norm(name), out all)) {
				found = new List<Record>(all);
			}
			// A parenthesised key disambiguates: "Калашников (wpn_ak74)" is the AK regardless.
			Match km2 = KeyTail.Match(name);
			if (km2.Success) {
				string key = km2.Groups[1].Value.Trim();
				string bare = name.Substring(0, km2.Index).Trim();
				List<Record> byName;
				names.ByName.TryGetValue(Norm(bare), out byName);
				List<Record> byKey;
				// Falls back to records with no name of their own only when the typed name is
				// unknown but not empty, so a bare "(key)" never reaches them.
				if (!names.ByKey.TryGetValue(key, out byKey) && byName == null && bare.Length > 0) {
					byKey = gi.Records.FindAll(r => r.Key == key && r.NameUk == null && r.NameEn == null
						&& r.Kind != Kinds[4]);
				}
				if (byKey != null && byKey.Count > 0) {
					var narrowed = new List<Record>();
					foreach (Record r in byKey) {
						if (byName != null && byName.Contains(r)) {
							narrowed.Add(r);
						}
					}
					// When the typed name matched nothing, the key alone may still pick a record
					// that the labeller names, since such records are indexed only under the
					// labeller's title.
					if (narrowed.Count == 0 && byName == null && bare.Length > 0) {
						foreach (Record r in byKey) {
							if (r.NameUk == null && r.NameEn == null && r.Kind != Kinds[4]) {
								narrowed.Add(r);
							}
						}
					}
					if (narrowed.Count > 0) {
						found = narrowed;
						typed = bare;
					}
				}
			}
			if (found == null || found.Count == 0) {
				// The did-you-mean uses the whole typed text, key and all, so "Калашников (wpn_x)"
				// with an unknown name and key gets no near match unless that text is close to a
				// name.
				string near = Near(names, name);
				l.Error = new TextError {
					Line = l.No, Code = near == null ? "record" : "recordnear",
					Args = new[] { name, near ?? "" }
				};
				return false;
			}
			if (layer != null) {
				// A typed layer filters strictly: a name that exists only on other layers then
				// gives the "record" error below, not a guess.
				found = found.FindAll(r => r.Layer == layer);
			} else if (found.Count > 1 && found.Exists(r => r.Layer == "base")) {
				// Without a layer the base record is meant, when the names all share one key or only
				// one of them is on the base layer.
				List<Record> baseOnly = found.FindAll(r => r.Layer == "base");
				var bkeys = new HashSet<string>(StringComparer.Ordinal);
				foreach (Record r in found) {
					bkeys.Add(r.Key);
				}
				// Example: three "Калашников" records on base, a and b sharing one key give the
				// base one; two base records with different keys stay ambiguous.
				if (bkeys.Count == 1 || baseOnly.Count == 1) {
					found = baseOnly;
				}
			}
			if (found.Count == 0) {
				l.Error = new TextError { Line = l.No, Code = "record", Args = new[] { name } };
				return false;
			}
			string fieldId = QueryLexicon.Field(field);
			// Several records under a typed key: keep the one that carries this field.
			if (found.Count > 1 && fieldId != null && km2.Success) {
				List<Record> mine = found.FindAll(r => CardOf(names, gi, r).FindFields(fieldId).Count > 0);
				if (mine.Count == 1) {
					found = mine;
				}
			}
			if (found.Count > 1) {
				l.Error = new TextError {
					Line = l.No, Code = "ambiguous", Args = new[] { typed, found.Count.ToString(CultureInfo.InvariantCulture), found[0].Key }
				};
				return false;
			}
			Record rec = found[0];
			// The record is resolved before the field so that an unknown record is reported ahead
			// of an unknown field on the same line.
			if (fieldId == null) {
				string near = QueryLexicon.Near(field);
				l.Error = new TextError {
					Line = l.No, Code = near == null ? "field" : "fieldnear", Args = new[] { field, near ?? "" }
				};
				return false;
			}
			List<CardField> cand = CardOf(names, gi, rec).FindFields(fieldId);
			if (cand.Count == 0) {
				l.Error = new TextError { Line = l.No, Code = "nofield", Args = new[] { typed, field } };
				return false;
			}
			// Refused rather than picking the first, since a wrong guess would silently edit
			// another place on the record.
			if (cand.Count > 1) {
				// The field appears at more than one place on this record: which one is meant is unknown.
				l.Error = new TextError { Line = l.No, Code = "manyfields", Args = new[] { typed, field } };
				return false;
			}
			l.Owner = rec;
			// Record may differ from Owner: the card can place the field on a related record, and
			// the key and path are taken from that record, not from the named owner.
			l.Record = cand[0].Record;
			l.Path = new List<string>(cand[0].Path);
			l.FieldId = fieldId;
			l.Key = RecordCompare.KeyOf(l.Record, l.Path);
			return true;
		}

		// A typed name that resolves to nothing: the nearest real one, for a did-you-mean. None for
		// fewer than three letters.
		static string Near(Names names, string name) {
			string n = Norm(name);
			if (n.Length < 3) {
				return null;
			}
			string best = null;
			// Starting at 3 admits only matches at distance 0 to 2; ties keep the first name met
			// in dictionary order.
			int bestDist = 3;
			foreach (KeyValuePair<string, List<Record>> kv in names.ByName) {
				// Names more than two letters longer or shorter cannot be within distance 2, so
				// they are skipped before the costlier distance call.
				if (Math.Abs(kv.Key.Length - n.Length) > 2) {
					continue;
				}
				int d = Fuzzy.Distance(n, kv.Key, 2);
				if (d < bestDist) {
					bestDist = d;
					best = kv.Key;
				}
			}
			if (best == null) {
				return null;
			}
			// The hint is the first record's own name; normalizing may have changed the spelling,
			// so the stored form is shown instead.
			Record r = names.ByName[best][0];
			return r.NameUk ?? r.NameEn ?? r.Key;
		}

		// Digits and one decimal mark, no sign.
		static bool Unsigned(string s, out double v) {
			v = 0;
			s = s.Trim();
			if (!UnsignedRx.IsMatch(s)) {
				return false;
			}
			return Double.TryParse(s.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
				CultureInfo.InvariantCulture, out v);
		}

		static void Value(TextParse t, TextLine l, GameIndex gi, string lang) {
			string raw = l.ValueText ?? "";
			CfgNode tree = gi.Tree(l.Record);
			CfgNode node = tree == null ? null : tree.Find(l.Path) ?? Magazines.Inherited(gi, l.Record, l.Path);
			FieldDef def = l.FieldId == null ? null : FieldCatalog.Get(l.FieldId, l.Record.Group);
			// The field is classified from the record's unedited value and the census of that path
			// across the group, not from the typed value.
			var card = new CardField { Def = def, Record = l.Record, Path = l.Path, Vanilla = node == null ? null : node.Value };
			card.Census = gi.CensusFor(l.Record.Group, l.Path);
			RecordCard.Classify(gi, card);
			string kind = card.Kind;
			if (raw.Length == 0) {
				Fail(t, l, "number", raw);
				return;
			}
			if (kind == "bool") {
				string low = raw.ToLowerInvariant();
				if (low == "так" || low == "true" || low == "yes" || low == "1") {
					l.Literal = "true";
					return;
				}
				if (low == "ні" || low == "false" || low == "no" || low == "0") {
					l.Literal = "false";
					return;
				}
				// A relative operator on a yes/no field gets its own error code rather than a
				// plain "not a number".
				if (raw.StartsWith("×", StringComparison.Ordinal) || raw.StartsWith("*", StringComparison.Ordinal)
					|| raw.StartsWith("/", StringComparison.Ordinal) || raw.StartsWith("+", StringComparison.Ordinal)) {
					Fail(t, l, "relbool");
					return;
				}
				Fail(t, l, "number", raw);
				return;
			}
			if (kind != "int" && kind != "float" && kind != "percent") {
				// Arrays, structs, names and strings are not editable as text.
				Fail(t, l, "locked", raw);
				return;
			}
			string conv = (l.Technical || def == null) ? null : def.Converter;
			double vanilla;
			try {
				// Relative forms need the vanilla value as a number; a value that does not read as
				// a scalar makes the field uneditable here.
				vanilla = ValueLexer.Scalar(card.Vanilla);
			} catch (FormatException) {
				Fail(t, l, "locked", raw);
				return;
			}
			double disp = conv != null ? NumberInput.ToDisplay(conv, vanilla) : vanilla;
			string s = raw.Replace('−', '-').Trim();
			double display;
			char c0 = s[0];
			// Both Latin and Cyrillic x, in either case, count as the multiply sign alongside ×
			// and *.
			if (c0 == '×' || c0 == '*' || c0 == 'x' || c0 == 'х' || c0 == 'X' || c0 == 'Х') {
				double mult;
				if (!Unsigned(s.Substring(1), out mult)) {
					Fail(t, l, "number", raw);
					return;
				}
				l.Relative = true;
				display = disp * mult;
			} else if (c0 == '/' || c0 == '÷') {
				double div;
				if (!Unsigned(s.Substring(1), out div) || div == 0) {
					Fail(t, l, "number", raw);
					return;
				}
				l.Relative = true;
				display = disp / div;
			} else if ((c0 == '+' || c0 == '-') && s.EndsWith("%", StringComparison.Ordinal)) {
				double pct;
				if (!Unsigned(s.Substring(1, s.Length - 2), out pct)) {
					Fail(t, l, "number", raw);
					return;
				}
				l.Relative = true;
				display = disp * (c0 == '+' ? 1 + pct / 100.0 : 1 - pct / 100.0);
			} else if (c0 == '+') {
				double add;
				if (!Unsigned(s.Substring(1), out add)) {
					Fail(t, l, "number", raw);
					return;
				}
				l.Relative = true;
				display = disp + add;
			} else {
				// A unit word may follow the number ("130 патронів", "3 m"); it must be the field's own.
				string unit = null;
				int cut = s.Length;
				// Everything after the last digit is the unit; a value with no digits at all is
				// cut to empty and then fails the number pattern.
				while (cut > 0 && !char.IsDigit(s[cut - 1])) {
					cut--;
				}
				if (cut < s.Length) {
					unit = s.Substring(cut).Trim();
					s = s.Substring(0, cut).Trim();
				}
				// Checked before NumRx so "1 200" gets the specific "spaces" error rather than a
				// generic one.
				if (Spaced.IsMatch(s)) {
					Fail(t, l, "spaces", raw);
					return;
				}
				if (!NumRx.IsMatch(s)) {
					Fail(t, l, "number", raw);
					return;
				}
				if (unit != null && unit.Length > 0) {
					// "%" rides a percent field as itself; any other unit word must be this field's own.
					bool ok = unit == "%" ? kind == "percent"
						: (l.FieldId != null && QueryLexicon.IsUnitOf(l.FieldId, unit));
					if (!ok) {
						Fail(t, l, "number", raw);
						return;
					}
				}
				if (!Double.TryParse(s.Replace(',', '.').Replace('−', '-'),
						NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
						CultureInfo.InvariantCulture, out display)) {
					Fail(t, l, "number", raw);
					return;
				}
			}
			// The magnitude limit keeps the decimal cast below from overflowing, since 1e28 is
			// under decimal's largest value.
			if (Double.IsNaN(display) || Double.IsInfinity(display) || Math.Abs(display) >= MaxMagnitude) {
				Fail(t, l, "number", raw);
				return;
			}
			if (l.Relative) {
				// A relative result is rounded once: to a whole count, or to six significant digits.
				display = kind == "int" && conv == null
					? Math.Round(display, 0, MidpointRounding.AwayFromZero)
					: (double)Relative.RoundSignificant((decimal)display, 6);
			}
			// A converted field must end up positive: a display value of zero or less is forced to
			// -1 so it fails just below instead of being converted.
			double store = conv != null ? (display <= 0 ? -1 : NumberInput.FromDisplay(conv, display)) : display;
			if (conv != null && store <= 0) {
				Fail(t, l, "number", raw);
				return;
			}
			// An absolute value on a whole-number field must already be whole; only relative
			// results are rounded for the user.
			if (kind == "int" && store != Math.Floor(store)) {
				Fail(t, l, "whole", raw);
				return;
			}
			try {
				l.Literal = ValueLexer.Render(kind, store);
			} catch (ArgumentException) {
				Fail(t, l, "number", raw);
			}
		}

		// ---- the whole mod at once ----

		public static TextPlan Plan(TextParse parsed, Project p, GameIndex gi) {
			var plan = new TextPlan { Parse = parsed };
			plan.Errors.AddRange(parsed.Errors);
			var seen = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (TextLine l in parsed.Lines) {
				if (l.IsEdit && l.Key != null) {
					// The same key may appear once on and once parked; only a repeat on the same
					// side counts as a duplicate.
					string k = l.Key + (l.Off ? "|off" : "|on");
					int first;
					if (seen.TryGetValue(k, out first)) {
						TextError err = new TextError {
							Line = l.No, Code = "duplicate", Args = new[] { first.ToString(CultureInfo.InvariantCulture) }
						};
						l.Error = err;
						l.Kind = "error";
						plan.Errors.Add(err);
					} else {
						seen[k] = l.No;
					}
				}
			}
			// Syntax and duplicate errors stop planning before the copy is built, so the batch
			// never sees an unresolved line.
			if (plan.Errors.Count > 0) {
				plan.Errors.Sort((a, b) => a.Line.CompareTo(b.Line));
				return plan;
			}
			// The planning copy: the lines applied to a copy of the saved mod, the way they will be,
			// so that refusals show up before anything is changed.
			var after = new Project { Data = (JObject)Json.Parse(Json.Compact(p.Data)), FilePath = p.FilePath };
			List<BatchOutcome> outs = ApplyTo(after, parsed, gi);
			foreach (BatchOutcome o in outs) {
				if (o.Status != "refused") {
					continue;
				}
				var tl = (TextLine)o.Item.Tag;
				TextError err = new TextError { Line = tl.No, Code = "refused", Args = new[] { o.Reason ?? "" } };
				tl.Error = err;
				plan.Errors.Add(err);
			}
			plan.Errors.Sort((a, b) => a.Line.CompareTo(b.Line));
			if (plan.Errors.Count > 0) {
				return plan;
			}
			var lineOf = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (TextLine l in parsed.Lines) {
				if (l.IsEdit && l.Key != null) {
					// When a key is on both sides, the later line wins here, so a change is
					// attributed to the line further down.
					lineOf[l.Key] = l.No;
				}
			}
			Diff(p, after, plan, lineOf);
			return plan;
		}

		static void Diff(Project before, Project after, TextPlan plan, Dictionary<string, int> lineOf) {
			Dictionary<string, EditEntry> b = Map(before.Edits), bd = Map(before.Disabled);
			Dictionary<string, EditEntry> a = Map(after.Edits), ad = Map(after.Disabled);
			// 0 stands for a change with no line behind it.
			Func<string, int> ln = k => { int v; return lineOf.TryGetValue(k, out v) ? v : 0; };
			foreach (KeyValuePair<string, EditEntry> kv in a) {
				EditEntry was;
				if (b.TryGetValue(kv.Key, out was)) {
					if (was.Value != kv.Value.Value) {
						plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "changed", Line = ln(kv.Key), Old = was.Value, New = kv.Value.Value });
					}
				} else if (bd.TryGetValue(kv.Key, out was)) {
					plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "on", Line = ln(kv.Key), Old = was.Value, New = kv.Value.Value });
				} else {
					plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "added", Line = ln(kv.Key), New = kv.Value.Value });
				}
			}
			foreach (KeyValuePair<string, EditEntry> kv in ad) {
				EditEntry was;
				// An entry that was on and is now only parked is "off"; a parked entry new beside
				// an active one is "added".
				if (b.TryGetValue(kv.Key, out was) && !a.ContainsKey(kv.Key)) {
					plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "off", Line = ln(kv.Key), Old = was.Value, New = kv.Value.Value });
				} else if (bd.TryGetValue(kv.Key, out was)) {
					if (was.Value != kv.Value.Value) {
						plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "changed", Line = ln(kv.Key), Old = was.Value, New = kv.Value.Value });
					}
				} else {
					plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "added", Line = ln(kv.Key), New = kv.Value.Value });
				}
			}
			foreach (KeyValuePair<string, EditEntry> kv in b) {
				if (!a.ContainsKey(kv.Key) && !ad.ContainsKey(kv.Key)) {
					plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "removed", Old = kv.Value.Value });
				}
			}
			foreach (KeyValuePair<string, EditEntry> kv in bd) {
				if (!ad.ContainsKey(kv.Key) && (!a.ContainsKey(kv.Key) || b.ContainsKey(kv.Key))) {
					plan.Changes.Add(new TextChange { Key = kv.Key, Kind = "removed", Old = kv.Value.Value });
				}
			}
		}

		static Dictionary<string, EditEntry> Map(List<EditEntry> list) {
			var m = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
			foreach (EditEntry e in list) {
				m[e.Key] = e;
			}
			return m;
		}

		// Make the project what the text says: entries the text no longer has are removed, and every
		// new or changed line goes through one batch, carrying the origin and park reason its entry had.
		public static List<BatchOutcome> ApplyTo(Project p, TextParse parsed, GameIndex gi) {
			var task = new Dictionary<string, TextLine>(StringComparer.Ordinal);
			var since = new Dictionary<string, TextLine>(StringComparer.Ordinal);
			foreach (TextLine l in parsed.Lines) {
				// Only lines that parsed to a value take part; of repeated keys on one side the
				// first line is taken.
				if (l.IsEdit && l.Key != null && l.Literal != null) {
					Dictionary<string, TextLine> d = l.Off ? since : task;
					if (!d.ContainsKey(l.Key)) {
						d[l.Key] = l;
					}
				}
			}
			var origin = new Dictionary<string, JObject>(StringComparer.Ordinal);
			var reason = new Dictionary<string, string>(StringComparer.Ordinal);
			Dictionary<string, EditEntry> was = Map(p.Edits), wasD = Map(p.Disabled);
			// Active entries' origins are gathered first, so an entry on both sides keeps the
			// active one's origin.
			foreach (EditEntry e in p.Edits) {
				origin[e.Key] = e.Raw.Obj("origin");
			}
			foreach (EditEntry e in p.Disabled) {
				if (!origin.ContainsKey(e.Key)) {
					origin[e.Key] = e.Raw.Obj("origin");
				}
				reason[e.Key] = Switches.ReasonOf(e);
			}
			var dropOn = new List<string>();
			var dropOff = new List<string>();
			foreach (EditEntry e in p.Edits) {
				if (!task.ContainsKey(e.Key)) {
					dropOn.Add(e.Key);
				}
			}
			foreach (EditEntry e in p.Disabled) {
				if (!since.ContainsKey(e.Key)) {
					dropOff.Add(e.Key);
				}
			}
			// Removal happens before the batch so that an entry moved across the tilde is not
			// found still sitting on its old side.
			p.RemoveMany("edits", dropOn);
			p.RemoveMany("disabledEdits", dropOff);
			// The project's cached views must be dropped after the removal, or the unchanged check
			// and the batch would see stale entries.
			p.Invalidate();
			var items = new List<BatchItem>();
			foreach (TextLine l in parsed.Lines) {
				if (!l.IsEdit || l.Key == null || l.Literal == null) {
					continue;
				}
				TextLine mine;
				if (!(l.Off ? since : task).TryGetValue(l.Key, out mine) || !ReferenceEquals(mine, l)) {
					continue;
				}
				EditEntry same;
				// A line whose value equals the entry's current one is skipped, so reformatting a
				// number, e.g. 1.50 for 1.5, changes nothing.
				if ((l.Off ? wasD : was).TryGetValue(l.Key, out same) && LiteralEquals(same.Value, l.Literal)) {
					continue;
				}
				JObject o;
				origin.TryGetValue(l.Key, out o);
				string pr;
				reason.TryGetValue(l.Key, out pr);
				items.Add(new BatchItem {
					Record = l.Record, Path = l.Path, FieldId = l.FieldId, Literal = l.Literal,
					Origin = o == null
						? EditEntry.UserOrigin()
						: (JObject)Json.Parse(Json.Compact(o)),
					Park = l.Off, ParkReason = pr ?? "user", Tag = l
				});
			}
			return EditBatch.Apply(p, gi, items);
		}

		public static List<BatchOutcome> Apply(TextPlan plan, Project p, GameIndex gi) {
			// Apply refuses a plan with errors; Plan must be called first and its result passed
			// unchanged.
			if (!plan.Ok) {
				throw new InvalidOperationException("the text has errors");
			}
			return ApplyTo(p, plan.Parse, gi);
		}

		// A file's text brought up to the project: lines whose value and side still hold are kept as
		// written, changed ones get the project's value (comments kept), lines the project no longer
		// has are dropped, and the project's remaining entries are appended.
		public static string Merge(string fileText, Project p, GameIndex gi, string lang, Func<Record, string, string> labels) {
			TextParse parsed = Parse(fileText ?? "", gi, lang, labels);
			Names names = NameIndex(gi, labels);
			Dictionary<string, EditEntry> on = Map(p.Edits), off = Map(p.Disabled);
			var used = new HashSet<string>(StringComparer.Ordinal);
			var outLines = new List<string>();
			foreach (TextLine l in parsed.Lines) {
				if (!l.IsEdit || l.Key == null) {
					outLines.Add(l.Raw);
					continue;
				}
				// The line's own side first — where it sat — then the other: a line that moved across
				// the tilde is the same change, not a new one beside a stale original.
				EditEntry e = null;
				bool wasOff = false;
				foreach (bool wo in l.Off ? new[] { true, false } : new[] { false, true }) {
					EditEntry c;
					// Each project entry is matched to at most one line; a second line for the
					// same key and side is dropped from the output.
					if ((wo ? off : on).TryGetValue(l.Key, out c) && !used.Contains(l.Key + (wo ? "|off" : "|on"))) {
						e = c;
						wasOff = wo;
						break;
					}
				}
				if (e == null) {
					continue; // reverted in the project: the line is gone
				}
				used.Add(l.Key + (wasOff ? "|off" : "|on"));
				// A line that still holds is written back byte for byte, keeping the user's
				// spelling, units and relative form.
				if (l.Literal != null && LiteralEquals(l.Literal, e.Value) && l.Off == wasOff) {
					outLines.Add(l.Raw); // the text's own spelling and side are both still true
				} else {
					FieldDef def = l.FieldId == null ? null : FieldCatalog.Get(l.FieldId, l.Record.Group);
					// A rewritten line keeps its form: a technical line gets the raw number, a
					// labelled one the display value in the current language.
					string now = ValueOf(e, def, lang, l.Technical);
					outLines.Add(Rewrite(l.Raw, wasOff, now));
				}
			}
			foreach (EditEntry e in p.Edits) {
				if (!used.Contains(e.Key + "|on")) {
					outLines.Add(LineFor(e, false, gi, lang, labels, names));
					used.Add(e.Key + "|on");
				}
			}
			foreach (EditEntry e in p.Disabled) {
				if (!used.Contains(e.Key + "|off")) {
					outLines.Add(LineFor(e, true, gi, lang, labels, names));
					used.Add(e.Key + "|off");
				}
			}
			// The header is added only to an empty file; an existing file without one is not given
			// one.
			if (parsed.Lines.Count == 0) {
				outLines.Insert(0, Header(p, lang));
			}
			string txt = String.Join(parsed.Eol, outLines.ToArray());
			if (parsed.FinalEol || parsed.Lines.Count == 0) {
				txt += parsed.Eol;
			}
			return (parsed.Bom ? "\uFEFF" : "") + txt;
		}

		// Two literals are equal when their values are, whatever their spelling.
		public static bool LiteralEquals(string a, string b) {
			if (a == b) {
				return true;
			}
			try {
				return ValueLexer.Scalar(a) == ValueLexer.Scalar(b);
			} catch (FormatException) {
				return false;
			}
		}

		// A line with its value replaced and its tilde set, keeping its indentation, target and
		// trailing comment.
		static string Rewrite(string raw, bool off, string value) {
			string lead = "";
			int k = 0;
			while (k < raw.Length && char.IsWhiteSpace(raw[k])) {
				k++;
			}
			lead = raw.Substring(0, k);
			string rest = raw.Substring(k);
			if (rest.StartsWith("~", StringComparison.Ordinal)) {
				rest = rest.Substring(1).TrimStart();
			}
			int eq = rest.IndexOf('=');
			// Only lines that parsed as edits reach here, so the text always has an "=" after the
			// leading tilde.
			string target = rest.Substring(0, eq).TrimEnd();
			string body = rest.Substring(eq + 1);
			string tail = "";
			int cut = body.IndexOf(" #", StringComparison.Ordinal);
			if (cut < 0) {
				cut = body.IndexOf("\t#", StringComparison.Ordinal);
			}
			if (cut >= 0) {
				int at = cut;
				// The whitespace before the comment is kept with it, so the comment stays where it
				// was relative to the new value.
				while (at > 0 && char.IsWhiteSpace(body[at - 1])) {
					at--;
				}
				tail = body.Substring(at);
			}
			return lead + (off ? "~ " : "") + target + " = " + value + tail;
		}

		// ---- syncing with the file ----

		// SHA-256 of the text as UTF-8.
		public static string Hash(string text) {
			return Archive.Hex.Sha256(new UTF8Encoding(false).GetBytes(text ?? ""));
		}

		// True when the text is exactly the project it was written from: plans to nothing.
		public static bool InSync(string text, Project p, GameIndex gi, string lang, Func<Record, string, string> labels) {
			try {
				TextPlan plan = Plan(Parse(text, gi, lang, labels), p, gi);
				return plan.Ok && plan.Empty;
			} catch (Exception) {
				return false;
			}
		}

		// What a write may put on the file. A file on disk that changed since the last sync (or was
		// never synced) and no longer matches the project is a conflict; otherwise the file is merged
		// with the project, or written afresh when there is none.
		public static TextSync SyncBack(bool exists, string onDisk, string syncedHash, bool synced,
				Project p, GameIndex gi, string lang, Func<Record, string, string> labels) {
			// A file whose hash matches the last sync is merged even if it no longer plans to
			// nothing; only a file changed outside, or never synced, is checked against the
			// project.
			if (exists && (Hash(onDisk) != syncedHash || !synced) && !InSync(onDisk, p, gi, lang, labels)) {
				return new TextSync { Conflict = true };
			}
			return new TextSync { Text = exists ? Merge(onDisk, p, gi, lang, labels) : Write(p, gi, lang, labels) };
		}

		// A number with grouping spaces ("1 200") is refused rather than guessed.
		static readonly Regex Spaced = new Regex(
			@"^[−-]?[0-9]+([ \u00A0\u202F\u2009][0-9]{3})+([.,][0-9]+)?$", RegexOptions.CultureInvariant);
		static readonly Regex NumRx = new Regex(@"^[−-]?[0-9]+([.,][0-9]+)?$", RegexOptions.CultureInvariant);
		static readonly Regex UnsignedRx = new Regex(@"^[0-9]+([.,][0-9]+)?$", RegexOptions.CultureInvariant);
		static readonly Regex KeyTail = new Regex(@"\(([^()]+)\)\s*$", RegexOptions.CultureInvariant);
		static readonly Regex LayerTail = new Regex(@"\[([a-z0-9]+)\]\s*$", RegexOptions.CultureInvariant);

		// The typed name's resolver: records by normalized name in both languages, by key, and the
		// cards built for them so far.
		public sealed class Names {
			public readonly Dictionary<string, List<Record>> ByName = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
			public readonly Dictionary<string, List<Record>> ByKey = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
			public readonly Dictionary<int, RecordCard> Cards = new Dictionary<int, RecordCard>();
		}
	}
}
