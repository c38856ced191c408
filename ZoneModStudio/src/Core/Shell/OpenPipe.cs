using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Shell
{
    /// <summary>How a second Studio hands its file or link to the running one: one named pipe per user and session, served only to the same user.</summary>
    public static class OpenPipe
    {
        /// <summary>Stamped on every pipe message; a message without it is ignored.</summary>
        public const string Head = "zms-open 1";

        public static int ReadTimeoutMs = 5000;

        /// <summary>A hash of the account's SID and the session id, so each user session gets its own pipe name.</summary>
        public static string Name()
        {
            string sid = "anon";
            try
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                // The account name stands in when there is no SID, and "anon" when the identity
                // cannot be read.
                sid = id.User == null ? id.Name : id.User.Value;
            }
            catch (Exception) { }
            int session = 0;
            try { session = System.Diagnostics.Process.GetCurrentProcess().SessionId; }
            catch (Exception) { }
            // Both launches in the same user session compute the same name. Another session gets
            // another pipe, so a second launch reaches only the copy in its own session.
            return "ZoneModStudio.Open." + Hex.Sha256(Encoding.UTF8.GetBytes("zms-open|" + sid + "|" + session.ToString())).Substring(0, 16);
        }

        /// <summary>Whether some program already holds the pipe: error 2 (not there) is the only one that means the name is free.</summary>
        public static bool Taken(string pipeName)
        {
            // A 1 ms wait succeeds only when an instance is idle. A busy pipe fails with a
            // different error and still counts as taken.
            if (WaitNamedPipe(@"\\.\pipe\" + pipeName, 1u)) return true;
            return Marshal.GetLastWin32Error() != 2;
        }

        /// <summary>Used to check who serves the pipe before anything is written to it.</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        /// <summary>Lets the receiving Studio bring its window to the front. An error changes nothing.</summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool AllowSetForegroundWindow(uint processId);

        /// <summary>Whether the given process runs as the current user, compared by the token's user SID.</summary>
        public static bool SameUser(uint processId)
        {
            // Limited query access is enough to read the token. A process that cannot be opened
            // counts as another user's.
            const uint QUERY_LIMITED_INFORMATION = 0x1000;
            IntPtr process = OpenProcess(QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero) return false;
            try
            {
                IntPtr token;
                if (!OpenProcessToken(process, 8u /* TOKEN_QUERY */, out token)) return false;
                try
                {
                    using (WindowsIdentity theirs = new WindowsIdentity(token))
                    using (WindowsIdentity mine = WindowsIdentity.GetCurrent())
                    {
                        // A missing SID on either side never matches.
                        return theirs.User != null && mine.User != null && theirs.User.Equals(mine.User);
                    }
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(process); }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WaitNamedPipe(string name, uint timeoutMs);

        /// <summary>Delivers one message. False when nothing took it, or when the process behind the pipe is not this user's.</summary>
        public static bool Send(string pipeName, string arg, int timeoutMs)
        {
            // The same limit as the receiver, so an argument it would refuse is never sent.
            if (arg == null || arg.Length > ShellOpen.MaxArg) return false;
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipe.Connect(timeoutMs);
                    uint serverPid;
                    // The owner is checked before any byte is written, so the argument never
                    // reaches a pipe held by another user's process.
                    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid) || !SameUser(serverPid))
                    {
                        Log.Warn("open pipe: the program behind the pipe is not this user's Studio; nothing sent");
                        return false;
                    }
                    AllowSetForegroundWindow(serverPid);
                    // The message is the header line followed by the argument, in UTF-8 without a
                    // byte order mark. The receiver matches "Head\n" ordinally.
                    byte[] b = new UTF8Encoding(false).GetBytes(Head + "\n" + arg);
                    pipe.Write(b, 0, b.Length);
                    pipe.Flush();
                    // The client waits until the server has read everything before closing its
                    // end.
                    pipe.WaitForPipeDrain();
                }
                return true;
            }
            catch (Exception x) { Log.Warn("open pipe: the running Studio was not reached: " + x.Message); return false; }
        }

        /// <summary>A single-instance pipe open to the current user only; network access is denied.</summary>
        public static NamedPipeServerStream Listen(string pipeName)
        {
            PipeSecurity sec = new PipeSecurity();
            WindowsIdentity me = WindowsIdentity.GetCurrent();
            // Only the current user is granted access. No other allow rule exists.
            sec.AddAccessRule(new PipeAccessRule(me.User, PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
            // The network deny stops remote clients, even when they run as this user.
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            // One instance means a second server with this name fails. Asynchronous mode is needed
            // for the polled BeginWaitForConnection below.
            return new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, sec);
        }

        public static Thread Serve(string pipeName, Action<string> got, CancellationToken stop)
        {
            // When the name is already held, nothing is served and the log says so.
            Thread t = new Thread(() =>
            {
                if (Taken(pipeName))
                {
                    Log.Warn("open pipe: another program already holds the pipe name; files and links opened from Windows will not reach this Studio");
                    return;
                }
                // Any error discards the pipe and rebuilds it after a one-second pause, which also
                // ends early on stop.
                while (!stop.IsCancellationRequested) try
                {
                    using (NamedPipeServerStream pipe = Listen(pipeName))
                    {
                        bool down = true;
                        while (down && !stop.IsCancellationRequested)
                        {
                            IAsyncResult wait = pipe.BeginWaitForConnection(null, null);
                            // Polling every 250 ms lets a stop request be seen while nobody
                            // connects.
                            while (!wait.AsyncWaitHandle.WaitOne(250))
                            {
                                if (stop.IsCancellationRequested) return;
                            }
                            pipe.EndWaitForConnection(wait);
                            bool overran;
                            string line = ReadAll(pipe, ReadTimeoutMs, out overran);
                            if (overran)
                            {
                                Log.Warn("open pipe: a caller sent nothing within " + ReadTimeoutMs.ToString() + " ms; dropped");
                                // A stalled caller is not disconnected. Instead the instance is
                                // disposed and rebuilt, which the single-instance limit requires
                                // before a new one can listen.
                                down = false;
                            }
                            else try { pipe.Disconnect(); }
                            catch (IOException) { down = false; }
                            // got runs on this background thread, not the UI thread. A timed-out,
                            // oversized or headerless message is dropped.
                            if (line != null && line.StartsWith(Head + "\n", StringComparison.Ordinal)) got(line.Substring(Head.Length + 1));
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.Warn("open pipe: " + x.Message);
                    if (stop.WaitHandle.WaitOne(1000)) return;
                }
            }) { IsBackground = true, Name = "zms-open-pipe" };
            t.Start();
            return t;
        }

        /// <summary>Reads until the caller closes its end. A caller that stays past the deadline is dropped, and an oversized message yields null.</summary>
        static string ReadAll(Stream s, int timeoutMs, out bool timedOut)
        {
            timedOut = false;
            MemoryStream all = new MemoryStream();
            byte[] chunk = new byte[4096];
            // One deadline covers the whole message, not each read.
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                IAsyncResult read = s.BeginRead(chunk, 0, chunk.Length, null, null);
                // Once the deadline passes, WaitOne(0) only checks and does not wait.
                int left = (int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds);
                if (!read.AsyncWaitHandle.WaitOne(left))
                {
                    timedOut = true;
                    return null;
                }
                int got = s.EndRead(read);
                // Zero bytes means the caller closed its end.
                if (got <= 0) break;
                all.Write(chunk, 0, got);
                // 70000 * 4 + 64 = 280,064 bytes, room for MaxArg characters at up to four UTF-8
                // bytes each plus the header.
                if (all.Length > ShellOpen.MaxArg * 4 + 64) return null;
            }
            // Invalid bytes become replacement characters instead of throwing.
            return new UTF8Encoding(false, false).GetString(all.ToArray());
        }
    }

}
