/*
 * One planned action on a duplicate, checked against its reference copy.
 */
namespace PhotoDupeSearch.Core;

public sealed record PlannedOperation(Guid Id, FileEntry Source, FileEntry Reference, string Destination, FileAction Action, string Reason,
    string? StreamFingerprint = null);
