using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZoneModStudio.App.Ui
{
    /// <summary>A failed smoke check.</summary>
    public sealed class SmokeFailure : Exception { public SmokeFailure(string m): base(m) {} }

    /// <summary>Collects the binding path errors traced by WPF, shortened, each once.</summary>
    public sealed class BindingErrors : TraceListener
    {
        public readonly HashSet<string> Found = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Only whole lines are looked at; partial writes are ignored.
        /// </summary>
        public override void Write(string message) { }
        public override void WriteLine(string message)
        {
            if (message != null && message.Contains("BindingExpression path error"))
            {
                // Cut shortly after the source type, or else at 220 characters.
                int at = message.IndexOf("property not found on", StringComparison.Ordinal);
                string s = message.Length > 220 ? message.Substring(0, 220) : message;
                // The lock is there because trace output can come from more than one thread.
                lock (Found) Found.Add(at > 0 ? message.Substring(0, Math.Min(message.Length, at + 80)) : s);
            }
        }
    }

}
