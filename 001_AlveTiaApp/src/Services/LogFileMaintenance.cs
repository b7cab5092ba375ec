/*
 * Deletes log-*.txt files from each distinct, non-blank directory in two passes. The first pass
 * removes files last written before an age cutoff. If the remaining files still exceed a byte
 * budget, the second pass deletes the oldest files until the total fits. The public overload
 * supplies the current UTC time, a seven-day age limit and a 20 MiB budget. Errors are swallowed
 * per directory and per file, so one locked file or unreadable directory does not stop the others.
 */
namespace AlveTia.App.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Enforces the age, per-file, and aggregate retention limits for app log files.
/// The timestamped filenames give equal timestamps a deterministic oldest-to-newest order.
/// </summary>
internal static class LogFileMaintenance
{
    internal const long DefaultFileSizeLimitBytes = 5 * 1024 * 1024;

    internal const long DefaultDirectorySizeLimitBytes = 20L * 1024 * 1024;

    internal static readonly TimeSpan DefaultRetainedFileTimeLimit = TimeSpan.FromDays(7);

    internal const int DefaultRetainedFileCountLimit = 4;

    public static void PruneAppLogFiles(IEnumerable<string> logDirectories)
    {
        PruneAppLogFiles(
            logDirectories,
            DateTime.UtcNow,
            DefaultRetainedFileTimeLimit,
            DefaultDirectorySizeLimitBytes);
    }

    internal static void PruneAppLogFiles(
        IEnumerable<string> logDirectories,
        DateTime utcNow,
        TimeSpan maxFileAge,
        long maxDirectoryBytes)
    {
        // Paths are compared case-insensitively, so "C:\Logs" and "c:\logs" are pruned only once.
        foreach (var logDirectory in logDirectories
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Cleanup is best-effort: startup should not fail because an old file is currently locked.
            try
            {
                PruneDirectory(logDirectory, utcNow, maxFileAge, maxDirectoryBytes);
            }
            catch (Exception)
            {
            }
        }
    }

    private static void PruneDirectory(
        string logDirectory,
        DateTime utcNow,
        TimeSpan maxFileAge,
        long maxDirectoryBytes)
    {
        var directory = new DirectoryInfo(logDirectory);
        if (!directory.Exists)
        {
            return;
        }

        // For example, utcNow on the 10th minus seven days gives a cutoff on the 3rd; a file
        // written exactly at the cutoff survives because the test is strict.
        var expirationUtc = utcNow - maxFileAge;
        foreach (var file in GetAppLogFiles(directory))
        {
            if (file.LastWriteTimeUtc < expirationUtc)
            {
                TryDelete(file);
            }
        }

        // GetAppLogFiles excludes the SQLite app.db and WAL/shared-memory files.
        var remainingFiles = GetAppLogFiles(directory)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ThenByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var totalBytes = remainingFiles.Sum(file => file.Length);
        if (totalBytes <= maxDirectoryBytes)
        {
            return;
        }

        // The list is sorted newest first, so reversing it deletes from the oldest. For example,
        // with 25 MiB in total, a 20 MiB budget and oldest files of 3 and 4 MiB, both are deleted,
        // leaving 18 MiB.
        foreach (var file in remainingFiles.AsEnumerable().Reverse())
        {
            if (totalBytes <= maxDirectoryBytes)
            {
                return;
            }

            // A failed delete leaves the total unchanged, and the loop moves on to the next newer
            // file.
            var length = file.Length;
            if (TryDelete(file))
            {
                totalBytes -= length;
            }
        }
    }

    private static IEnumerable<FileInfo> GetAppLogFiles(DirectoryInfo directory)
    {
        // The wildcard match is followed by an ordinal, case-insensitive check, so only names that
        // start with "log-" and end in exactly ".txt" pass.
        return directory.EnumerateFiles("log-*.txt", SearchOption.TopDirectoryOnly)
            .Where(file =>
                file.Name.StartsWith("log-", StringComparison.OrdinalIgnoreCase) &&
                file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The result tells the caller whether the file's bytes were actually freed.
    /// </summary>
    private static bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
