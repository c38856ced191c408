using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace ZoneModStudio.Cli
{
    /// A windowed Studio binary gets no console of its own, so without help
    /// every command would print into the void. This class owns the console
    /// story for command-line runs:
    ///   1. handles already redirected (pipe or file) -> keep,
    ///   2. otherwise attach the parent shell's console (ATTACH_PARENT_PROCESS),
    ///   3. otherwise allocate a window of our own (double-click case) so
    ///      nothing is silent.
    public static class CliHost
    {
        // -11 / -12 / -1 / flags are the fixed Windows constants these calls
        // take.
        private const int StdOutput = -11, StdError = -12, AttachParent = -1;
        private const uint GenericRead = 0x80000000u, GenericWrite = 0x40000000u;
        private const uint ShareRead = 0x1u, ShareWrite = 0x2u, OpenExisting = 0x3u;
        /// How long an own window waits for a keypress after a FAILED command.
        public const int PauseMs = 30000;
        /// Win32 FILE_TYPE_* values: what a standard handle actually is.
        private const uint FileTypeDisk = 1, FileTypeChar = 2, FileTypePipe = 3;

        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GetStdHandle(int which);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetStdHandle(int which, IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetFileType(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AllocConsole();
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FreeConsole();
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share,
            IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetConsoleMode(IntPtr handle, out uint mode);
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// Wires the standard handles and runs the head. Returns the exit code.
        public static int Run(string[] argv)
        {
            // A standard handle counts as redirected only when it exists AND
            // its file type says pipe, disk file or a non-console device.
            bool outUsable = Usable(StdOutput);
            bool errUsable = Usable(StdError);
            // Console setup is skipped only when both handles are redirected. With just one
            // redirected, a console is still attached or allocated, and only the other handle is
            // pointed at it.
            string mode = outUsable && errUsable ? "redirected" : null; // piped: nothing to attach or allocate
            if (mode == null)
            {
                if (AttachConsole(AttachParent)) mode = "attached";
                else if (AllocConsole()) mode = "allocated";
                else mode = "none";
                if (mode == "attached" || mode == "allocated")
                {
                    // A handle that is already redirected keeps its pipe or file, and only the
                    // unusable one is reopened on the console. This must happen before the writers
                    // are built below.
                    if (!outUsable) Reopen(StdOutput);
                    if (!errUsable) Reopen(StdError);
                }
            }
            if (mode == "attached" || mode == "allocated")
            {
                // The windowless host started on a legacy codepage; this console
                // prints UTF-8.
                try { Console.OutputEncoding = new UTF8Encoding(false); }
                catch (IOException) { /* no usable console object: leave the codepage */ }
            }
            // Console.OpenStandardOutput reads the standard handle at this moment, so these
            // writers pick up the handles that Reopen set.
            Console.SetOut(Writer(StdOutput));
            Console.SetError(Writer(StdError));
            // Starts the output on a fresh line below what the parent shell has already printed.
            // It is skipped when stdout goes to a pipe or file.
            if (mode == "attached" && !outUsable) Console.WriteLine();
            var code = CliEntry.Run(CliEntry.CommandArgs(argv));
            // Output is flushed before the pause prompt and before FreeConsole detaches the
            // process from the console.
            Console.Out.Flush();
            Console.Error.Flush();
            if (ShouldPause(mode, code, Environment.UserInteractive))
            {
                Console.WriteLine();
                Console.WriteLine("exit code " + code + ". Press any key (this window closes by itself in "
                    + (PauseMs / 1000) + " s).");
                WaitKey(PauseMs, () => Console.KeyAvailable, () => Console.ReadKey(true));
            }
            // Only a console this process attached or allocated is released. Redirected and "none"
            // runs leave the console alone.
            if (mode == "attached" || mode == "allocated")
                FreeConsole();
            return code;
        }

        /// A failing command holds its window for a keypress only when we
        /// allocated that window ourselves and the session is interactive; an
        /// attached shell console already shows the output and never pauses.
        public static bool ShouldPause(string mode, int code, bool interactive)
        {
            return mode == "allocated" && code != 0 && interactive;
        }

        /// Waits for a pressed key up to `limitMs`, returning if one arrived.
        /// Safe detached: with no stdin, KeyAvailable throws, and the wait ends
        /// at once instead of crashing past the cleanup below. A bounded
        /// poll, not a hang: the limit is the non-negotiable part.
        public static bool WaitKey(int limitMs, Func<bool> keyAvailable, Action readKey)
        {
            var sw = Stopwatch.StartNew();
            // The limit is checked before each poll, so a limit of zero or less returns false
            // without looking for a key. At 50 ms per poll, PauseMs makes about 600 polls.
            while (sw.ElapsedMilliseconds < limitMs)
            {
                try { if (keyAvailable()) { readKey(); return true; } }
                catch (InvalidOperationException) { return false; } // no console (detached)
                catch (IOException) { return false; }               // no input device
                System.Threading.Thread.Sleep(50);
            }
            return false;
        }

        /// Pipes and disk files count as redirected, and so does a character
        /// device that is not a console; a console handle is not one.
        public static bool CountsAsRedirected(uint fileType, bool isConsole)
        {
            return fileType == FileTypePipe || fileType == FileTypeDisk
                || (fileType == FileTypeChar && !isConsole);
        }

        private static bool Usable(int which)
        {
            var h = GetStdHandle(which);
            // GetStdHandle gives zero when the process has no such handle and INVALID_HANDLE_VALUE
            // on failure. Both count as unusable.
            if (h == IntPtr.Zero || h == InvalidHandle) return false;
            var ft = GetFileType(h);
            // GetConsoleMode is asked only for character devices and succeeds only on console
            // handles. So a device such as NUL counts as redirected, while a real console does
            // not.
            return CountsAsRedirected(ft, ft == FileTypeChar && GetConsoleMode(h, out _));
        }

        private static void Reopen(int which)
        {
            var h = CreateFileW("CONOUT$", GenericRead | GenericWrite,
                ShareRead | ShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // If CONOUT$ cannot be opened, the standard handle stays as it was.
            if (h != IntPtr.Zero && h != InvalidHandle)
                SetStdHandle(which, h);
        }

        private static TextWriter Writer(int which)
        {
            var stream = which == StdOutput ? Console.OpenStandardOutput() : Console.OpenStandardError();
            // UTF-8 without a BOM, so piped or file output does not begin with marker bytes.
            // AutoFlush sends each write to the handle at once, and Synchronized lets several
            // threads share the writer.
            return TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false), 4096) { AutoFlush = true });
        }
    }
}
