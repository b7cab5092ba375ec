/*
 * Backs an operations logbook page: it loads filtered log notes from the database into Entries,
 * keeps counts of open, pinned and critical notes plus a preview of the latest handoff, and edits
 * notes through a draft form. Every database call creates its own DI scope and resolves a fresh
 * TalraRaDbContext, which is disposed when the call ends. Changing any filter or the resolved
 * toggle starts a reload, and a successful save, resolve or pin toggle writes its change and then
 * reloads. Editing takes two steps: EditSelectedEntry copies the selected row into the Draft
 * fields and sets EditingEntryId, then SaveEntryAsync updates that note, or inserts a new one when
 * EditingEntryId is null.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.App.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.App.ViewModels;

public sealed partial class OperationsLogbookViewModel(
    IServiceScopeFactory scopeFactory,
    INotificationService notificationService) : ObservableObject, IPageLifecycleAware
{
    /// <summary>
    /// Each operation creates a scope from this factory, resolves the context inside it, and
    /// disposes both when the operation returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly INotificationService _notificationService = notificationService;
    /// <summary>
    /// Set only at the end of a successful load, so OnNavigatedTo tries the load again after a
    /// failed first attempt and skips it afterwards.
    /// </summary>
    private bool _hasLoaded;

    [ObservableProperty] private bool _includeResolved;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private OperationsLogEntryRowViewModel? _selectedEntry;

    /// <summary>
    /// Null means the form creates a new note. A value means SaveEntryAsync updates the note with
    /// that id. FormHeader is notified whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormHeader))]
    private int? _editingEntryId;

    [ObservableProperty] private bool _draftIsPinned;
    [ObservableProperty] private int _openCount;
    [ObservableProperty] private int _pinnedCount;
    [ObservableProperty] private int _criticalCount;

    public ObservableCollection<OperationsLogEntryRowViewModel> Entries { get; } = [];

    /// <summary>
    /// "All" comes first and TryParseFilter reads it as no filter. The other items are enum names,
    /// so they parse back into the enum when the query is built.
    /// </summary>
    public IReadOnlyList<string> PriorityFilters { get; } =
        ["All", .. Enum.GetNames<OperationsLogPriority>()];

    public IReadOnlyList<string> CategoryFilters { get; } =
        ["All", .. Enum.GetNames<OperationsLogCategory>()];

    public IReadOnlyList<string> ScopeFilters { get; } =
        ["All", .. Enum.GetNames<OperationsLogScope>()];

    /// <summary>
    /// These strings must match the cases in GetSinceUtc exactly. "All time" has no case there and
    /// falls through to null, which means no date limit.
    /// </summary>
    public IReadOnlyList<string> SinceFilters { get; } =
        ["Last 24 hours", "Last 7 days", "Last 30 days", "All time"];

    /// <summary>
    /// The enum values offered to the draft form's pickers, unlike the string filter lists above.
    /// </summary>
    public IReadOnlyList<OperationsLogPriority> Priorities { get; } =
        Enum.GetValues<OperationsLogPriority>();

    public IReadOnlyList<OperationsLogCategory> Categories { get; } =
        Enum.GetValues<OperationsLogCategory>();

    public IReadOnlyList<OperationsLogScope> Scopes { get; } =
        Enum.GetValues<OperationsLogScope>();

    [ObservableProperty] private string _selectedPriorityFilter = "All";
    [ObservableProperty] private string _selectedCategoryFilter = "All";
    [ObservableProperty] private string _selectedScopeFilter = "All";
    /// <summary>
    /// The first load therefore shows only notes from the past week.
    /// </summary>
    [ObservableProperty] private string _selectedSinceFilter = "Last 7 days";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string _statusMessage = string.Empty;

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    /// <summary>
    /// ClearForm resets the author to the same operating-system user name.
    /// </summary>
    [ObservableProperty] private string _draftAuthor = Environment.UserName;
    [ObservableProperty] private OperationsLogPriority _draftPriority = OperationsLogPriority.Normal;
    [ObservableProperty] private OperationsLogCategory _draftCategory = OperationsLogCategory.Handoff;
    [ObservableProperty] private OperationsLogScope _draftScope = OperationsLogScope.Site;
    [ObservableProperty] private string _draftTargetId = string.Empty;
    [ObservableProperty] private string _draftTargetName = string.Empty;
    [ObservableProperty] private string _draftMessage = string.Empty;
    [ObservableProperty] private string _latestHandoff = "No handoff notes yet.";

    public string FormHeader => EditingEntryId is null ? "New note" : $"Edit note #{EditingEntryId}";

    /// <summary>
    /// The load runs fire-and-forget, so the page is not blocked. LoadEntriesAsync catches its own
    /// exceptions and reports them.
    /// </summary>
    public void OnNavigatedTo()
    {
        if (!_hasLoaded)
        {
            _ = LoadEntriesAsync();
        }
    }

    public void OnNavigatedFrom()
    {
    }

    /// <summary>
    /// If a load is already running, the IsBusy guard drops this reload. The new filter then takes
    /// effect only at the next load.
    /// </summary>
    partial void OnSelectedPriorityFilterChanged(string value) => _ = LoadEntriesAsync();

    partial void OnSelectedCategoryFilterChanged(string value) => _ = LoadEntriesAsync();

    partial void OnSelectedScopeFilterChanged(string value) => _ = LoadEntriesAsync();

    partial void OnSelectedSinceFilterChanged(string value) => _ = LoadEntriesAsync();

    partial void OnIncludeResolvedChanged(bool value) => _ = LoadEntriesAsync();

    [RelayCommand]
    private async Task LoadEntriesAsync()
    {
        // A call made during a running load returns at once and is not queued.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            // No tracking is needed because the rows are only copied into row view models.
            var query = db.OperationsLogEntries.AsNoTracking();

            // Each applied filter adds another Where, so together they narrow the query with AND.
            if (!IncludeResolved)
            {
                query = query.Where(e => e.ResolvedAtUtc == null);
            }

            // TryParseFilter returns false for "All" or an unparsable name, and the query is left
            // unfiltered on that field.
            if (TryParseFilter<OperationsLogPriority>(SelectedPriorityFilter, out var priority))
            {
                query = query.Where(e => e.Priority == priority);
            }

            if (TryParseFilter<OperationsLogCategory>(SelectedCategoryFilter, out var category))
            {
                query = query.Where(e => e.Category == category);
            }

            if (TryParseFilter<OperationsLogScope>(SelectedScopeFilter, out var scopeFilter))
            {
                query = query.Where(e => e.Scope == scopeFilter);
            }

            // For example, "Last 7 days" keeps notes whose CreatedAtUtc is no earlier than the
            // moment exactly seven days before now in UTC.
            var sinceUtc = GetSinceUtc(SelectedSinceFilter);
            if (sinceUtc is not null)
            {
                query = query.Where(e => e.CreatedAtUtc >= sinceUtc.Value);
            }

            // Pinned notes come first, then open before resolved (false sorts before true), then
            // newest first, capped at 250 rows. So a pinned resolved note from last month appears
            // above an unpinned open note from today.
            var entries = await query
                .OrderByDescending(e => e.IsPinned)
                .ThenBy(e => e.ResolvedAtUtc != null)
                .ThenByDescending(e => e.CreatedAtUtc)
                .Take(250)
                .ToListAsync();

            // The list is replaced only after the query succeeds, so a failed load leaves the
            // previous rows on screen.
            Entries.Clear();
            foreach (var row in entries.Select(MapRow))
            {
                Entries.Add(row);
            }

            // The summary reuses this context but ignores the page filters.
            await RefreshSummaryAsync(db);

            _hasLoaded = true;
            StatusMessage = Entries.Count == 0
                ? "No notes match the current filters."
                : $"Loaded {Entries.Count} logbook note(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Logbook load failed: " + ex.Message;
            _notificationService.ShowError("Logbook Load Failed", ex.Message);
        }
        finally
        {
            // IsBusy is reset even after a failure, so it cannot block every later load.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ClearForm()
    {
        // Clearing EditingEntryId makes the next save insert a new note.
        EditingEntryId = null;
        DraftAuthor = Environment.UserName;
        DraftPriority = OperationsLogPriority.Normal;
        DraftCategory = OperationsLogCategory.Handoff;
        DraftScope = OperationsLogScope.Site;
        DraftTargetId = string.Empty;
        DraftTargetName = string.Empty;
        DraftMessage = string.Empty;
        DraftIsPinned = false;
        // Clearing the selection means EditSelectedEntry needs a fresh pick before another edit.
        SelectedEntry = null;
        StatusMessage = "Ready for a new logbook note.";
    }

    [RelayCommand]
    private void EditSelectedEntry()
    {
        if (SelectedEntry is null)
        {
            StatusMessage = "Select a note before editing.";
            return;
        }

        EditingEntryId = SelectedEntry.Id;
        DraftAuthor = SelectedEntry.Author;
        DraftPriority = SelectedEntry.Priority;
        DraftCategory = SelectedEntry.Category;
        DraftScope = SelectedEntry.Scope;
        // The id is formatted with the invariant culture, so the parse in SaveEntryAsync reads it
        // back as the same number.
        DraftTargetId = SelectedEntry.TargetId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        DraftTargetName = SelectedEntry.TargetName;
        DraftMessage = SelectedEntry.Message;
        DraftIsPinned = SelectedEntry.IsPinned;
        StatusMessage = $"Editing note #{SelectedEntry.Id}.";
    }

    [RelayCommand]
    private async Task SaveEntryAsync()
    {
        // The message is trimmed and cut to 4000 characters before the empty check, so a
        // whitespace-only message is rejected.
        var message = NormalizeText(DraftMessage, 4000);
        if (string.IsNullOrWhiteSpace(message))
        {
            StatusMessage = "Message is required.";
            _notificationService.ShowError("Logbook Note Required", "Enter a message before saving the logbook note.");
            return;
        }

        // A blank Target ID is allowed and is stored as null. Anything else must parse as an int,
        // and this check runs before any scope is opened.
        if (!string.IsNullOrWhiteSpace(DraftTargetId)
            && !int.TryParse(DraftTargetId.Trim(), out var _))
        {
            StatusMessage = "Target ID must be a whole number.";
            _notificationService.ShowError("Invalid Target ID", "Target ID must be a whole number or blank.");
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

            OperationsLogEntry entry;
            if (EditingEntryId is int editingId)
            {
                // FindAsync returns a tracked entity, so the assignments below are saved by
                // SaveChangesAsync. A missing note throws, and the catch block below reports it as
                // a save failure.
                entry = await db.OperationsLogEntries.FindAsync(editingId)
                    ?? throw new InvalidOperationException("The selected logbook note no longer exists.");
                entry.UpdatedAtUtc = DateTime.UtcNow;
            }
            else
            {
                // A new note gets both timestamps at creation. Its Id is assigned during
                // SaveChangesAsync, which is why entry.Id is read only after the save.
                entry = new OperationsLogEntry
                {
                    CreatedAtUtc = DateTime.UtcNow,
                    UpdatedAtUtc = DateTime.UtcNow
                };
                db.OperationsLogEntries.Add(entry);
            }

            // Author is cut to 120 characters and TargetName to 200, the same way as the message.
            entry.Author = NormalizeText(DraftAuthor, 120);
            entry.Priority = DraftPriority;
            entry.Category = DraftCategory;
            entry.Scope = DraftScope;
            entry.TargetId = string.IsNullOrWhiteSpace(DraftTargetId) ? null : int.Parse(DraftTargetId.Trim(), CultureInfo.InvariantCulture);
            entry.TargetName = NormalizeText(DraftTargetName, 200);
            entry.Message = message;
            entry.IsPinned = DraftIsPinned;

            await db.SaveChangesAsync();

            // EditingEntryId still holds its value here because ClearForm runs only afterwards, so
            // the message can tell a create from an update.
            StatusMessage = EditingEntryId is null
                ? $"Created note #{entry.Id}."
                : $"Updated note #{entry.Id}.";
            ClearForm();
            await LoadEntriesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
            _notificationService.ShowError("Logbook Save Failed", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ResolveEntryAsync(OperationsLogEntryRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            var entry = await db.OperationsLogEntries.FindAsync(row.Id);
            // The note may have been deleted since the list was loaded. Reloading removes the
            // stale row.
            if (entry is null)
            {
                StatusMessage = "The selected note no longer exists.";
                await LoadEntriesAsync();
                return;
            }

            // Once saved, the note is hidden from the list unless IncludeResolved is set.
            // Resolving it again replaces the timestamp.
            entry.ResolvedAtUtc = DateTime.UtcNow;
            entry.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            StatusMessage = $"Resolved note #{row.Id}.";
            await LoadEntriesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Resolve failed: " + ex.Message;
            _notificationService.ShowError("Logbook Resolve Failed", ex.Message);
        }
    }

    [RelayCommand]
    private async Task TogglePinEntryAsync(OperationsLogEntryRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            var entry = await db.OperationsLogEntries.FindAsync(row.Id);
            if (entry is null)
            {
                StatusMessage = "The selected note no longer exists.";
                await LoadEntriesAsync();
                return;
            }

            // The stored value is flipped, not the row's copy, so the status message reports the
            // state actually saved.
            entry.IsPinned = !entry.IsPinned;
            entry.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            StatusMessage = entry.IsPinned ? $"Pinned note #{row.Id}." : $"Unpinned note #{row.Id}.";
            await LoadEntriesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Pin update failed: " + ex.Message;
            _notificationService.ShowError("Logbook Pin Failed", ex.Message);
        }
    }

    private async Task RefreshSummaryAsync(TalraRaDbContext db)
    {
        // This query is composed once and counted three times, each as its own database query over
        // every open note, whatever the page filters are.
        var openEntries = db.OperationsLogEntries
            .AsNoTracking()
            .Where(e => e.ResolvedAtUtc == null);

        OpenCount = await openEntries.CountAsync();
        PinnedCount = await openEntries.CountAsync(e => e.IsPinned);
        CriticalCount = await openEntries.CountAsync(e => e.Priority == OperationsLogPriority.Critical);

        // This handoff search has no ResolvedAtUtc condition, so the newest handoff is shown even
        // when it is resolved.
        var handoff = await db.OperationsLogEntries
            .AsNoTracking()
            .Where(e => e.Category == OperationsLogCategory.Handoff)
            .OrderByDescending(e => e.CreatedAtUtc)
            .FirstOrDefaultAsync();

        // "g" is the short date and time pattern of the current culture, applied to the creation
        // time converted to local time.
        LatestHandoff = handoff is null
            ? "No handoff notes yet."
            : $"{handoff.CreatedAtUtc.ToLocalTime():g}: {NormalizePreview(handoff.Message, 140)}";
    }

    private static OperationsLogEntryRowViewModel MapRow(OperationsLogEntry entry)
    {
        // The timestamps are converted from UTC to local time for display. A null ResolvedAtUtc
        // stays null.
        return new OperationsLogEntryRowViewModel
        {
            Id = entry.Id,
            CreatedAtLocal = entry.CreatedAtUtc.ToLocalTime(),
            UpdatedAtLocal = entry.UpdatedAtUtc.ToLocalTime(),
            Author = entry.Author,
            Priority = entry.Priority,
            Category = entry.Category,
            Scope = entry.Scope,
            TargetId = entry.TargetId,
            TargetName = entry.TargetName,
            Message = entry.Message,
            IsPinned = entry.IsPinned,
            ResolvedAtLocal = entry.ResolvedAtUtc?.ToLocalTime()
        };
    }

    private static DateTime? GetSinceUtc(string selectedSinceFilter)
    {
        // The match is exact and case-sensitive. Any other string gives null, and the caller then
        // skips the date filter.
        return selectedSinceFilter switch
        {
            "Last 24 hours" => DateTime.UtcNow.AddDays(-1),
            "Last 7 days" => DateTime.UtcNow.AddDays(-7),
            "Last 30 days" => DateTime.UtcNow.AddDays(-30),
            _ => null
        };
    }

    private static bool TryParseFilter<TEnum>(string value, out TEnum result)
        where TEnum : struct, Enum
    {
        // "All" is matched regardless of case and returns false with a default result, so the
        // caller adds no filter.
        if (string.Equals(value, "All", StringComparison.OrdinalIgnoreCase))
        {
            result = default;
            return false;
        }

        // Enum.TryParse ignores case and also accepts numeric strings, so "2" would parse to the
        // member with that value.
        return Enum.TryParse(value, ignoreCase: true, out result);
    }

    private static string NormalizeText(string value, int maxLength)
    {
        // The value is trimmed first, then cut. For example, "  abcdef " with maxLength 4 becomes
        // "abcd".
        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    private static string NormalizePreview(string value, int maxLength)
    {
        // Each CR and each LF becomes a space, so "a\r\nb" becomes "a  b" with two spaces.
        var normalized = value.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
        // A long text keeps maxLength - 3 characters plus "...", so 140 gives at most 137
        // characters and an ellipsis, 140 in all. Math.Max keeps the slice valid when maxLength is
        // below 3.
        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(0, maxLength - 3)] + "...";
    }
}
