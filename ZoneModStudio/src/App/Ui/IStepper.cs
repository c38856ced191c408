/*
 * Declares one Step method that takes an integer count of times.
 */
namespace ZoneModStudio.App.Ui;

public interface IStepper
{
    void Step(int times);
}
