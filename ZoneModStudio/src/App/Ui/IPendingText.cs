/*
 * Declares one read-only boolean Dirty property for implementers to expose.
 */
namespace ZoneModStudio.App.Ui;

public interface IPendingText
{
    bool Dirty { get; }
}
