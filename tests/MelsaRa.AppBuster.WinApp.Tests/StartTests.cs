/*
 * Parses command lines into StartParameters and checks which path AppStart.Choose picks from them:
 * a window, an unattended run, the elevated broker, setup cleanup or the invalid-argument exit.
 * The tests cover several parsing rules. Switches match in any case while values keep theirs, only
 * the first bad argument is recorded, some combinations are refused, and values come from the next
 * argument. Start requests exclude each other, with one forwarded, and a window start hands over
 * to a running window. FeatureHintTests then follows a feature hint from added through noticed to
 * used, and the rule that one hint shows at a time after the first scan.
 */
using System.Globalization;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Support;

namespace MelsaRa.AppBuster.WinApp.Tests;

public class StartTests
{
    /// <summary>
    /// Returns the parameters even when Parse fails, so tests can read InvalidArgument and any
    /// values set before or after the failure.
    /// </summary>
    private static (StartParameters Parameters, bool Parsed) Parse(params string[] args)
    {
        StartParameters parameters = new();
        return (parameters, parameters.Parse(args));
    }

    [Fact]
    public void UnattendedReportCommandLineIsParsedAndRunsWithoutWindow()
    {
        // The file name is a separate argument after /REPORT, while the day count sits after the
        // colon of /Days.
        var (p, parsed) = Parse("/REPORT", "Out.html", "/Days:90", "/quiet");

        Assert.True(parsed);
        Assert.Null(p.InvalidArgument);
        // The command is stored in lower case whatever case the switch had.
        Assert.Equal("report", p.Command);
        Assert.Equal("Out.html", p.CommandFile);
        Assert.Equal(90, p.ReportDays);
        Assert.True(p.Quiet);
        // A quiet report needs no window, so Choose returns the unattended path.
        Assert.Equal(StartPath.Unattended, AppStart.Choose(p, parsed));
    }

    [Fact]
    public void SearchKeepsItsCaseWhileTheSwitchMatchesInAnyCase()
    {
        var (p, parsed) = Parse("/SEARCH:Photo Viewer", "/SmartView:Desktop", "/LANG:DE");

        Assert.True(parsed);
        Assert.Equal("Photo Viewer", p.Search);
        Assert.Equal("Desktop", p.SmartView);
        // The language value is lowered, unlike the search and view values above.
        Assert.Equal("de", p.LangCode);
        // No command was given, so a window opens.
        Assert.Equal(StartPath.Window, AppStart.Choose(p, parsed));

        // A capital I still matches under a Turkish culture, whose lowercase of it is a dotless i.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try { Assert.Equal("Desktop", Parse("/SMARTVIEW:Desktop").Parameters.SmartView); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void OnlyTheFirstUnknownArgumentIsRecordedAndTheStartEndsWithItsExitPath()
    {
        // Both /bogus and "stray" are unknown, but only the first is kept, and Parse reports
        // failure.
        var (p, parsed) = Parse("/bogus", "/check", "stray");

        Assert.False(parsed);
        Assert.Equal("/bogus", p.InvalidArgument);
        Assert.Equal(StartPath.InvalidArguments, AppStart.Choose(p, parsed));
    }

    [Theory]
    [InlineData("/apply with /check", "/apply", "profile.xml", "/check")]
    [InlineData("/days without /report", "/days:7", "/inventory", "a.json")]
    [InlineData("/anonymize without /inventory", "/anonymize", "/report", "r.html")]
    [InlineData("/tray with /update", "/update", "/tray")]
    public void MisusedCombinationsAreRejected(string misuse, params string[] args)
    {
        var (p, parsed) = Parse(args);

        Assert.False(parsed);
        Assert.Equal(misuse, p.InvalidArgument);
    }

    [Fact]
    public void ValuesAreTakenFromTheFollowingArgumentAndBadOnesFail()
    {
        // /apply refuses a switch as its file, and that switch is then parsed on its own.
        var (apply, applyParsed) = Parse("/apply", "/check");
        Assert.False(applyParsed);
        Assert.Equal("/apply", apply.InvalidArgument);
        Assert.Equal("check", apply.Command);

        var (days, daysParsed) = Parse("/report", "r.csv", "/days:-5");
        // A negative day count fails parsing and leaves ReportDays at its default of 30.
        Assert.False(daysParsed);
        Assert.Equal(30, days.ReportDays);

        // The broker switches take their values from the following arguments. "/p" is taken as the
        // pipe name even though it starts with a slash, unlike the file after /apply.
        var (broker, brokerParsed) = Parse("--elevated-broker", "--pipe", "/p", "--parent-pid", "42", "--client-sid", "S-1-5-21", "--log");
        Assert.True(brokerParsed);
        Assert.Equal("/p", broker.BrokerPipeName);
        Assert.Equal(42, broker.BrokerParentPid);
        Assert.Equal("S-1-5-21", broker.BrokerClientSid);
        Assert.Equal(StartPath.ElevatedBroker, AppStart.Choose(broker, brokerParsed));
    }

    [Fact]
    public void StartRequestsAreExclusiveAndForwardedInOrderOfPrecedence()
    {
        // A second start request is refused, and it is the one recorded.
        var (twice, twiceParsed) = Parse("/about", "/identify");
        Assert.False(twiceParsed);
        Assert.Equal("/identify", twice.InvalidArgument);

        // These three switches parse together without error: InstallLogs becomes the request and
        // ShowSecurity the forwarded request.
        var (p, parsed) = Parse("/installlogs", "/reviewenforced", "/showsecurity");
        Assert.True(parsed);
        Assert.Equal(StartRequest.InstallLogs, p.Request);
        Assert.Equal(StartRequest.ShowSecurity, p.ForwardedRequest);

        var (cleanup, cleanupParsed) = Parse("/uninstallcleanup", "/upgradecleanup");
        // The SetupCleanup property stays false for this pair, yet Choose still returns the setup
        // cleanup path.
        Assert.False(cleanup.SetupCleanup);
        Assert.Equal(StartPath.SetupCleanup, AppStart.Choose(cleanup, cleanupParsed));
    }

    [Fact]
    public void AWindowStartHandsOverToTheRunningWindowUnlessForced()
    {
        List<StartRequest> handed = [];
        // Stands in for a running window: it records each request handed to it and reports that it
        // took the request.
        bool running(StartRequest request) { handed.Add(request); return true; }

        var (plain, _) = Parse();
        var (about, _) = Parse("/about");
        Assert.True(AppStart.HandsOver(plain, running));
        Assert.True(AppStart.HandsOver(about, running));
        // A plain start hands over StartRequest.None, and HandsOver returns whatever the callback
        // answers.
        Assert.Equal([StartRequest.None, StartRequest.About], handed);
        Assert.False(AppStart.HandsOver(plain, _ => false));

        // /force opens a window of its own and asks no running window.
        var (forced, forcedParsed) = Parse("/force", "/about");
        Assert.Equal(StartPath.Window, AppStart.Choose(forced, forcedParsed));
        Assert.False(AppStart.HandsOver(forced, running));
        // The count is still two, so the forced start never called the callback.
        Assert.Equal(2, handed.Count);
    }
}

public class FeatureHintTests
{
    [Fact]
    public void NewFeaturesStayNewUntilUsedAndOnlyOneHintShowsAfterTheFirstScan()
    {
        // The state was last seen at 3.0.0 and the tracker runs as 4.0.0, so a feature added in
        // 4.0 counts as new.
        FeatureHintState state = new() { LastSeenVersion = "3.0.0" };
        FeatureHintTracker hints = new(new Version(4, 0, 0), state);
        Assert.True(hints.Add(new FeatureHint("Actions.Identify", new Version(4, 0))));
        // Adding the same key twice returns false the second time.
        Assert.False(hints.Add(new FeatureHint("Actions.Identify", new Version(4, 0))));
        // An entry for a feature the tracker does not know about, which Start is expected to drop.
        state.Noticed.Add("Removed.Feature");

        // Start on a later run records the current version as last seen and prunes unknown noticed
        // entries.
        Assert.True(hints.Start(firstRun: false));
        Assert.Equal("4.0.0", state.LastSeenVersion);
        Assert.DoesNotContain("Removed.Feature", state.Noticed);

        // Noticing a menu entry keeps the feature new; using it ends that.
        Assert.True(hints.MarkNoticed(["Actions.Identify"]));
        Assert.True(hints.IsNew("Actions.Identify"));

        // No hint may begin while FirstScanRunning holds. Once it is cleared, one hint may begin,
        // a second is refused while it shows, and after EndHint the same hint cannot begin again.
        Assert.False(hints.TryBeginHint("Tip.Identify"));
        hints.FirstScanRunning = false;
        Assert.True(hints.TryBeginHint("Tip.Identify"));
        Assert.False(hints.TryBeginHint("WhatsNew.Bar"));
        Assert.True(hints.EndHint("Tip.Identify"));
        Assert.False(hints.TryBeginHint("Tip.Identify"));

        Assert.True(hints.MarkUsed("Actions.Identify"));
        Assert.False(hints.IsNew("Actions.Identify"));

        FeatureHintTracker firstRun = new(new Version(4, 0, 0), new FeatureHintState());
        firstRun.Add(new FeatureHint("Actions.Identify", new Version(4, 0)));
        firstRun.Start(firstRun: true);
        // On a first run nothing counts as new, even a feature added in the current version.
        Assert.False(firstRun.IsNew("Actions.Identify"));
    }
}
