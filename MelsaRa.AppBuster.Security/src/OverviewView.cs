namespace MelsaRa.AppBuster.Security;

/// <summary>Which panel of the security overview shows.</summary>
public enum OverviewView
{
    Waiting,
    NoDatabase,
    Failed,
    Report,
}
