namespace PhotoDupeSearch.Storage;

/// <summary>
/// One row of the history, newest first in GetEvents.
/// </summary>
public sealed record HistoryEvent(long Id, DateTimeOffset Time, string Type, string Detail);
