/*
 * Holds the settings and hooks for an install run: a process guard, a free-space probe, how many
 * backups to keep, a decoder factory, an optional after-step callback and the current build key.
 * It also defines plain records for mod status and conflicts, and an exception that names the step
 * after which it was thrown.
 */
using System;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Game;

namespace ZoneModStudio.Core.Install {
  public sealed class InstallEnv {
    public readonly ProcessGuard Guard=new ProcessGuard();
    /// <summary>
    /// Resolves the directory to its drive root and asks that drive for its free space. Any
    /// exception returns long.MaxValue, so an unreadable drive counts as unlimited space.
    /// </summary>
    public Func<string,long> FreeSpace=dir=>{ try{ return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }catch(Exception){ return long.MaxValue; } };
    public int BackupsKeep=10;
    public Func<DecoderSet> Decoders=()=>new DecoderSet();
    public Action<string> AfterStep;
    public string CurrentBuildKey;
  }
  public sealed class SimulatedCrashException : Exception {
    public SimulatedCrashException(string step):base("simulated crash after "+step){}
  }
  public sealed class ModStatus { public string ModName,PakFile,State,Sha256,BuildKey,ModVersion; public long Bytes; public int Backups; public bool Foreign,LooksLikeStudio; public string Note; }
  public sealed class Conflict { public string ModA,ModB,Where,ValueA,ValueB; public bool Foreign; public string Kind="field"; }
}
