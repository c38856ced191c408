/*
 * xUnit tests that pin down the text helpers: JSON parsing and writing, settings saved to disk,
 * string lookup, comparison of numeric literals and transliteration. Each test builds its own
 * input and asserts exact output, so the asserts act as the specification for round trips and
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Tests {
    public class TextTests {
        [Fact]
        public void Json_round_trip_keeps_nested_values_order_and_number_text() {
            string src = "{\"z\":1,\"a\":{\"list\":[1.50,-2e3,true,null,\"Лікар «\\\"x\\\"»\\n\"],\"empty\":{}},\"flag\":false}";
            JObject o = Json.ParseObject(src);
            var back = Json.ParseObject(System.Text.Encoding.UTF8.GetString(Json.WriteBytes(o)));
            Assert.Equal(Json.Compact(o), Json.Compact(back));
            Assert.Equal(src, Json.Compact(back));
            Assert.Equal(new List<string> { "z", "a", "flag" }, back.Keys);
            List<object> list = back.Obj("a").Arr("list");
            // Raw keeps the literal as written, so "1.50" survives instead of becoming 1.5.
            Assert.Equal("1.50", ((JNumber)list[0]).Raw);
            Assert.Equal("Лікар «\"x\"»\n", list[4]);
            Assert.Equal(1, back.Long("z", -1));
            Assert.False(back.Bool("flag", true));
            // Replacing a value must leave "z" at its first position, as the StartsWith checks.
            back["z"] = 2L;
            Assert.StartsWith("{\"z\":2,", Json.Compact(back));
        }

        [Fact]
        public void Settings_are_saved_and_read_back_and_a_damaged_file_is_kept_aside() {
            // A new Guid-named temp root per run keeps runs from reading each other's settings.
            var roots = ZoneModStudio.Core.Safety.DataRoots.Resolve(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zms-settings-" + Guid.NewGuid().ToString("N")));
            var s = ZoneModStudio.Core.Index.Settings.Load(roots);
            s.GameRoot = "D:\\Гра";
            s.Data.Ensure("ui")["textScale"] = 1.25;
            s.Save();
            var back = ZoneModStudio.Core.Index.Settings.Load(roots);
            Assert.Equal("D:\\Гра", back.GameRoot);
            Assert.Equal("1.25", back.Data.Obj("ui").Str("textScale"));
            Assert.Null(back.BrokenCopy);
            // Truncated JSON over the saved file drives Load into its damaged-file path.
            System.IO.File.WriteAllText(roots.SettingsFile, "{\"statsOff\": tru");
            var broken = ZoneModStudio.Core.Index.Settings.Load(roots);
            Assert.True(System.IO.File.Exists(broken.BrokenCopy));
            Assert.True(ZoneModStudio.Core.Index.Settings.KillIn(broken.Data));   // a damaged file errs towards off
        }

        /// <summary>
        /// Each case breaks one rule: a leading zero, trailing text, an unclosed string, and an
        /// array where an object is required.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":01}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":\"open}")]
        [InlineData("[1,2]")]
        public void Json_refuses_malformed_text_with_FormatException(string text) {
            Assert.Throws<FormatException>(() => Json.ParseObject(text));
        }

        [Fact]
        public void Strings_give_the_key_for_a_missing_key() {
            // An unknown key comes back unchanged, and Format still fills {0}.
            Assert.Equal("no.such.key", Strings.Get("uk", "no.such.key"));
            Assert.Equal("no.such.key 7", Strings.Format("no.such.key {0}", 7));
        }

        [Fact]
        public void Num_compares_game_literals_by_value() {
            // Suffixes such as "f" and "%" are ignored, NaN gives null, and non-numbers never
            // match.
            Assert.True(Num.Same("1.0", "1"));
            Assert.True(Num.Same("1.5f", "1.50"));
            Assert.Equal(50d, Num.Value("50%"));
            Assert.Null(Num.Value("NaN"));
            Assert.False(Num.Same("abc", "ABC"));
            Assert.True(Num.Close("0.1", "0.100000001"));
            Assert.False(Num.Close("0.1", "0.11"));
        }

        [Fact]
        public void Translit_gives_latin_text_and_a_usable_mod_name() {
            Assert.Equal("Aptechka «Likar»", Translit.ToLatin("Аптечка «Лікар»"));
            // Spaces and punctuation are dropped, and empty input falls back to "MyMod".
            Assert.Equal("MoiaZbroia", Translit.SuggestModName("Моя зброя!"));
            Assert.Equal("MyMod", Translit.SuggestModName(""));
        }
    }
}
