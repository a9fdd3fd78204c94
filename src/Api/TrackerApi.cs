/*
 * Defines wire records for the sop.v1 assessment and one page of tracker history, plus a flight
 * row that the view binds to. TrackerHistoryFlight holds plain server fields and builds its
 * display strings, tones and flags from them on every read. Only Photos raises change
 * notifications when set, and it passes them on to the properties that depend on it. Text built
 * with Loc.T or the current culture is refreshed only when RefreshLanguage runs after a language
 * switch.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Localization;

namespace ValdaTec.Api;

/// <summary>
/// Wire contract for one rule of the sop.v1 assessment. No display text
/// crosses the wire.
/// </summary>
public sealed record SopRuleAssessmentDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("status")]
    public string Status { get; init; } = "unknown";

    /// <summary>
    /// When the JSON leaves out status or reason, the init defaults stay, so the rule reads as
    /// unknown because of missingTelemetry.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "missingTelemetry";

    [JsonPropertyName("observedSeconds")]
    public double ObservedSeconds { get; init; }

    [JsonPropertyName("violatingSeconds")]
    public double ViolatingSeconds { get; init; }
}

/// <summary>
/// Wire contract for the sop.v1 assessment.
/// </summary>
public sealed record SopAssessmentDto
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "unknown";

    /// <summary>
    /// Score and PolicyRevision are nullable, so a missing value deserializes as null instead of 0.
    /// </summary>
    [JsonPropertyName("score")]
    public double? Score { get; init; }

    [JsonPropertyName("policyRevision")]
    public int? PolicyRevision { get; init; }

    [JsonPropertyName("coveragePct")]
    public double CoveragePct { get; init; }

    /// <summary>
    /// When rules is absent from the JSON, the list stays an empty array instead of null.
    /// </summary>
    [JsonPropertyName("rules")]
    public IReadOnlyList<SopRuleAssessmentDto> Rules { get; init; } =
        Array.Empty<SopRuleAssessmentDto>();
}

/// <summary>
/// One page of the tracker's own activity.
/// </summary>
public sealed class TrackerHistoryPage
{
    public List<TrackerHistoryFlight> Items { get; set; } = new();
    public string? Next { get; set; }
}

public sealed class TrackerHistoryFlight : ObservableObject
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? Departure { get; set; }
    public string? Arrival { get; set; }
    public int Duration { get; set; }
    public string? Aircraft { get; set; }
    public string? Number { get; set; }
    private int _photos;
    public int Photos
    {
        get => _photos;
        set
        {
            // SetProperty returns false when the value has not changed, so dependent notifications
            // fire only on a real change. Each of the four properties below reads Photos directly
            // or through HasPhotos.
            if (!SetProperty(ref _photos, value)) return;
            OnPropertyChanged(nameof(HasPhotos));
            OnPropertyChanged(nameof(PhotosText));
            OnPropertyChanged(nameof(CanShare));
            OnPropertyChanged(nameof(ShareUnavailableReason));
        }
    }
    public int? ScoreTotal { get; set; }
    public string? Grade { get; set; }
    public string? Status { get; set; }
    public int? LandingRateFpm { get; set; }
    public bool NotCounted { get; set; }
    public bool MayShare { get; set; }
    /// <summary>
    /// Sharing needs both MayShare and at least one photo. MayShare raises no notification of its
    /// own, so only a change to Photos updates CanShare.
    /// </summary>
    public bool CanShare => MayShare && HasPhotos;
    public string ShareUnavailableReason => CanShare ? "" : Loc.T("history.shareUnavailable");

    /// <summary>
    /// Shows whole minutes, then the remainder padded to two digits. For example, 125 gives "2:05".
    /// </summary>
    public string DurationText => $"{Duration / 60}:{Duration % 60:00}";

    // Semantic user-facing state. Server enum values stay API values.
    public string StatusText
    {
        get
        {
            // NotCounted outranks every Status. The noGrade guard applies only when Status matches
            // none of the listed values. For example, a "free" flight with a null Status, no grade
            // and no score gets noGrade, and the same flight with a score gets unknown.
            var key = NotCounted ? "history.status.rejected" : Status switch
            {
                "ACCEPTED" => "history.status.accepted",
                "DRAFT" or "SUBMITTED" => "history.status.pending",
                "REJECTED" => "history.status.rejected",
                _ when Kind == "free" && !HasGrade && !HasScore => "history.status.noGrade",
                _ => "history.status.unknown"
            };
            return Loc.T(key);
        }
    }
    /// <summary>
    /// NotCounted hides the grade and score, so GradeText and ScoreText show a dash even when
    /// values are present.
    /// </summary>
    public bool HasGrade => !NotCounted && !string.IsNullOrWhiteSpace(Grade);
    public bool HasScore => !NotCounted && ScoreTotal != null;
    public bool HasLanding => LandingRateFpm != null;
    public string GradeText => HasGrade ? Grade! : "—";
    public string ScoreText => HasScore ? ScoreTotal!.Value.ToString() : "—";
    public string LandingText => LandingRateFpm?.ToString() ?? "—";
    /// <summary>
    /// Any grade other than A to D, or no grade, maps to muted.
    /// </summary>
    public string GradeTone => !HasGrade ? "muted" : Grade switch
    {
        "A" => "success", "B" => "accent", "C" => "warning", "D" => "danger", _ => "muted"
    };
    public Guid? SessionId { get; set; }
    public int LocalPhotos { get; set; }

    /// <summary>
    /// Converts to local time and formats with the current culture's short date pattern, so the
    /// result changes with language.
    /// </summary>
    public string DateText => CreatedAt.ToLocalTime().ToString("d");
    public string FlightText => !string.IsNullOrWhiteSpace(Number)
        ? Number!
        : Kind == "free" ? Loc.T("history.free") : Loc.T("history.flight");
    public string RouteText => (Departure ?? "—") + " → " + (Arrival ?? "—");
    public string DetailText => $"{Duration / 60}:{Duration % 60:00} · {Aircraft ?? "—"}";
    public string PhotosText => Loc.T("history.photos", ("count", Photos));
    public bool HasPhotos => Photos > 0;
    public bool HasLocalPhotos => LocalPhotos > 0;
    /// <summary>
    /// Raises the properties whose text comes from Loc.T or the current culture. GradeText,
    /// ScoreText and RouteText use no localized text and are not raised.
    /// </summary>
    internal void RefreshLanguage()
    {
        OnPropertyChanged(nameof(FlightText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PhotosText));
        OnPropertyChanged(nameof(ShareUnavailableReason));
        OnPropertyChanged(nameof(DateText));
    }
}

public sealed class TrackerHistoryPhoto
{
    public string Id { get; set; } = "";
}
