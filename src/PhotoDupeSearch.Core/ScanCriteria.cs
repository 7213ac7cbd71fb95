/*
 * Filters scanned files and decides whether two files count as a matching pair. Call Validate
 * before Includes or Matches, because Includes relies on it never accepting a ModifiedTo on the
 * last representable day. Includes applies size, date and wildcard filters to one file. Matches
 * then runs each enabled pair rule, and the name rules go through Name and Distance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PhotoDupeSearch.Core;

/// <summary>
/// Definiuje kryteria dopasowania plików podczas skanowania i porównywania.
/// </summary>
public sealed record ScanCriteria(
    bool SkipSystemFolders = true,
    bool SkipHiddenFolders = false,
    bool DontFollowJunctions = true,
    bool IgnoreEmpty = false,
    string NamePattern = "",
    long MinimumBytes = 0,
    long? MaximumBytes = null,
    DateTime? ModifiedFrom = null,
    DateTime? ModifiedTo = null,
    bool SameName = false,
    bool SameExtension = false,
    bool SimilarNames = false,
    bool IgnoreCopySuffix = false,
    bool CaseSensitive = false,
    int NameTolerance = 2,
    bool SameCreated = false,
    bool SameModified = false,
    bool DateOnly = true,
    bool SameVolume = false,
    bool SameFolderName = false,
    bool SameFullFolder = false,
    bool IgnoreSameFolder = false)
{
    /// <summary>
    /// Zwraca nazwę pliku używaną przy porównaniach.
    /// </summary>
    private string Name(FileEntry f)
    {
        var n = Path.GetFileNameWithoutExtension(f.Path);
        if (IgnoreCopySuffix)
        {
            // Strips a trailing copy marker, so "IMG_1 - copy (2)" becomes "IMG_1". The 100 ms
            // timeout bounds the regex on long names.
            n = Regex.Replace(n, @"(?i)([\s_-]*(copy|kopia)(\s*\(\d+\))?|[\s_-]*\(\d+\))$", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        }
        // Upper-casing here lets Distance, which compares characters exactly, ignore case as well.
        return CaseSensitive ? n : n.ToUpperInvariant();
    }

    /// <summary>
    /// Sprawdza zakres kryteriów skanowania.
    /// </summary>
    public void Validate()
    {
        // A null MaximumBytes or a null date bound makes its comparison false, so it passes.
        // ModifiedTo on the last representable date is rejected because Includes adds a day to it.
        if (MinimumBytes < 0 || MaximumBytes < MinimumBytes || NameTolerance is < 0 or > 8 || NamePattern is null || NamePattern.Length > 260 || ModifiedFrom > ModifiedTo || (ModifiedTo?.Date == DateTime.MaxValue.Date)) throw new ArgumentException("Nieprawidłowy zakres kryteriów skanowania.");
    }

    /// <summary>
    /// Sprawdza, czy plik spełnia filtry skanowania.
    /// </summary>
    public bool Includes(FileEntry f)
    {
        // ModifiedTo covers its whole day, because files are compared against the start of the
        // next day with an exclusive bound.
        if ((IgnoreEmpty && f.Length == 0) || f.Length < MinimumBytes || MaximumBytes is not null && f.Length > MaximumBytes || ModifiedFrom is not null && f.LastWriteUtc < ModifiedFrom.Value.ToUniversalTime() || ModifiedTo is not null && f.LastWriteUtc >= ModifiedTo.Value.Date.AddDays(1).ToUniversalTime()) return false;
        // Turns a wildcard into an anchored regex, so "*.jpg" becomes "^.*\.jpg$". Only the file
        // name is matched, not its folder.
        if (string.IsNullOrWhiteSpace(NamePattern)) return true; var wildcard = "^" + Regex.Escape(NamePattern).Replace("\\*", ".*").Replace("\\?", ".") + "$"; return Regex.IsMatch(Path.GetFileName(f.Path), wildcard, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking | (CaseSensitive ? 0 : RegexOptions.IgnoreCase), TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Sprawdza, czy para plików spełnia wybrane kryteria dopasowania.
    /// </summary>
    public bool Matches(FileEntry a, FileEntry b)
    {
        var cmp = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        string da = Path.GetDirectoryName(a.Path)!, db = Path.GetDirectoryName(b.Path)!;
        if (SameName && !Name(a).Equals(Name(b), cmp)) return false;
        if (SameExtension && !Path.GetExtension(a.Path).Equals(Path.GetExtension(b.Path), cmp)) return false;
        // With tolerance 2, "IMG1" and "IMG123" are at distance 2 and still match.
        if (SimilarNames && Distance(Name(a), Name(b), NameTolerance) > NameTolerance) return false;
        if ((SameCreated && !DateMatches(a.CreatedUtc, b.CreatedUtc)) || (SameModified && !DateMatches(a.LastWriteUtc, b.LastWriteUtc))) return false;
        // Drive roots are always compared ignoring case, whatever CaseSensitive says.
        if (SameVolume && !Path.GetPathRoot(a.Path)!.Equals(Path.GetPathRoot(b.Path), StringComparison.OrdinalIgnoreCase)) return false;
        // IgnoreSameFolder drops pairs that share a directory, and compares the two paths ignoring
        // case.
        if ((SameFolderName && !Path.GetFileName(da).Equals(Path.GetFileName(db), cmp)) || (SameFullFolder && !da.Equals(db, cmp)) || (IgnoreSameFolder && da.Equals(db, StringComparison.OrdinalIgnoreCase))) return false;
        bool DateMatches(DateTime x, DateTime y) => !DateOnly ? x == y : x.Date == y.Date;
        return true;
    }

    /// <summary>
    /// Wyznaczony przez algorytm Levenshteina dystans pomiędzy dwoma nazwami.
    /// </summary>
    private static int Distance(string a, string b, int limit)
    {
        // If the lengths differ by more than the limit, the distance must exceed it, so limit + 1
        // is returned without building any rows.
        if (Math.Abs(a.Length - b.Length) > limit) return limit + 1; var prev = Enumerable.Range(0, b.Length + 1).ToArray(); var cur = new int[b.Length + 1];
        // Only two rows are kept, and they are swapped after each row, so prev holds the finished
        // row. An empty a returns b.Length.
        for (int i = 1; i <= a.Length; i++) { cur[0] = i; for (int j = 1; j <= b.Length; j++) cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)); (prev, cur) = (cur, prev); } return prev[b.Length];
    }
}
