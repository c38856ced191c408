using System.Collections.Generic;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Patch;

namespace ZoneModStudio.Core.Build {
/// <summary>Outcome of one build: the package, its manifest, the patch plan and the file checks.</summary>
public sealed class BuildResult {
    public string PakPath;
    public string ManifestPath;
    public JObject Manifest;
    public PatchPlan Plan;
    public List<FileCheck> Checks;
    /// <summary>
    /// Hex digest and byte length of the built package.
    /// </summary>
    public string PakSha256;
    public long PakBytes;
    public readonly List<string> Warnings = new List<string>();
    /// <summary>The model container beside the pak, when the build has models.</summary>
    public Import3d.ModelBuildSet Models;
    public string UtocPath, UcasPath;
    /// <summary>How many planned records the build moved out of 'planned'.</summary>
    public int Froze;
}

}
