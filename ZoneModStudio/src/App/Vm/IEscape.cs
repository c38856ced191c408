/*
 * Declares one parameterless Escape method that implementing types must provide.
 */
namespace ZoneModStudio.App.Vm;

public interface IEscape
{
    void Escape();
}
