/*
 * Turns the command line into flags, at most one start request, at most one command with its
 * output file, and the settings of an elevated broker process. Each argument is lowercased before
 * matching, so switches are case-insensitive. Arguments are read left to right, and some switches
 * take the next argument as their value. Parse keeps going after a bad or unknown argument,
 * records only the first offender in InvalidArgument, and after the loop rejects incompatible
 * combinations such as /apply together with a command.
 */
using System.Globalization;
using MelsaRa.AppBuster.WinApp.Configuration;

namespace MelsaRa.AppBuster.WinApp.Support;

/// <summary>
/// Command-line arguments handling.
/// </summary>
public class StartParameters
{
    #region Fields & Properties
    /// <summary>
    /// Public so that SearchArgument and SmartViewArgument can build arguments; the value follows
    /// the colon directly, with no space.
    /// </summary>
    public const string PARAMETER_SEARCH = "/search:";
    public const string PARAMETER_SMARTVIEW = "/smartview:";
    public const string PARAMETER_SHOWAPPS = "/showapps";
    private const string PARAMETER_FORCE = "/force";
    private const string PARAMETER_IGNOREOS = "/ignoreos";
    private const string PARAMETER_LANGUAGE = "/lang:";
    private const string PARAMETER_ADMIN = "/admin";
    private const string PARAMETER_QUIET = "/quiet";
    private const string PARAMETER_USER = "/asuser";
    private const string PARAMETER_NOSRP = "/nosrp";
    private const string PARAMETER_IDENTIFY = "/identify";
    private const string PARAMETER_INSTALLLOGS = "/installlogs";
    private const string PARAMETER_ABOUT = "/about";
    private const string PARAMETER_APPLY = "/apply";
    private const string PARAMETER_TRAY = "/tray";
    private const string PARAMETER_REVIEWENFORCED = "/reviewenforced";
    private const string PARAMETER_SHOWSECURITY = "/showsecurity";
    private const string PARAMETER_OFFERUPDATE = "/offerupdate";
    private const string PARAMETER_INVENTORY = "/inventory";
    private const string PARAMETER_REPORT = "/report";
    private const string PARAMETER_CHECK = "/check";
    private const string PARAMETER_UPDATE = "/update";
    private const string PARAMETER_DAYS = "/days:";
    private const string PARAMETER_ANONYMIZE = "/anonymize";
    private const string PARAMETER_UNINSTALLCLEANUP = "/uninstallcleanup";
    private const string PARAMETER_UPGRADECLEANUP = "/upgradecleanup";
    private const string PARAMETER_EXPORTLANGUAGEFILE = "/exportlng";
    private const string PARAMETER_IGNOREREADONLYCONFIGFILE = "/ignorereadonlycfg";
    // Elevated broker switches; --pipe, --parent-pid and --client-sid take their value
    // from the following argument.
    private const string PARAMETER_ELEVATED_BROKER = "--elevated-broker";
    private const string PARAMETER_PIPE = "--pipe";
    private const string PARAMETER_PARENT_PID = "--parent-pid";
    private const string PARAMETER_CLIENT_SID = "--client-sid";
    private const string PARAMETER_BROKER_LOG = "--log";

    /// <summary>
    /// The raw arguments given to the last Parse call.
    /// </summary>
    public string[] Args;

    public bool StartForced { get; set; }
    public bool IgnoreOS { get; set; }
    public bool Admin { get; set; }
    public bool AsUser { get; set; }
    public bool Quiet { get; set; }
    public bool NoSRP { get; set; }
    /// <summary>
    /// The file named after /apply, or null when the switch was absent.
    /// </summary>
    public string ApplyFile { get; set; }
    public bool Tray { get; set; }
    public bool ReviewEnforced { get; set; }
    public bool ShowSecurity { get; set; }
    /// <summary>"inventory", "report", "check" or "update"; inventory and report write to <see cref="CommandFile"/>.</summary>
    public string Command { get; set; }
    /// <summary>
    /// The output path taken from the argument that follows /inventory or /report.
    /// </summary>
    public string CommandFile { get; set; }
    public string LangCode { get; set; } = string.Empty;
    public bool Anonymize { get; set; }
    public int ReportDays { get; set; } = 30;
    public bool? SetupCleanup { get; set; } // null = none; true = uninstall; false = upgrade

    public StartRequest Request { get; set; }

    /// <summary>
    /// Which request this invocation is forwarded as to an already running instance.
    /// ShowSecurity takes precedence over ReviewEnforced, which takes precedence over <see cref="Request"/>.
    /// </summary>
    public StartRequest ForwardedRequest => ShowSecurity ? StartRequest.ShowSecurity : ReviewEnforced ? StartRequest.ReviewEnforced : Request;
    public bool ExportLanguage { get; set; }
    public bool IgnoreReadOnlyConfigFile { get; set; }
    public bool IsShiftKeyPressed { get; set; }
    /// <summary>
    /// Either the first argument that failed or a text naming a misused combination; null when
    /// everything parsed.
    /// </summary>
    public string InvalidArgument { get; private set; }
    /// <summary>Process is the elevated broker: see <see cref="BrokerPipeName"/>/<see cref="BrokerParentPid"/>.</summary>
    public bool IsElevatedBroker { get; set; }
    public string BrokerPipeName { get; set; } = string.Empty;
    public int BrokerParentPid { get; set; }
    public bool BrokerLog { get; set; }
    /// <summary>Security identifier of the broker's caller, as given by --client-sid.</summary>
    public string BrokerClientSid { get; set; } = string.Empty;
    public string Search { get; set; }
    public string SmartView { get; set; }
    public bool ShowApps { get; set; }
    /// <summary>
    /// Records whether /days: appeared, because ReportDays alone cannot tell an explicit 30 from
    /// the default.
    /// </summary>
    private bool _DaysGiven;
    #endregion Fields & Properties

    #region Methods
    /// <summary>
    /// Builds the search and smart view arguments.
    /// </summary>
    public static string SearchArgument(string text) => PARAMETER_SEARCH + text;
    public static string SmartViewArgument(string view) => PARAMETER_SMARTVIEW + view;

    // Order-independent
    public bool Parse(string[] args)
    {
        Args = args;
        // Once false, success never turns true again, and parsing still continues through the
        // remaining arguments.
        bool success = true;

        if (args.Length >= 1) // any params at all?
        {
            for (int idx = 0; idx < args.Length; idx++)
            {
                string arg = args[idx];
                // Matching uses lowerarg, but switches that carry a value after a colon, such as
                // /search:, take the value from arg so its case is kept.
                string lowerarg = arg.ToLowerInvariant();

                if (lowerarg == PARAMETER_ELEVATED_BROKER)
                {
                    IsElevatedBroker = true;
                }
                else if (lowerarg == PARAMETER_PIPE)
                {
                    // The next argument becomes the pipe name whatever it looks like. When no
                    // argument is left, the switch fails.
                    if (idx + 1 < args.Length) { BrokerPipeName = args[++idx]; }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_PARENT_PID)
                {
                    // The index moves forward even when the value is not a number, so a bad PID is
                    // skipped instead of being parsed as a switch.
                    if (idx + 1 < args.Length && int.TryParse(args[++idx], out int pid)) { BrokerParentPid = pid; }
                    else { success = false; }
                }
                else if (lowerarg.StartsWith(PARAMETER_SEARCH, StringComparison.Ordinal))
                {
                    // For example, /SEARCH:Photo Viewer passed as one argument gives Search "Photo
                    // Viewer", with its case kept.
                    Search = arg[PARAMETER_SEARCH.Length..];
                }
                else if (lowerarg.StartsWith(PARAMETER_SMARTVIEW, StringComparison.Ordinal))
                {
                    SmartView = arg[PARAMETER_SMARTVIEW.Length..];
                }
                else if (lowerarg == PARAMETER_SHOWAPPS)
                {
                    ShowApps = true;
                }
                else if (lowerarg == PARAMETER_BROKER_LOG)
                {
                    BrokerLog = true;
                }
                else if (lowerarg == PARAMETER_CLIENT_SID)
                {
                    if (idx + 1 < args.Length) { BrokerClientSid = args[++idx]; }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_FORCE)
                {
                    StartForced = true;
                }
                else if (lowerarg == PARAMETER_IGNOREOS)
                {
                    IgnoreOS = true;
                }
                else if (lowerarg == PARAMETER_ADMIN)
                {
                    Admin = true;
                }
                else if (lowerarg == PARAMETER_USER)
                {
                    AsUser = true;
                }
                else if (lowerarg == PARAMETER_QUIET)
                {
                    Quiet = true;
                }
                else if (lowerarg == PARAMETER_NOSRP)
                {
                    NoSRP = true;
                }
                else if (lowerarg == PARAMETER_IDENTIFY || lowerarg == PARAMETER_INSTALLLOGS || lowerarg == PARAMETER_ABOUT)
                {
                    // /identify, /installlogs, /about and /offerupdate all set Request. A second
                    // one of these, even a repeat of the same switch, fails.
                    if (Request == StartRequest.None)
                    {
                        Request = lowerarg == PARAMETER_IDENTIFY ? StartRequest.Identify : lowerarg == PARAMETER_INSTALLLOGS ? StartRequest.InstallLogs : StartRequest.About;
                    }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_UNINSTALLCLEANUP || lowerarg == PARAMETER_UPGRADECLEANUP)
                {
                    // The last cleanup switch wins: true for uninstall, false for upgrade.
                    SetupCleanup = lowerarg == PARAMETER_UNINSTALLCLEANUP;
                }
                else if (lowerarg == PARAMETER_TRAY)
                {
                    Tray = true;
                }
                else if (lowerarg == PARAMETER_REVIEWENFORCED)
                {
                    ReviewEnforced = true;
                }
                else if (lowerarg == PARAMETER_SHOWSECURITY)
                {
                    ShowSecurity = true;
                }
                else if (lowerarg == PARAMETER_OFFERUPDATE)
                {
                    if (Request == StartRequest.None)
                    {
                        Request = StartRequest.OfferUpdate;
                    }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_APPLY)
                {
                    // The file must be the next argument and must not start with a slash.
                    // Otherwise /apply fails and the next argument is parsed on its own.
                    if (idx + 1 < args.Length && !string.IsNullOrWhiteSpace(args[idx + 1]) && !args[idx + 1].StartsWith("/"))
                    {
                        ApplyFile = args[++idx];
                    }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_INVENTORY || lowerarg == PARAMETER_REPORT)
                {
                    // Only one command may be given. lowerarg[1..] drops the leading slash, so
                    // /REPORT out.xml gives Command "report" and CommandFile out.xml.
                    if (Command == null && idx + 1 < args.Length && !string.IsNullOrWhiteSpace(args[idx + 1]) && !args[idx + 1].StartsWith("/"))
                    {
                        Command = lowerarg[1..];
                        CommandFile = args[++idx];
                    }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_CHECK || lowerarg == PARAMETER_UPDATE)
                {
                    // /check and /update take no file but still count as the one allowed command.
                    if (Command == null) { Command = lowerarg[1..]; }
                    else { success = false; }
                }
                else if (lowerarg.StartsWith(PARAMETER_DAYS, StringComparison.Ordinal))
                {
                    // NumberStyles.None accepts only digits, so signs, spaces and decimal points
                    // fail. For example, /days:90 gives 90, while /days:-5 and /days:40000 fail; 0
                    // is accepted.
                    if (int.TryParse(lowerarg[PARAMETER_DAYS.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out int days) && days <= 36500)
                    {
                        ReportDays = days;
                        _DaysGiven = true;
                    }
                    else { success = false; }
                }
                else if (lowerarg == PARAMETER_ANONYMIZE)
                {
                    Anonymize = true;
                }
                else if (lowerarg == PARAMETER_EXPORTLANGUAGEFILE)
                {
                    ExportLanguage = true;
                }
                else if (lowerarg.IndexOf(PARAMETER_LANGUAGE) >= 0)
                {
                    // The part after the first colon becomes LangCode, already lowercased, so
                    // /lang:DE gives de.
                    string[] values = lowerarg.Split(':');
                    LangCode = values[1];

                    if (string.IsNullOrEmpty(LangCode)) { success = false; }
                }
                else if (lowerarg == PARAMETER_IGNOREREADONLYCONFIGFILE)
                {
                    IgnoreReadOnlyConfigFile = true;
                }
                else
                {
                    // Unknown switches fail, and so does any plain value that no earlier switch
                    // consumed.
                    success = false;
                }

                // Only the first failing argument is kept, so later errors do not overwrite it.
                if (!success && InvalidArgument == null)
                {
                    InvalidArgument = arg;
                }
            }
        }

        // The checks run in order and only the first misuse found is reported. For example,
        // /days:7 /inventory a.txt gives "/days without /report".
        string misuse = Command != null && ApplyFile != null ? "/apply with /" + Command
            : _DaysGiven && Command != "report" ? "/days without /report"
            : Anonymize && Command != "inventory" ? "/anonymize without /inventory"
            : Command != null && Tray ? "/tray with /" + Command
            : null;
        if (misuse != null)
        {
            success = false;
            // The misuse text is stored only when no argument failed earlier, but the result is
            // false in both cases.
            InvalidArgument ??= misuse;
        }

        // With no arguments, nothing is set and no misuse is possible, so the result is true.
        return success;
    }
    #endregion Methods
}
