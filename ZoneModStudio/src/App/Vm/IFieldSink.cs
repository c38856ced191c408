namespace ZoneModStudio.App.Vm;

/* Receives the error or note text of a field operation. */
public interface IFieldSink
{
    /// <summary>
    /// Errors and notes come through separate calls so they can be shown differently.
    /// </summary>
    void FieldError(string text);
    void FieldNote(string text);
}
