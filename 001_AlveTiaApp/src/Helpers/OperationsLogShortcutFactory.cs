/*
 * Builds operations-log entries from on-screen selections: a set of devices, an alert incident (as
 * a follow-up note or as an acknowledgement), a zone or a mining pool. Each public method chooses
 * the category, scope, target id and target name. It gets a multi-line text from the matching
 * private Build...Message method and passes everything to CreateEntry. Every note except the
 * acknowledgement goes through CreatePinnedEntry, so only the acknowledgement is left unpinned.
 * Nothing is shared between calls, and the entries are returned to the caller rather than stored
 * here.
 */
using AlveTia.App.ViewModels;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

public static class OperationsLogShortcutFactory
{
    /// <summary>
    /// Needs at least one device, because selected[0] is read even when several are selected. With
    /// one device the entry targets that device by id and name. With several, for example 3, the
    /// scope becomes Multiple, TargetId is null and TargetName is "3 selected devices".
    /// </summary>
    public static OperationsLogEntry CreateDeviceSelectionNote(
        IReadOnlyList<DeviceViewModel> selected,
        DateTime? nowUtc = null,
        string? author = null)
    {
        // A supplied time is used unchanged for both CreatedAtUtc and UpdatedAtUtc; the current
        // UTC clock is read only when it is null.
        var utcNow = nowUtc ?? DateTime.UtcNow;
        var isSingle = selected.Count == 1;
        var device = selected[0];
        return CreatePinnedEntry(
            utcNow,
            author,
            OperationsLogCategory.Device,
            isSingle ? OperationsLogScope.Device : OperationsLogScope.Multiple,
            isSingle ? device.Id : null,
            isSingle ? device.Name : $"{selected.Count} selected devices",
            BuildSelectedDeviceLogbookMessage(selected));
    }

    /// <summary>
    /// Pinned follow-up note for an incident. The normalized latest alert event id serves as both
    /// TargetId and RelatedAlertEventId, so an id of 0 or below leaves both null.
    /// </summary>
    public static OperationsLogEntry CreateAlertIncidentNote(
        AlertIncidentViewModel incident,
        DateTime? nowUtc = null,
        string? author = null)
    {
        var utcNow = nowUtc ?? DateTime.UtcNow;
        var alertEventId = NormalizeId(incident.LatestAlertEventId);
        var maintenanceWindowId = NormalizeId(incident.LatestMaintenanceWindowId);
        return CreatePinnedEntry(
            utcNow,
            author,
            OperationsLogCategory.Alerts,
            OperationsLogScope.Alert,
            alertEventId,
            incident.Summary,
            BuildAlertIncidentMessage(incident),
            relatedAlertEventId: alertEventId,
            relatedMaintenanceWindowId: maintenanceWindowId);
    }

    /// <summary>
    /// Targets the incident the same way as CreateAlertIncidentNote, but the entry is not pinned
    /// and the message records the incident's state at acknowledgement.
    /// </summary>
    public static OperationsLogEntry CreateAlertIncidentAcknowledgementNote(
        AlertIncidentViewModel incident,
        DateTime? nowUtc = null,
        string? author = null)
    {
        var utcNow = nowUtc ?? DateTime.UtcNow;
        var alertEventId = NormalizeId(incident.LatestAlertEventId);
        var maintenanceWindowId = NormalizeId(incident.LatestMaintenanceWindowId);
        return CreateEntry(
            utcNow,
            author,
            OperationsLogCategory.Alerts,
            OperationsLogScope.Alert,
            alertEventId,
            incident.Summary,
            BuildAlertIncidentAcknowledgementMessage(incident),
            isPinned: false,
            relatedAlertEventId: alertEventId,
            relatedMaintenanceWindowId: maintenanceWindowId);
    }

    /// <summary>
    /// Zone notes are filed under the Device category with Zone scope; the zone context supplies
    /// the id, the name and every message field.
    /// </summary>
    public static OperationsLogEntry CreateZoneNote(
        ZoneLogbookShortcutContext zone,
        DateTime? nowUtc = null,
        string? author = null)
    {
        var utcNow = nowUtc ?? DateTime.UtcNow;
        return CreatePinnedEntry(
            utcNow,
            author,
            OperationsLogCategory.Device,
            OperationsLogScope.Zone,
            zone.ZoneId,
            zone.ZoneName,
            BuildZoneMessage(zone));
    }

    /// <summary>
    /// The pool's CustomerName becomes the TargetName.
    /// </summary>
    public static OperationsLogEntry CreateMiningPoolNote(
        MiningPoolViewModel pool,
        DateTime? nowUtc = null,
        string? author = null)
    {
        var utcNow = nowUtc ?? DateTime.UtcNow;
        return CreatePinnedEntry(
            utcNow,
            author,
            OperationsLogCategory.MiningPool,
            OperationsLogScope.MiningPool,
            pool.Id,
            pool.CustomerName,
            BuildMiningPoolMessage(pool));
    }

    /// <summary>
    /// Forwards to CreateEntry with isPinned fixed to true; the related ids default to null for
    /// notes that have none.
    /// </summary>
    private static OperationsLogEntry CreatePinnedEntry(
        DateTime createdAt,
        string? author,
        OperationsLogCategory category,
        OperationsLogScope scope,
        int? targetId,
        string targetName,
        string message,
        int? relatedAlertEventId = null,
        int? relatedMaintenanceWindowId = null)
    {
        return CreateEntry(
            createdAt,
            author,
            category,
            scope,
            targetId,
            targetName,
            message,
            isPinned: true,
            relatedAlertEventId,
            relatedMaintenanceWindowId);
    }

    /// <summary>
    /// All shortcut entries are assembled here, so these defaults apply to each one: priority is
    /// always Normal and the updated time starts equal to the created time.
    /// </summary>
    private static OperationsLogEntry CreateEntry(
        DateTime createdAt,
        string? author,
        OperationsLogCategory category,
        OperationsLogScope scope,
        int? targetId,
        string targetName,
        string message,
        bool isPinned,
        int? relatedAlertEventId = null,
        int? relatedMaintenanceWindowId = null)
    {
        return new OperationsLogEntry
        {
            CreatedAtUtc = createdAt,
            UpdatedAtUtc = createdAt,
            Author = string.IsNullOrWhiteSpace(author) ? Environment.UserName : author.Trim(),
            Priority = OperationsLogPriority.Normal,
            Category = category,
            Scope = scope,
            TargetId = targetId,
            TargetName = targetName,
            RelatedAlertEventId = relatedAlertEventId,
            RelatedMaintenanceWindowId = relatedMaintenanceWindowId,
            Message = message,
            IsPinned = isPinned
        };
    }

    /// <summary>
    /// Writes a header line, then one bullet for each of at most the first 12 devices, then a count
    /// of the rest. For 15 devices: the header, 12 bullets and "- Plus 3 more selected device(s).".
    /// </summary>
    private static string BuildSelectedDeviceLogbookMessage(IReadOnlyList<DeviceViewModel> selected)
    {
        var lines = new List<string>
        {
            selected.Count == 1
                ? $"Follow up on selected device {selected[0].Name}."
                : $"Follow up on {selected.Count} selected devices."
        };

        foreach (var device in selected.Take(12))
        {
            lines.Add($"- {device.Name} (#{device.Id}, {device.ZoneName}): {device.StatusMessage}; health {device.HealthLabel} {device.HealthScore}.");
        }

        if (selected.Count > 12)
        {
            lines.Add($"- Plus {selected.Count - 12} more selected device(s).");
        }

        // Lines are joined with the platform newline, so the separator differs between Windows and
        // Unix.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The first six lines are always written. Each later line appears only when its field is
    /// non-blank or its count is positive.
    /// </summary>
    private static string BuildAlertIncidentMessage(AlertIncidentViewModel incident)
    {
        var lines = new List<string>
        {
            $"Follow up on alert incident {incident.Summary}.",
            $"- Status: {incident.Status}; duration {incident.DurationDisplay}.",
            $"- Target: {incident.TargetName} ({incident.Scope}{FormatTargetId(incident.TargetId)}).",
            $"- Alerts: {incident.AlertCount} total, {incident.UnsuppressedAlertCount} unsuppressed, {incident.SuppressedAlertCount} suppressed.",
            $"- Maintenance windows: {incident.MaintenanceWindowCount}.",
            $"- Started: {FormatTimestamp(incident.StartedAt)}; latest: {FormatTimestamp(incident.LatestAt)}."
        };

        if (incident.ResolvedAt.HasValue)
        {
            lines.Add($"- Resolved: {FormatTimestamp(incident.ResolvedAt.Value)}.");
        }

        if (!string.IsNullOrWhiteSpace(incident.LatestSuppressionReason))
        {
            lines.Add($"- Latest suppression: {incident.LatestSuppressionReason}.");
        }

        if (!string.IsNullOrWhiteSpace(incident.LatestMessage))
        {
            lines.Add($"- Latest message: {incident.LatestMessage}.");
        }

        if (!string.IsNullOrWhiteSpace(incident.RootCauseLabel))
        {
            lines.Add($"- Root cause: {incident.RootCauseLabel}.");
        }

        if (!string.IsNullOrWhiteSpace(incident.RootCauseRecommendation))
        {
            lines.Add($"- Recommendation: {incident.RootCauseRecommendation}.");
        }

        if (incident.SecondaryAlertCount > 0)
        {
            lines.Add($"- Secondary alerts: {incident.SecondaryAlertCount} ({incident.SecondaryAlertSummary}).");
        }

        // The count shown is UniqueMessageCount, while the listed items are the first three of
        // Messages, each indented two spaces under that line. The whole section is left out when
        // Messages is empty.
        if (incident.Messages.Count > 0)
        {
            lines.Add($"- Unique messages: {incident.UniqueMessageCount}.");
            foreach (var message in incident.Messages.Take(3))
            {
                lines.Add($"  - {message}");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Root cause and recommendation are written here even when blank, giving lines such as "- Root
    /// cause: .". The remaining lines are added only when their value is present.
    /// </summary>
    private static string BuildAlertIncidentAcknowledgementMessage(AlertIncidentViewModel incident)
    {
        var lines = new List<string>
        {
            $"Acknowledged alert incident {incident.Summary}.",
            $"- Status at acknowledgement: {incident.Status}; duration {incident.DurationDisplay}.",
            $"- Target: {incident.TargetName} ({incident.Scope}{FormatTargetId(incident.TargetId)}).",
            $"- Alerts: {incident.AlertCount} total, {incident.UnsuppressedAlertCount} unsuppressed, {incident.SuppressedAlertCount} suppressed.",
            $"- Root cause: {incident.RootCauseLabel}.",
            $"- Recommendation: {incident.RootCauseRecommendation}."
        };

        if (incident.SecondaryAlertCount > 0)
        {
            lines.Add($"- Secondary alerts collapsed: {incident.SecondaryAlertCount} ({incident.SecondaryAlertSummary}).");
        }

        if (!string.IsNullOrWhiteSpace(incident.LatestContext))
        {
            lines.Add($"- Latest context: {incident.LatestContext}.");
        }

        // Reads the incident's ids directly rather than through NormalizeId, so a non-positive id
        // still gets a line here even though the entry's related id fields are null.
        if (incident.LatestAlertEventId.HasValue)
        {
            lines.Add($"- Related alert event: #{incident.LatestAlertEventId.Value}.");
        }

        if (incident.LatestMaintenanceWindowId.HasValue)
        {
            lines.Add($"- Related maintenance window: #{incident.LatestMaintenanceWindowId.Value}.");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Fixed six-line text; every value comes already formatted from the zone context.
    /// </summary>
    private static string BuildZoneMessage(ZoneLogbookShortcutContext zone)
    {
        return string.Join(Environment.NewLine,
            $"Follow up on zone {zone.ZoneName}.",
            $"- Power: {zone.FormattedPower} ({zone.PowerSourceLabel}).",
            $"- Capacity: {zone.CapacitySummaryDisplay}.",
            $"- Headroom: {zone.HeadroomDisplay}; status {zone.HeadroomStatus}.",
            $"- Maintenance: {zone.MaintenanceStatusText}.",
            $"- Planner: {zone.PlannerRecommendation}.");
    }

    /// <summary>
    /// Fixed six-line text. The last line shows the maintenance tooltip only while the pool is in
    /// maintenance, and "Normal monitoring" otherwise.
    /// </summary>
    private static string BuildMiningPoolMessage(MiningPoolViewModel pool)
    {
        return string.Join(Environment.NewLine,
            $"Follow up on mining pool {pool.CustomerName}.",
            $"- Pool type: {pool.PoolType}.",
            $"- Hashrate: {pool.CurrentHashrate}; target {pool.ExpectedHashrate}.",
            $"- Workers: {pool.ActiveWorkers}; health {pool.WorkerHealthText}.",
            $"- Reliability: {pool.ReliabilityText}; drift {pool.DriftText}.",
            $"- Maintenance: {(pool.IsInMaintenance ? pool.MaintenanceTooltip : "Normal monitoring")}.");
    }

    /// <summary>
    /// Keeps only positive ids: null fails the pattern, and 0 or a negative value becomes null, so
    /// 0 gives null and 42 gives 42.
    /// </summary>
    private static int? NormalizeId(int? value)
    {
        return value is > 0 ? value : null;
    }

    /// <summary>
    /// Returns " #42" for 42, leading space included, so it can follow the scope text directly;
    /// null gives an empty string.
    /// </summary>
    private static string FormatTargetId(int? targetId)
    {
        return targetId.HasValue ? $" #{targetId.Value}" : string.Empty;
    }

    /// <summary>
    /// Converts to UTC before applying the "u" format, yyyy-MM-dd HH:mm:ss with a trailing Z.
    /// ToUniversalTime treats a value of Unspecified kind as local time and leaves a UTC value
    /// unchanged.
    /// </summary>
    private static string FormatTimestamp(DateTime value)
    {
        return value.ToUniversalTime().ToString("u");
    }
}
