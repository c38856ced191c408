namespace ZoneModStudio.Core.Assets
{
    using Zen;

    /// <summary>Class ids of the script classes this code writes, taken from the
    /// script object hash of the class path.</summary>
    public static class ClassIds
    {
        /// <summary>TemplateIndex body only, for comparing against the stored form.</summary>
        public static ulong Id(string path)
        {
            // The top two bits are cleared, so ids that differ only in those bits compare equal.
            return ZenHash.ScriptObjectId(path) & 0x3FFFFFFFFFFFFFFFul;
        }

        /// <summary>Reverse lookup over the classes this code writes, for diagnostics
        /// and for naming an import in a log line. Null for anything else: an import
        /// can be any class, so an unknown id is not an error.</summary>
        public static string NameOf(ulong classId)
        {
            // Every path is hashed on each call. This list also holds BodySetup and NavCollision,
            // which have no field below.
            foreach (var p in new[] { "/Script/Engine.StaticMesh", "/Script/Engine.SkeletalMesh",
                "/Script/Engine.Texture2D", "/Script/Engine.MaterialInstanceConstant",
                "/Script/Engine.SkeletalMeshSocket", "/Script/Engine.StaticMeshSocket",
                "/Script/Engine.Skeleton", "/Script/Engine.BodySetup",
                "/Script/NavigationSystem.NavCollision" })
                if (Id(p) == classId) return p;
            return null;
        }

        /// <summary>
        /// Computed once when the class is first used.
        /// </summary>
        public static readonly ulong StaticMesh = Id("/Script/Engine.StaticMesh");
        public static readonly ulong SkeletalMesh = Id("/Script/Engine.SkeletalMesh");
        public static readonly ulong Texture2D = Id("/Script/Engine.Texture2D");
        public static readonly ulong Mic = Id("/Script/Engine.MaterialInstanceConstant");
        public static readonly ulong SkeletalMeshSocket = Id("/Script/Engine.SkeletalMeshSocket");
        public static readonly ulong StaticMeshSocket = Id("/Script/Engine.StaticMeshSocket");
        public static readonly ulong Skeleton = Id("/Script/Engine.Skeleton");
    }
}
