/*
 * Holds one operations log entry as a row for a list view. Values are set once through init
 * accessors. Every other member is a display value computed from them, and the shown code never
 * raises a change notification after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

public sealed class OperationsLogEntryRowViewModel : ObservableObject
{
    public int Id { get; init; }
    public DateTime CreatedAtLocal { get; init; }
    public DateTime UpdatedAtLocal { get; init; }
    public OperationsLogPriority Priority { get; init; }
    public OperationsLogCategory Category { get; init; }
    public OperationsLogScope Scope { get; init; }
    public string Author { get; init; } = string.Empty;
    public int? TargetId { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public bool IsPinned { get; init; }
    public DateTime? ResolvedAtLocal { get; init; }

    public bool IsResolved => ResolvedAtLocal != null;
    public bool CanResolve => !IsResolved;
    /// <summary>
    /// Example: TargetName "Rack A" with TargetId 7 gives "Rack A (#7)". A blank name with id 7
    /// gives "#7", and a blank name with a null id gives "-". A name made only of whitespace counts
    /// as blank.
    /// </summary>
    public string TargetDisplay => !string.IsNullOrWhiteSpace(TargetName) && TargetId != null
        ? $"{TargetName} (#{TargetId})"
        : !string.IsNullOrWhiteSpace(TargetName)
            ? TargetName
            : TargetId?.ToString() is { Length: > 0 } id
                ? $"#{id}"
                : "-";
    public string PinLabel => IsPinned ? "Pinned" : string.Empty;
    public string ResolveLabel => IsResolved ? "Resolved" : "Resolve";
    public string PinCommandLabel => IsPinned ? "Unpin" : "Pin";
    /// <summary>
    /// CR and LF are each replaced separately, so a CRLF line break becomes two spaces; only the
    /// ends are trimmed, not inner runs of spaces.
    /// </summary>
    public string MessagePreview => Message.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
    /// <summary>
    /// Any priority other than the three listed falls back to grey.
    /// </summary>
    public string PriorityColor => Priority switch
    {
        OperationsLogPriority.Critical => "#FF6B6B",
        OperationsLogPriority.Warning => "#F2994A",
        OperationsLogPriority.Info => "#F4C95D",
        _ => "#AAAAAA"
    };
}
