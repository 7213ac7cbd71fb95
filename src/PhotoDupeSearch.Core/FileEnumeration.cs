/*
 * An immutable record pairing the enumerated file entries with issue messages as plain strings.
 */
namespace PhotoDupeSearch.Core;

public sealed record FileEnumeration(IReadOnlyList<FileEntry> Files, IReadOnlyList<string> Issues);
