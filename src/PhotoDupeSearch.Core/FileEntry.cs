/*
 * An immutable record describing one file; Hash may be null, and CreatedUtc defaults to
 * DateTime.MinValue when omitted.
 */
namespace PhotoDupeSearch.Core;

public sealed record FileEntry(string Path, string Root, long Length, DateTime LastWriteUtc, string Identity, string? Hash, bool Protected, DateTime CreatedUtc = default);
