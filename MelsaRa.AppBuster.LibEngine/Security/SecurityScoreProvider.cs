namespace MelsaRa.AppBuster.LibEngine.Security;

///<summary>The machine's security score; the program keeps one instance and reads no member of it yet.</summary>
public interface ISecurityScoreProvider
{
}

public sealed class BasicSecurityScoreProvider : ISecurityScoreProvider
{
}
