/*
 * Plain data holders for install work with almost no logic of their own. InstallEnv bundles
 * delegates and settings the installer reads: free disk space, backup retention, decoders, exe
 * hashing, game index and world lookups, and an AfterStep hook. SimulatedCrashException names the
 * step it interrupts. ModStatus and Conflict are result records describing one installed mod and
 * one clash between two mods.
 */
using System;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Install {
  public sealed class InstallEnv {
    public ProcessGuard Guard = new ProcessGuard();
    /// <summary>
    /// Resolves the directory to its drive root; any failure returns long.MaxValue, so a space
    /// check against it passes instead of blocking.
    /// </summary>
    public Func<string, long> FreeSpace = dir => { try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; } catch (Exception) { return long.MaxValue; } };
    public int BackupsKeep = 10;
    public Func<DecoderSet> Decoders = () => new DecoderSet();
    public Action<string> AfterStep;
    public string CurrentBuildKey;
    public Func<string,string> ExeSha256;
    public GameIndex Index;
    public Func<string,bool> IsGameBin;
    public Func<WorldData> World;
  }

  public sealed class SimulatedCrashException : Exception {
    public SimulatedCrashException(string step) : base("simulated crash after " + step) { }
  }

  public sealed class ModStatus {
    public bool Stub;
    public string ModName, PakFile, State, Sha256;
    public long Bytes;
    /// <summary>
    /// -1 is the default, kept distinct from a real count of zero.
    /// </summary>
    public int PakFiles = -1;
    public string BuildKey, ModVersion;
    public int Backups;
    public bool Foreign;
    public bool LooksLikeStudio;
    public string Note;
    public int PakVersion;
    public bool Trial;
    public long TrialAsked;
    public string InstalledUtc;
  }
  public sealed class Conflict {
    public string ModA, ModB, Where, ValueA, ValueB;
    public bool Foreign;
    /// <summary>
    /// Defaults to "field" unless the producer sets another kind.
    /// </summary>
    public string Kind = "field";
  }
}
