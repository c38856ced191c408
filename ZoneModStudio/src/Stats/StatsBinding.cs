using System;
using System.Security.Principal;
using System.Text;
using ZoneModStudio.Core.Archive;
using Microsoft.Win32;

namespace ZoneModStudio.Stats
{
    // Identifies the machine and account a statistics ID was created on: a
    // settings.json carried to another machine -- or to another account on this
    // one -- comes up unbound.
    //
    // Hashed: neither raw value is kept. 16 lowercase hex of SHA-256 over
    // "zms-stats-bind-v1", the machine GUID and the user SID.
    public static class StatsBinding
    {
        public static string Of()
        {
            return Of(MachineGuid(), UserSid());
        }

        // The derivation only, with the two inputs passed in: a test has to be able
        // to say that a different account yields a different binding without
        // being a different account.
        public static string Of(string machine, string user)
        {
            // The machine GUID is lowercased and the SID uppercased, both trimmed, so case or
            // padding in how either reads does not change the binding.
            string src = "zms-stats-bind-v1\n" + (machine ?? "").Trim().ToLowerInvariant() + "\n"
                         + (user ?? "").Trim().ToUpperInvariant();
            // 16 lowercase hex, the only form StatsStore.Bound reads back.
            return Hex.Sha256(Encoding.UTF8.GetBytes(src)).Substring(0, 16);
        }

        // HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, read from the 64-bit
        // view so a 32-bit build does not look in the Wow6432Node copy. Any
        // error yields "".
        static string MachineGuid()
        {
            try
            {
                // The 64-bit view is requested explicitly whatever the process bitness.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k == null ? "" : Convert.ToString(k.GetValue("MachineGuid"),
                        System.Globalization.CultureInfo.InvariantCulture) ?? "";
            }
            catch (Exception) { return ""; }
        }

        // The current account's SID, so another account on a shared machine is
        // also a different binding.
        static string UserSid()
        {
            try
            {
                using (WindowsIdentity who = WindowsIdentity.GetCurrent())
                    return who.User == null ? "" : who.User.Value;
            }
            catch (Exception) { return ""; }
        }
    }
}
