/*
 * Immutable records carry curtailment review output already turned into display text, with one
 * summary plus a read-only list of per-event items bundled into a single result for the view
 * model.
 */
namespace AlveTia.App.Helpers;

/// <summary>
/// ViewModel 需要的文字摘要。
/// </summary>
public sealed record CurtailmentReviewResult(
    CurtailmentReviewSummary Summary,
    IReadOnlyList<CurtailmentReviewItem> Items);

/// <summary>
/// 事件摘要列，已經整理成 UI 可直接輸出的文字。
/// </summary>
public sealed record CurtailmentReviewItem(
    int EventId,
    DateTime StartedAtUtc,
    string StartedAtDisplay,
    string ZoneText,
    string CreditRateText,
    string DurationText,
    string LoadText,
    string GridCreditText,
    string OutcomeText,
    string ReviewNote);

/// <summary>
/// Whole-set summary; HasEvents is its only non-text field, and StatusColor is held as a string.
/// </summary>
public sealed record CurtailmentReviewSummary(
    bool HasEvents,
    string EventCountText,
    string TotalDurationText,
    string EstimatedGridCreditText,
    string LatestWindowText,
    string CommandStatusText,
    string RecommendationText,
    string StatusColor);
