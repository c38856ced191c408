namespace ZoneModStudio.App.Vm;

/* A component whose computed strings need redoing when the language
   changes. */
public interface IRelocalize
{
    /// <summary>
    /// Strings built before a language change stay stale until this runs.
    /// </summary>
    void Relocalize();
}
