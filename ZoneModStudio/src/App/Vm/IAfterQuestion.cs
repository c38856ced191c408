/*
 * Declares one parameterless AfterQuestion callback for implementers to provide.
 */
namespace ZoneModStudio.App.Vm;

public interface IAfterQuestion
{
    void AfterQuestion();
}
