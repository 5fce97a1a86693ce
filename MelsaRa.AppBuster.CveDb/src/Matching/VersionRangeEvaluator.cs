/*
 * Turns the version entries of one product in a CVE record into a verdict for an installed
 * version. Evaluate first rewrites free-text entries through Expand. It then reads a Bound from
 * each entry through BoundOf and ConstraintsOf, and keeps the most specific bound that contains
 * the installed version, whose status comes from StatusAt. When no bound contains it, the default
 * status and two flags gathered during the loop decide the verdict. EvaluateCpe handles a CPE
 * criteria on its own: a version inside the criteria string is compared directly, otherwise up to
 * four range fields are checked in turn.
 */
using System.Text.RegularExpressions;
using MelsaRa.AppBuster.CveDb.Import;

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// Evaluates whether the installed version of a component is affected, from the records of a CVE document.
/// The CVE JSON format describes a version attribute per product: each record has a status, a default status
/// applies to all versions the record does not list explicitly, and version ranges are given with explicit
/// interval boundaries or as comparison operators in the version string (CVE JSON 5.0 schema).
/// </summary>
public static class VersionRangeEvaluator
{
	/// <summary>Values of <c>version</c> that mean "all versions".</summary>
	private static readonly HashSet<string> AllVersions = new(StringComparer.OrdinalIgnoreCase)
	{
		"*", "all", "all versions", "n/a", "na", "unspecified", "unknown", "-", "any", "various", "see references",
	};

	/// <summary>An open upper bound written as text, "prior to Sep 11, 2024" or "Version 9.44 and prior".</summary>
	private static readonly Regex UpperBoundText = new(
		@"^\s*(?:(?:all\s+(?:\w+\s+)?versions?\s+)?(?<op><=|=<|≤|<|before|prior to|up to and including|up to|through|until)" +
		@"\s*(?:version\s+)?(?<v>\S.*?)|(?<v>\S.*?)\s+(?<op>and earlier|and prior|and below|and lower|or earlier|or below|or lower|and older))\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>A value written as "fixed in 8.0.15 (affected 8.0 through 8.3)".</summary>
	private static readonly Regex FixedInAffected = new(
		@"^\s*fixed in\b.*?(?<fixed>\d[\w.\-]*)\s*(?:\(\s*affected\s+(?<list>[^)]*)\))?\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>A range written as "1.0 through 9.2" or "5.4 - 5.7".</summary>
	private static readonly Regex Through = new(
		@"^\s*(?<a>\d\S*)\s+(?:through|to|-)\s+(?<b>\d\S*)\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>A range written as an entire branch: "all 7.4", "all 8.0".</summary>
	private static readonly Regex AllOfBranch = new(
		@"^\s*all\s+(?<v>\d[\w.]*)\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>"affects 13.3.10" as a whole value, with the product name possibly before the version.</summary>
	private static readonly Regex Affects = new(
		@"^\s*affects\s+(?:[a-z][\w\-]*\s+)?(?<v>\d\S*)\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Individual version numbers in a string with additional text: "all 6.4.x, 7.4.x, 8.0.x and 8.1.x".</summary>
	private static readonly Regex VersionNumbers = new(
		@"\d+(?:\.\d+)+[a-z]*",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>A comparison operator and its version: ">= 1.2", "<= 9.2.4.50".</summary>
	private static readonly Regex Constraint = new(
		@"^\s*(?<op>>=|<=|==|=|>|<)\s*(?<v>[^\s,]+)\s*$",
		RegexOptions.CultureInvariant);

	/// <param name="versionEntries">All version entries of one product.</param>
	/// <param name="defaultStatus">Status that applies when no entry matches.</param>
	/// <param name="installed">Installed version.</param>
	public static VersionVerdict Evaluate(IReadOnlyList<AffectedVersion> versionEntries, string? defaultStatus, string installed)
	{
		// Expansion comes first so the loop and the default-status fallback both scan the
		// rewritten entries; "5.4 - 5.7" becomes Version 5.4 with LessThanOrEqual 5.7.
		var entries = versionEntries.SelectMany(Expand).ToList();
		var parsed = VersionComparer.Parse(installed);
		if (parsed is null)
			return new VersionVerdict(VersionStatus.Unknown, $"installed version '{installed}' cannot be compared");

		// Set by entries of an incomparable version type, by entries with no readable bound that
		// name a number not below the installed version, and by year bounds against non-year
		// versions; it only affects the result when no bound matches.
		bool uncomparable = false;
		// An affected "all versions" entry is never used as a match; it only changes the fallback
		// verdict from not affected to unknown.
		bool allAffected = false;
		(AffectedVersion Entry, Bound Bound, string Status)? match = null;

		foreach (var entry in entries)
		{
			if (!VersionComparer.IsComparableType(entry.VersionType))
			{
				uncomparable = true;
				continue;
			}

			// "all versions" that are affected can only be honored when there is no other constraint.
			if (IsAllVersions(entry))
			{
				// Status is compared case-sensitively, so only the exact lowercase "affected" sets
				// the flag.
				if (entry.Status == "affected") allAffected = true;
				continue;
			}
			var bound = BoundOf(entry);
			// An entry without a readable bound is ignored when every dotted number in it lies
			// below the installed version; naming 6.4 and 7.0 against installed 8.1 is harmless,
			// but against 6.5 it marks the data incomparable.
			if (bound is null) { if (!AllNumbersBelow(entry, parsed)) uncomparable = true; continue; }
			// An upper bound of 2021 against installed 11 would otherwise count 11 as below 2021
			// and therefore affected.
			if (YearBoundAgainstVersion(bound, parsed)) { uncomparable = true; continue; }

			// Only a definite true counts; false and null both skip the entry.
			if (Contains(bound, parsed) != true)
				continue;

			// A changes list can give this particular version a status other than the entry's own.
			string status = StatusAt(entry, parsed);
			// The most specific bound wins: its status is the one the record intends for that range.
			if (match is null || MoreSpecific(bound, status, match.Value.Bound, match.Value.Status))
				match = (entry, bound, status);
		}

		if (match is not null)
		{
			// Any status other than exact "affected" or "unaffected" gives Unknown. An affected
			// bound with an unreadable top such as "9.6.x" contained the version only because its
			// top was treated as open, so it is not reported as affected.
			var (_, bound, status) = match.Value;
			return status switch
			{
				"affected" when bound.UpperUnknown => new VersionVerdict(
					VersionStatus.Unknown, "version in affected range without a usable upper bound", bound.Text),
				"affected" => new VersionVerdict(VersionStatus.Affected, "version in affected range", bound.Text),
				"unaffected" => new VersionVerdict(VersionStatus.NotAffected, "version in unaffected range", bound.Text),
				_ => new VersionVerdict(VersionStatus.Unknown, "version in range with status unknown", bound.Text),
			};
		}

		// A missing default is treated as "unknown", and lowercasing lets "Affected" count as
		// affected.
		string def = (defaultStatus ?? "unknown").ToLowerInvariant();
		if (def == "affected")
		{
			// With an affected default, an entry that could not be compared is not overridden by
			// the default.
			if (uncomparable)
				return new VersionVerdict(VersionStatus.Unknown, "default status affected, some ranges not comparable");
			// Vendors that fix a problem only ship the fix for the installed release line. A version in the branch
			// of a listed fix, at or above that fix, is therefore not affected.
			var fixedBranches = entries
				.Where(e => e.Status == "affected" && (e.LessThan is not null || e.LessThanOrEqual is not null))
				.Select(BoundOf).Where(b => b?.Upper is not null).Select(b => b!);
			// Entry 9.1 with LessThan 9.1.5 and installed 9.1.7: 9.1.7 begins with 9.1 and is at
			// or above 9.1.5, so it is not affected. An entry without a lower bound never
			// qualifies.
			foreach (var branch in fixedBranches)
				if (branch.Lower is not null && StartsWith(parsed, branch.Lower) && VersionComparer.Compare(parsed, branch.Upper!) >= 0)
					return new VersionVerdict(VersionStatus.NotAffected, "fixed in its branch", branch.Text);
			// The count check is needed because All is true on an empty sequence. With fixes 9.1.5
			// and 8.0.3 and installed 10.0, the version lies above every fix but in no listed
			// branch, so it is unknown.
			if (fixedBranches.Count() > 0 && fixedBranches.All(b => VersionComparer.Compare(parsed, b.Upper!) >= 0))
				return new VersionVerdict(VersionStatus.Unknown, "default status affected, but newer than every listed fix");
			return new VersionVerdict(VersionStatus.Affected, "default status affected", "all other versions");
		}

		// Without an affected default, incomparable entries take precedence over the all-versions
		// flag and over an unaffected default.
		if (uncomparable)
			return new VersionVerdict(VersionStatus.Unknown, "version information not comparable");
		if (allAffected)
			return new VersionVerdict(VersionStatus.Unknown, "all versions marked affected, no range given");
		if (def == "unaffected")
			return new VersionVerdict(VersionStatus.NotAffected, "version not in any affected range");

		// No default status. If there is exactly one affected entry and it has no upper bound, versions below
		// it cannot be concluded to be unaffected.
		var affectedOnly = entries.Where(e => e.Status == "affected").ToList();
		// The descending ordering of a single entry leaves that entry's parsed version. A single
		// affected "2.3" against installed 2.1 gives Unknown, while 2.5 falls through to not
		// affected.
		if (affectedOnly.Count == 1 && affectedOnly.All(e => e.LessThan is null && e.LessThanOrEqual is null))
		{
			var lowest = affectedOnly
				.Select(e => VersionComparer.Parse(e.Version)).Where(p => p is not null).Cast<VersionComparer.Parsed>()
				.OrderByDescending(p => p, Comparer<VersionComparer.Parsed>.Create(VersionComparer.Compare)).FirstOrDefault();
			if (lowest is not null && VersionComparer.Compare(parsed, lowest) < 0)
				return new VersionVerdict(VersionStatus.Unknown, $"older than listed affected version {lowest.Text}, default status unknown");
		}
		return new VersionVerdict(VersionStatus.NotAffected, "version not in any affected range");
	}

	/// <summary>True when every number in an entry lies below the installed version.</summary>
	private static bool AllNumbersBelow(AffectedVersion e, VersionComparer.Parsed v)
	{
		// Only dotted numbers are picked up, because VersionNumbers needs at least one dot; "11"
		// alone yields nothing.
		var numbers = new[] { e.Version, e.LessThan, e.LessThanOrEqual }
			.Where(s => s is not null).SelectMany(s => VersionNumbers.Matches(s!)).Select(m => VersionComparer.Parse(m.Value))
			.Where(p => p is not null).Cast<VersionComparer.Parsed>().ToList();
		// An entry with no parsable numbers returns false, so the caller marks it incomparable.
		return numbers.Count > 0 && numbers.All(n => VersionComparer.Compare(n, v) < 0);
	}

	/// <summary>True for "affects 2021" against the version "11": a bare year cannot bound a version.</summary>
	private static bool YearBoundAgainstVersion(Bound b, VersionComparer.Parsed v) =>
		!b.Exact && b.Upper is not null && IsYear(b.Upper) && !StartsWithYear(v);

	/// <summary>
	/// 2021 and 2021.0.0 count as years, but 2021.1 does not.
	/// </summary>
	private static bool IsYear(VersionComparer.Parsed p) =>
		StartsWithYear(p) && p.Parts.Skip(1).All(x => x is long l && l == 0);

	/// <summary>
	/// Only a numeric first part from 1990 to 2099 counts; non-numeric parts fail the long pattern.
	/// </summary>
	private static bool StartsWithYear(VersionComparer.Parsed p) =>
		p.Parts.Count > 0 && p.Parts[0] is long l && l is >= 1990 and <= 2099;

	/// <summary>True for versions that mean "all versions" with no range at all.</summary>
	private static bool IsAllVersions(AffectedVersion e) =>
		e.LessThan is null && e.LessThanOrEqual is null && (e.Version is null || AllVersions.Contains(e.Version.Trim()));

	/// <summary>The range a version entry describes, or null when no bound can be read from it.</summary>
	private static Bound? BoundOf(AffectedVersion e)
	{
		string? version = e.Version?.Trim();
		// Comparison operators in the version string: ">= 1.0, < 1.7.2", "== 9.2.4.37retlw", "=6.5.0,<=6.5.5".
		if (version is not null && e.LessThan is null && e.LessThanOrEqual is null && ConstraintsOf(version) is { } constrained)
			return constrained;
		// Written as text, "prior to Sep 11, 2024" or "Version 9.44 and prior".
		if (version is not null && e.LessThan is null && e.LessThanOrEqual is null
			&& UpperBoundText.Match(version) is { Success: true } written)
		{
			// The regex ignores case, so the operator is lowercased before the inclusive test
			// compares it.
			string op = written.Groups["op"].Value.ToLowerInvariant();
			var boundVersion = VersionComparer.Parse(written.Groups["v"].Value);
			if (boundVersion is null)
				return null;
			// "before", "prior to", "up to", "until" and "<" are exclusive; "up to" counts as
			// inclusive only when followed by "and including".
			bool inclusive = op is "<=" or "=<" or "≤" or "up to and including" or "through" or "and earlier"
				or "and prior" or "and below" or "and lower" or "or earlier" or "or below" or "or lower" or "and older";
			// "Version 9.44 and prior" gives an open lower end and an inclusive top of 9.44, with
			// text "<= 9.44".
			return new Bound(null, boundVersion, inclusive, $"{(inclusive ? "<= " : "< ")}{written.Groups["v"].Value.Trim()}");
		}

		string? less = e.LessThan?.Trim();
		string? lessEquals = e.LessThanOrEqual?.Trim();

		// No interval at all: the entry names a single version.
		if (less is null && lessEquals is null)
		{
			// A trailing "*" makes the exact version a prefix.
			var exact = VersionComparer.Parse(version);
			// Lower and Upper are both the named version; a trailing "*" such as "7.4.*" from
			// Expand turns on prefix matching in Contains.
			return exact is null ? null : new Bound(exact, exact, true, $"= {version}") { Exact = true, Prefix = version!.TrimEnd().EndsWith('*') };
		}

		// When both fields are set, LessThan wins and the top becomes exclusive.
		string upperText = less ?? lessEquals!;
		bool upperInclusive = less is null;
		// A version equal to the upper text also leaves no lower end, so Version 2.5 with LessThan
		// 2.5 bounds only from above.
		bool noLower = version is null || version == "0" || version.Length == 0 || AllVersions.Contains(version)
			|| string.Equals(version, upperText, StringComparison.OrdinalIgnoreCase);
		var lower = noLower ? null : VersionComparer.Parse(version);
		// A lower text that does not parse drops the whole entry, which Evaluate then judges
		// through AllNumbersBelow.
		if (!noLower && lower is null)
			return null;
		// A literal "*" top is a plain open end and is never marked UpperUnknown.
		var upper = upperText == "*" ? null : VersionComparer.Parse(upperText);
		// An upper bound such as "9.6.x" that cannot be parsed leaves the range open at the top.
		bool upperWildcard = upper is null && upperText != "*" && e.Changes.Count == 0;

		string text = (lower is null ? string.Empty : $">= {version}, ")
			+ (upper is null ? (upperWildcard ? $"upper bound {upperText}" : "no upper bound") : $"{(upperInclusive ? "<= " : "< ")}{upperText}");
		// UpperUnknown is set only for an unparsable top on an entry with no changes list.
		return new Bound(lower, upper, upperInclusive, text) { UpperUnknown = upperWildcard };
	}

	/// <summary>Version comparisons separated by commas: "&gt;= 1.0, &lt; 1.7.2".</summary>
	private static Bound? ConstraintsOf(string text)
	{
		// Without "<", ">" or a leading "=", null lets BoundOf try the written forms.
		if (!text.Contains('<') && !text.Contains('>') && !text.TrimStart().StartsWith('='))
			return null;
		VersionComparer.Parsed? lower = null, upper = null;
		bool lowerInclusive = true, upperInclusive = false, exact = false;
		// Every comma-separated piece must be a whole constraint or the entire string yields null.
		// A later piece replaces an earlier one on the same side, so ">= 1.0, < 1.7.2" gives an
		// inclusive 1.0 and an exclusive 1.7.2.
		foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			var m = Constraint.Match(part);
			var version = m.Success ? VersionComparer.Parse(m.Groups["v"].Value) : null;
			if (version is null)
				return null;
			switch (m.Groups["op"].Value)
			{
				case ">=": lower = version; lowerInclusive = true; break;
				case ">": lower = version; lowerInclusive = false; break;
				case "<=": upper = version; upperInclusive = true; exact = false; break;
				case "<": upper = version; upperInclusive = false; exact = false; break;
				// "=" and "==" set both ends to the version and mark the bound exact.
				default: lower = upper = version; exact = upperInclusive = lowerInclusive = true; break;
			}
		}
		return new Bound(lower, upper, upperInclusive, text.Trim()) { LowerInclusive = lowerInclusive, Exact = exact };
	}

	/// <summary>Is the version inside the bound? Unknown when the bound cannot be compared.</summary>
	private static bool? Contains(Bound b, VersionComparer.Parsed v)
	{
		// Both builders set Lower on exact bounds, so Lower can be dereferenced here.
		if (b.Exact)
			return b.Prefix ? StartsWith(v, b.Lower!) : VersionComparer.Compare(v, b.Lower!) == 0;
		if (b.Lower is not null)
		{
			int c = VersionComparer.Compare(v, b.Lower);
			// For "> 1.2" with installed 1.2, c is 0 and the lower end is exclusive, so the
			// version is outside.
			if (c < 0 || (c == 0 && !b.LowerInclusive)) return false;
		}
		if (b.Upper is not null)
		{
			int c = VersionComparer.Compare(v, b.Upper);
			if (c > 0 || (c == 0 && !b.UpperInclusive)) return false;
		}
		// A missing end is open, so a bound with neither end contains every version.
		return true;
	}

	/// <summary>True when the version begins with the prefix version: 9.1.3 matches a fix of 9.1.</summary>
	private static bool StartsWith(VersionComparer.Parsed v, VersionComparer.Parsed prefix)
	{
		for (int i = 0; i < prefix.Parts.Count; i++)
		{
			// Parts are compared with Equals, not numeric order: 9.1.3 starts with 9.1, but 9.1
			// does not start with 9.1.3.
			if (i >= v.Parts.Count || !Equals(v.Parts[i], prefix.Parts[i]))
				return false;
		}
		return true;
	}

	/// <summary>Status the record gives to a specific version, applying a "changes" list when one is present.</summary>
	private static string StatusAt(AffectedVersion e, VersionComparer.Parsed v)
	{
		string status = e.Status;
		// A change record says when the product status changed: "changes": [{at, status}]. The latest change
		// at or below the installed version gives the status.
		var changes = e.Changes
			.Select(c => (Change: c, Parsed: VersionComparer.Parse(c.At)))
			.Where(c => c.Parsed is not null)
			.OrderBy(c => c.Parsed, Comparer<VersionComparer.Parsed>.Create(VersionComparer.Compare))
			.Select(c => c.Change);
		// Changes are applied in ascending order so the last one at or below the version wins;
		// affected with a change to unaffected at 2.0.5 gives unaffected for 2.0.7 and affected
		// for 2.0.1.
		foreach (var change in changes)
			if (VersionComparer.Compare(v, VersionComparer.Parse(change.At)!) >= 0)
				status = change.Status;
		return status;
	}

	/// <summary>A bound with a greater lower end is more specific; on the same lower end, an unaffected status wins.</summary>
	private static bool MoreSpecific(Bound candidate, string candidateStatus, Bound current, string currentStatus)
	{
		// A missing lower end counts as the lowest, so any bound with a lower end beats one
		// without.
		int lower = (candidate.Lower, current.Lower) switch
		{
			(null, null) => 0,
			(null, _) => -1,
			(_, null) => 1,
			(var a, var b) => VersionComparer.Compare(a!, b!),
		};
		// Affected ">= 2.0, < 3.0" against unaffected ">= 2.5, < 2.6" at 2.5.1: the second wins on
		// its lower end. On equal lower ends an unaffected status replaces an affected one;
		// otherwise the earlier match stays.
		return lower != 0
			? lower > 0
			: candidateStatus == "unaffected" && currentStatus != "unaffected";
	}

	/// <summary>Evaluates a NIST NVD CPE configuration (version range of a criteria) against an installed version.</summary>
	public static VersionVerdict EvaluateCpe(string criteria, string? startIncluding, string? startExcluding, string? endIncluding, string? endExcluding, string installed)
	{
		var parsed = VersionComparer.Parse(installed);
		if (parsed is null)
			return new VersionVerdict(VersionStatus.Unknown, $"installed version '{installed}' cannot be compared");

		var cpe = NameKey.SplitCpe(criteria);
		// Index 5 is read as the version; shorter criteria count as "*".
		string criteriaVersion = cpe.Count > 5 ? NameKey.Unescape(cpe[5]) : "*";
		// "*", "-" and an empty value leave the decision to the range fields; any other version is
		// compared directly and the range fields are ignored.
		if (criteriaVersion is not ("*" or "-" or ""))
		{
			// The string overload returns null when the two versions cannot be compared.
			return VersionComparer.Compare(installed, criteriaVersion) switch
			{
				0 => new VersionVerdict(VersionStatus.Affected, "version equals CPE version", $"= {criteriaVersion}"),
				{ } => new VersionVerdict(VersionStatus.NotAffected, "CPE names another version", $"= {criteriaVersion}"),
				null => new VersionVerdict(VersionStatus.Unknown, "CPE version not comparable", $"= {criteriaVersion}"),
			};
		}

		// A criteria with neither a version nor a range is not taken as proof of being affected.
		if (startIncluding is null && startExcluding is null && endIncluding is null && endExcluding is null)
			return new VersionVerdict(VersionStatus.Unknown, "CPE without version range", "all versions");

		// Each verdict carries the text of the bounds checked so far, ending with the one that
		// decided it.
		var parts = new List<string>();
		// Bounds are checked start first and the first failure decides. With startIncluding 1.0,
		// endExcluding 2.0 and installed 2.0, the end check fails and the text is ">= 1.0, < 2.0".
		foreach (var (bound, comparison, text) in new[]
		{
				 (startIncluding, new Func<int, bool>(c => c >= 0), ">="),
				 (startExcluding, c => c > 0, ">"),
				 (endIncluding, c => c <= 0, "<="),
				 (endExcluding, c => c < 0, "<"),
			 })
		{
			if (bound is null)
				continue;
			parts.Add($"{text} {bound}");
			if (VersionComparer.Compare(installed, bound) is not { } c)
				return new VersionVerdict(VersionStatus.Unknown, "CPE range not comparable", string.Join(", ", parts));
			if (!comparison(c))
				return new VersionVerdict(VersionStatus.NotAffected, "version outside CPE range", string.Join(", ", parts));
		}
		return new VersionVerdict(VersionStatus.Affected, "version in CPE range", string.Join(", ", parts));
	}

	/// <summary>A version range read from one version entry.</summary>
	private sealed record Bound(VersionComparer.Parsed? Lower, VersionComparer.Parsed? Upper, bool UpperInclusive, string Text)
	{
		/// <summary>
		/// The true default matches the inclusive lower ends BoundOf builds; only "&gt;" in
		/// ConstraintsOf sets false.
		/// </summary>
		public bool LowerInclusive { get; init; } = true;

		/// <summary>True when the bound names a single exact version.</summary>
		public bool Exact { get; init; }

		/// <summary>True for an exact version that counts as a prefix too: "1.0.2" includes "1.0.2a".</summary>
		public bool Prefix { get; init; }

		/// <summary>True for a wildcard upper bound that cannot be compared to a specific version: "9.6.x".</summary>
		public bool UpperUnknown { get; init; }
	}

	/// <summary>Expands a version entry written as a range in the version string into one entry per range.</summary>
	internal static IEnumerable<AffectedVersion> Expand(AffectedVersion e)
	{
		// "fixed in X (affected ...)" lists the affected versions; without that list, everything before the fix
		// is affected.
		if (e.LessThan is null && e.LessThanOrEqual is null && e.Version is not null
			&& FixedInAffected.Match(e.Version) is { Success: true } fixedIn)
		{
			// Each comma-separated list item becomes its own entry; "5.1-5.3" becomes a range to
			// 5.3 inclusive, while "1.2.3-rc1" stays one version because the text after the dash
			// has no dot.
			if (fixedIn.Groups["list"].Success)
				foreach (string item in fixedIn.Groups["list"].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
				{
					int dash = item.IndexOf('-');
					if (dash > 0 && VersionComparer.Parse(item[..dash]) is not null && item[(dash + 1)..].Contains('.') && VersionComparer.Parse(item[(dash + 1)..]) is not null)
						yield return e with { Version = item[..dash], LessThanOrEqual = item[(dash + 1)..] };
					else
						yield return e with { Version = item };
				}
			else
				yield return e with { Version = "0", LessThan = fixedIn.Groups["fixed"].Value };
			yield break;
		}
		// Only entries without explicit interval fields are rewritten, and only the first form
		// that matches is used.
		if (e.LessThan is null && e.LessThanOrEqual is null && e.Version is not null)
		{
			if (Through.Match(e.Version) is { Success: true } through)
			{
				// "1.0 through 9.2" becomes Version 1.0 with LessThanOrEqual 9.2.
				yield return e with { Version = through.Groups["a"].Value, LessThanOrEqual = through.Groups["b"].Value };
				yield break;
			}
			if (AllOfBranch.Match(e.Version) is { Success: true } branch)
			{
				// "all 7.4" becomes "7.4.*", which BoundOf turns into an exact prefix bound.
				yield return e with { Version = $"{branch.Groups["v"].Value}.*" };
				yield break;
			}
			if (Affects.Match(e.Version) is { Success: true } direct)
			{
				// The optional product word is dropped, so "affects app 13.3.10" becomes
				// "13.3.10".
				yield return e with { Version = direct.Groups["v"].Value };
				yield break;
			}
		}
		// Entries that match no written form pass through unchanged.
		yield return e;
	}
}
