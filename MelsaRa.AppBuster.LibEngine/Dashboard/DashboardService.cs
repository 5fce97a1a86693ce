namespace MelsaRa.AppBuster.LibEngine.Dashboard;

///<summary>The overview's figures; the program keeps one instance and reads no member of it yet.</summary>
public interface IDashboardService
{
}

public sealed class DashboardService : IDashboardService
{
}
