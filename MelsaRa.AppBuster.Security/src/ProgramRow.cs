/*
 * Turns the host's assessment of one program into a list row. The row carries its worst level, its
 * KEV flag and its count and text of certain CVEs, plus an update cell whose wording and kind come
 * from SecurityOverviewModel.UpdateText. UpdateForeground, CanUpdate and UpdateRank are all read
 * off UpdateKind alone, so setting the kind fixes the cell's colour, whether an update is offered
 * and where the row sorts.
 */
using System.Text;
using System.Windows.Media;

using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Security;

/// <summary>A program on the host with CVEs against it, as the list reads it.</summary>
public sealed record ProgramRow : SecurityRow
{
    /// <summary>The update cell's text, already worded.</summary>
    public string UpdateText { get; init; } = string.Empty;

    /// <summary>The update cell's kind.</summary>
    public UpdateKind UpdateKind { get; init; }

    /// <summary>The update cell's text colour - <see cref="SeverityPalette.Good"/> for <see cref="UpdateKind.FixesAll"/>, <see cref="SeverityPalette.Partial"/> for <see cref="UpdateKind.FixesSome"/>, muted otherwise.</summary>
    public Brush UpdateForeground => UpdateKind switch
    {
        UpdateKind.FixesAll => SeverityPalette.Good,
        UpdateKind.FixesSome => SeverityPalette.Partial,
        _ => SeverityPalette.Muted,
    };

    /// <summary>Whether the update cell offers an update - true for <see cref="UpdateKind.FixesAll"/> and <see cref="UpdateKind.FixesSome"/>.</summary>
    public bool CanUpdate => UpdateKind is UpdateKind.FixesAll or UpdateKind.FixesSome;

    /// <summary>A rank for ordering the list by update - what fixes everything first, then what fixes some, then other notes, then the rest.</summary>
    public int UpdateRank => UpdateKind switch
    {
        UpdateKind.FixesAll => 0,
        UpdateKind.FixesSome => 1,
        UpdateKind.Other => 2,
        _ => 3,
    };

    /// <summary>
    /// Builds one from the host's assessment of a program; the update cell's wording is
    /// <see cref="SecurityOverviewModel.UpdateText"/>'s own, and its <see langword="App"/> is whichever
    /// <see cref="AppPackage"/> owns the program, or <see langword="null"/> for the rest.
    /// </summary>
    public static ProgramRow From(ProgramAssessment p, bool wingetUsable)
    {
        // The winget flag is only passed through; both the wording and the kind come back together
        // from the overview model, so the row never words the cell itself.
        var (updateText, updateKind) = SecurityOverviewModel.UpdateText(p, wingetUsable);
        // The key is cast with as, so a key that is not an AppPackage gives a null App; RiskRank
        // is not set and stays 0. Only certain CVEs are counted, so with Certain 5 and Kev 2 the
        // cell uses the KEV format with 5 and 2, and with Kev 0 it reads just "5".
        return new ProgramRow
        {
            App = p.Key as AppPackage,
            Name = p.Program.Name,
            Version = p.Program.Version ?? string.Empty,
            Level = p.Summary.Highest,
            Kev = p.Summary.Kev > 0,
            Count = p.Summary.Certain,
            CvesText = Cves(p.Summary.Certain, p.Summary.Kev),
            UpdateText = updateText,
            UpdateKind = updateKind,
        };
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base printer returns true only when it wrote something, so the separating comma
        // appears only then and the text never starts with a stray ", ".
        if (base.PrintMembers(builder)) builder.Append(", ");
        builder.Append("UpdateText = ");
        builder.Append(UpdateText);
        builder.Append(", UpdateKind = ");
        builder.Append(UpdateKind.ToString());
        // The brush goes through the object overload of Append, so it prints as whatever the
        // brush's own ToString gives.
        builder.Append(", UpdateForeground = ");
        builder.Append(UpdateForeground);
        builder.Append(", CanUpdate = ");
        builder.Append(CanUpdate.ToString());
        builder.Append(", UpdateRank = ");
        builder.Append(UpdateRank.ToString());
        // Returns true because at least the update text and kind are always written.
        return true;
    }
}
