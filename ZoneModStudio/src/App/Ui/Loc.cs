using System;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// The interface texts in the chosen language, over the library's string tables. One
    /// instance, I, carries the language and tells the view models when it changes.
    /// </summary>
    public sealed class Loc
    {
        public static readonly Loc I = new Loc();

        /// <summary>Raised after SetLang, so every view model can read its texts again.</summary>
        public event Action Changed;

        public string Lang { get { return Strings.Lang; } }

        /// <summary>Only "uk" and "en" exist; anything else reads as the system's language.</summary>
        public void SetLang(string lang)
        {
            Strings.Lang = lang == "uk" || lang == "en" ? lang : Strings.DefaultLang();
            Changed?.Invoke();
        }

        /// <summary>The culture numbers, dates and letter case follow in the chosen language.</summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(I.Lang == "uk" ? "uk-UA" : "en-US"); } }

        /// <summary>The key's text; a key the table lacks reads as itself.</summary>
        public static string Get(string key) { return Strings.Get(I.Lang, key); }

        /// <summary>The key's text filled with args; an argument that is a Func&lt;string&gt; is read now.</summary>
        public static string F(string key, params object[] args)
        {
            var now = args == null ? null : Array.ConvertAll(args, a => a is Func<string> f ? f() : a);
            return string.Format(Culture, Get(key), now);
        }

        public static bool Has(string key) { return key != null && Strings.Get(I.Lang, key) != key; }
    }
}
