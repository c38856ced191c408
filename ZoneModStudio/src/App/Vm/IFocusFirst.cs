namespace ZoneModStudio.App.Vm;

/* The automation id of the element that should take keyboard focus
   first; null where there is none. */
public interface IFocusFirst
{
    /// <summary>
    /// Matched against automation ids of elements; null names no element.
    /// </summary>
    string? FocusId { get; }
}
