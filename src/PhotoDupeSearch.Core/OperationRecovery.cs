/*
 * Reads an operation journal of one JSON event per line and checks each recorded operation against
 * the files now on disk. Lines that fail to parse become their own observations; parsed events are
 * grouped by operation id. The last event in each group is taken as the recorded state. A
 * destination that exists is hashed and compared with the recorded hash to tell an intact copy
 * from a changed one.
 */
using System.IO;
using System.Text.Json;

namespace PhotoDupeSearch.Core;

public sealed record RecoveryObservation(
    Guid OperationId,
    string RecordedState,
    string ObservedState,
    string Source,
    string Destination,
    string? Temporary,
    string? Detail,
    PlannedOperation? Plan);

public static class OperationRecovery
{
    public static async Task<IReadOnlyList<RecoveryObservation>> InspectAsync(string journalPath, CancellationToken cancellationToken = default)
    {
        // A missing journal gives an empty list rather than an error.
        if (!File.Exists(journalPath)) return [];
        var events = new List<OperationEvent>();
        var observations = new List<RecoveryObservation>();
        int line = 0;
        // FileShare.ReadWrite lets the journal be read while another handle still has it open for
        // writing.
        using var reader = new StreamReader(new FileStream(journalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        while (await reader.ReadLineAsync(cancellationToken) is { } json)
        {
            line++;
            try
            {
                if (JsonSerializer.Deserialize<OperationEvent>(json) is { } eventRecord)
                    events.Add(eventRecord);
            }
            catch (JsonException)
            {
                // A bad line does not stop reading; it is reported with an empty id and its line
                // number, and the following lines are still parsed.
                observations.Add(new(Guid.Empty, "CorruptJournal", "NeedsReview", "", "", null,
                    $"Niepełny lub niepoprawny wpis dziennika, wiersz {line}.", null));
            }
        }
        foreach (var group in events.GroupBy(e => e.OperationId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // GroupBy keeps file order, so the last element is the most recently written event for
            // that operation.
            var last = group.Last();
            string? detail = null;
            var source = File.Exists(last.Source);
            var destination = File.Exists(last.Destination);
            var valid = false;
            // If hashing fails, valid stays false and the exception message becomes the detail.
            if (destination)
                try
                {
                    using var stream = NativeFile.Open(last.Destination, modify: false);
                    valid = await NativeFile.Hash(stream, cancellationToken) == last.Hash;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                { detail = ex.Message; }
            // Order matters: a completed delete whose source is gone wins first, and an existing
            // but unmatched destination gives DestinationChanged even when the source is also
            // present.
            var state = last.Plan?.Action == FileAction.Delete && last.State == "Completed" && !source ? "PermanentDeletionCompleted"
                : destination && !valid ? "DestinationChanged"
                : source && valid ? "BothCopiesPresent"
                : !source && valid ? "DestinationPresentSourceAbsent"
                : source ? "SourcePresent" : "NeedsReview";
            // Temporary is the Error field of the latest event in an in-progress copy or recycle
            // state, or null if there is none.
            var temporary = group.LastOrDefault(e => e.State is "Copying" or "Verified" or "RecycleCopying" or "Recycling" or "Recycled")?.Error;
            // When the last event has no plan, the first event in the group that carries one
            // supplies it.
            observations.Add(new(last.OperationId, last.State, state, last.Source, last.Destination, temporary, detail,
                last.Plan ?? group.FirstOrDefault(e => e.Plan != null)?.Plan));
        }
        return observations;
    }
}
