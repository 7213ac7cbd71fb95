using System.Collections.Generic;

namespace PhotoDupeSearch.Core;

/// <summary>
/// Dane zdefiniowanej przez użytkownika ścieżki skanowania.
/// </summary>
public sealed record ScanSource(string Path, bool Recursive = true, bool Protected = false, IReadOnlyList<string>? Formats = null, long MinBytes = 0, long? MaxBytes = null, IReadOnlyList<string>? Exclusions = null);
