using System.Text.RegularExpressions;

namespace MelsaRa.AppBuster.LibEngine.Uninstall;

///<summary>An uninstall string from the registry, split into the program to start and its arguments.</summary>
public sealed record UninstallCommand(string FileName, string Arguments)
{
    private static readonly Regex _ProductCode = new(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");

    ///<summary>The product code of an MsiExec command, else null.</summary>
    public string? ProductCode => IsMsiExec ? _ProductCode.Match(Arguments) is { Success: true } m ? m.Value : null : null;

    public bool IsMsiExec => Path.GetFileNameWithoutExtension(FileName.Replace('\\', '/').Split('/')[^1])
        .Equals("msiexec", StringComparison.OrdinalIgnoreCase);

    ///<summary>
    /// Splits an uninstall string: a quoted program ends at its closing quote; an unquoted one, or
    /// one whose quote is never closed, ends after ".exe" (paths with spaces are often written
    /// unquoted), else at the first space.
    /// An MsiExec /I{code} becomes /X{code}, since /I would repair instead of remove. Null for an
    /// empty string.
    ///</summary>
    public static UninstallCommand? Parse(string? uninstallString)
    {
        string text = uninstallString?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return null;

        string file, args;
        int close = text[0] == '"' ? text.IndexOf('"', 1) : -1;
        if (close > 0)
        {
            file = text[1..close];
            args = text[(close + 1)..];
        }
        else
        {
            text = text.TrimStart('"');
            int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            int end = exe >= 0 && (exe + 4 == text.Length || text[exe + 4] == ' ') ? exe + 4 : text.IndexOf(' ');
            file = end < 0 ? text : text[..end];
            args = end < 0 ? string.Empty : text[end..];
        }

        var command = new UninstallCommand(file.Trim(), args.Trim());
        if (command.ProductCode is string code)
            return command with { Arguments = "/X" + code };
        return command;
    }

    ///<summary>
    /// The unattended form: the entry's own QuietUninstallString when it has one, for MsiExec the
    /// /X{code} with /qn /norestart, otherwise null (the uninstaller's silent switch is unknown).
    ///</summary>
    public static UninstallCommand? Quiet(string? uninstallString, string? quietUninstallString)
    {
        if (Parse(quietUninstallString) is UninstallCommand quiet)
            return quiet;
        if (Parse(uninstallString) is { ProductCode: string code } msi)
            return msi with { Arguments = "/X" + code + " /qn /norestart" };
        return null;
    }

    ///<summary>MsiExec's and most installers' codes for "done, restart needed".</summary>
    public static bool IsRestartRequired(int exitCode) => exitCode is 3010 or 1641;

    ///<summary>0 is success; the restart codes are success too.</summary>
    public static bool IsSuccess(int exitCode) => exitCode == 0 || IsRestartRequired(exitCode);

    public override string ToString() => (FileName.Contains(' ') ? "\"" + FileName + "\"" : FileName) + (Arguments.Length > 0 ? " " + Arguments : "");
}
