/*
 * An immutable record holding one group of file entries as a read-only list.
 */
namespace PhotoDupeSearch.Core;

public sealed record DuplicateGroup(IReadOnlyList<FileEntry> Files);
