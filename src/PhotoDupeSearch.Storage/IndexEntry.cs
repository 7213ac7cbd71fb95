namespace PhotoDupeSearch.Storage;

/// <summary>
/// One file of the index; Sha256 is null until the file has been hashed.
/// </summary>
public sealed record IndexEntry(string Identity, string Path, long Length, long ModifiedUtcTicks, string? Sha256);
