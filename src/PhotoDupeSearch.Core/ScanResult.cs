/*
 * An immutable record of a scan's groups, file count and issues; Files stays null unless supplied.
 */
namespace PhotoDupeSearch.Core;

public sealed record ScanResult(IReadOnlyList<DuplicateGroup> Groups, int FilesScanned, IReadOnlyList<string> Issues, IReadOnlyList<FileEntry>? Files = null);
