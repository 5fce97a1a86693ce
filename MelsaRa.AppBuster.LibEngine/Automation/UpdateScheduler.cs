namespace MelsaRa.AppBuster.LibEngine.Automation;

///<summary>Schedules the program's update check; the program keeps one instance and calls no member of it yet.</summary>
public interface IUpdateScheduler
{
}

///<summary>Used while no executable path is known.</summary>
public sealed class NullUpdateScheduler : IUpdateScheduler
{
}

///<summary>Schedules through the Windows Task Scheduler for the program at AppPath.</summary>
public sealed class TaskSchedulerUpdateScheduler(string appPath) : IUpdateScheduler
{
    public string AppPath { get; } = appPath;
}
