/*
 * Unit tests for ScanCriteria: Validate refusing out-of-range settings, Includes filtering a
 * single FileEntry by size, modification time and a wildcard name pattern, and Matches deciding
 * whether two entries may share a group by name, extension, dates, volume and folder. Entries come
 * from the Entry helper, so two entries compared differ only in the fields a test sets.
 */
using PhotoDupeSearch.Core;

namespace PhotoDupeSearch.Tests;

public sealed class CriteriaTests
{
    static readonly DateTime Noon = new(2024, 5, 10, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Every other argument is fixed, so entries made here differ only in path, length, write time
    /// and creation time; the write time defaults to Noon.
    /// </summary>
    static FileEntry Entry(string path, long length = 10, DateTime? written = null, DateTime created = default)
        => new(path, @"C:\", length, written ?? Noon, path, "", false, created);

    [Fact]
    public void ValidateRefusesInvalidRanges()
    {
        // Each case breaks one rule: a negative minimum, a minimum above the maximum, a tolerance
        // of 9, a 261-character pattern, a from-date after the to-date, and a to-date of
        // DateTime.MaxValue.
        ScanCriteria[] invalid = [new(MinimumBytes: -1), new(MinimumBytes: 5, MaximumBytes: 4), new(NameTolerance: 9), new(NamePattern: new string('a', 261)),
            new(ModifiedFrom: Noon, ModifiedTo: Noon.AddDays(-1)), new(ModifiedTo: DateTime.MaxValue)];
        Assert.All(invalid, c => Assert.Throws<ArgumentException>(c.Validate));
        // The values just inside those limits must pass: equal minimum and maximum, a tolerance of
        // 8, and equal from and to dates.
        new ScanCriteria(MinimumBytes: 5, MaximumBytes: 5, NameTolerance: 8, ModifiedFrom: Noon, ModifiedTo: Noon).Validate();
    }

    [Fact]
    public void IncludesAppliesSizeDateAndNameFilters()
    {
        // An empty file is dropped only when IgnoreEmpty is set; default criteria keep it.
        Assert.False(new ScanCriteria(IgnoreEmpty: true).Includes(Entry(@"C:\a.jpg", 0)));
        Assert.True(new ScanCriteria().Includes(Entry(@"C:\a.jpg", 0)));
        var sized = new ScanCriteria(MinimumBytes: 5, MaximumBytes: 10);
        // Both size bounds are inclusive: with 5 to 10, lengths 5 and 10 pass while 4 and 11 fail.
        Assert.Equal([false, true, true, false], new long[] { 4, 5, 10, 11 }.Select(n => sized.Includes(Entry(@"C:\a.jpg", n))));
        // ModifiedTo keeps the whole of its day; ModifiedFrom is exact.
        var dated = new ScanCriteria(ModifiedFrom: Noon, ModifiedTo: Noon);
        // With both bounds at Noon, one tick before noon fails, noon passes, the day's last tick
        // passes and the next midnight fails.
        Assert.Equal([false, true, true, false], new[] { Noon.AddTicks(-1), Noon, Noon.Date.AddDays(1).AddTicks(-1), Noon.Date.AddDays(1) }
            .Select(t => dated.Includes(Entry(@"C:\a.jpg", written: t))));
        // Only * and ? are wildcards, and the pattern covers the whole name.
        var pattern = new ScanCriteria(NamePattern: "IMG_?.*");
        // img_1.jpg passes because name matching ignores case by default; IMG_12.jpg fails since ?
        // takes exactly one character, and IMG_1jpg fails for lacking the dot.
        Assert.Equal([true, false, false], new[] { @"C:\img_1.jpg", @"C:\IMG_12.jpg", @"C:\IMG_1jpg" }.Select(p => pattern.Includes(Entry(p))));
        Assert.False((pattern with { CaseSensitive = true }).Includes(Entry(@"C:\img_1.jpg")));
        // The plus sign is literal, so the pattern does not match aa.jpg the way a regular
        // expression would.
        Assert.False(new ScanCriteria(NamePattern: "a+.jpg").Includes(Entry(@"C:\aa.jpg")));
    }

    [Fact]
    public void MatchesComparesNames()
    {
        bool Match(ScanCriteria c, string a, string b) => c.Matches(Entry(a), Entry(b));
        // The copy suffix keeps the names apart unless IgnoreCopySuffix is set.
        Assert.False(Match(new(SameName: true), @"C:\a\IMG_1 - copy (2).jpg", @"C:\b\IMG_1.jpg"));
        Assert.True(Match(new(SameName: true, IgnoreCopySuffix: true), @"C:\a\IMG_1 - copy (2).jpg", @"C:\b\img_1.jpg"));
        // A trailing " (3)" and "_kopia" count as copy suffixes too, and SameName ignores the
        // differing extensions.
        Assert.True(Match(new(SameName: true, IgnoreCopySuffix: true), @"C:\a\IMG_1 (3).jpg", @"C:\b\IMG_1_kopia.png"));
        Assert.False(Match(new(SameName: true, CaseSensitive: true), @"C:\a\IMG_1.jpg", @"C:\b\img_1.jpg"));
        // The names differ in two characters: the default tolerance accepts that, a tolerance of 1
        // does not.
        Assert.True(Match(new(SimilarNames: true), @"C:\a\IMG_1234.jpg", @"C:\b\IMG_1243.jpg"));
        Assert.False(Match(new(SimilarNames: true, NameTolerance: 1), @"C:\a\IMG_1234.jpg", @"C:\b\IMG_1243.jpg"));
        Assert.False(Match(new(SimilarNames: true), @"C:\a\IMG.jpg", @"C:\b\IMG_123.jpg"));
        Assert.True(Match(new(SameExtension: true), @"C:\a\x.jpg", @"C:\b\y.JPG"));
        Assert.False(Match(new(SameExtension: true, CaseSensitive: true), @"C:\a\x.jpg", @"C:\b\y.JPG"));
    }

    [Fact]
    public void MatchesComparesDatesAndPlaces()
    {
        // The two entries are three hours apart on the same day, on different drives, in folders
        // named x and X.
        var morning = Entry(@"C:\a\x.jpg", written: Noon.AddHours(-3), created: Noon.AddHours(-3));
        var noon = Entry(@"D:\b\X\y.jpg", written: Noon, created: Noon);
        // Same-day times match here, so DateOnly must be on by default.
        Assert.True(new ScanCriteria(SameModified: true, SameCreated: true).Matches(morning, noon));
        Assert.False(new ScanCriteria(SameModified: true, DateOnly: false).Matches(morning, noon));
        Assert.False(new ScanCriteria(SameCreated: true).Matches(morning, noon with { CreatedUtc = Noon.AddDays(1) }));
        Assert.False(new ScanCriteria(SameVolume: true).Matches(morning, noon));
        // Folder names x and X match ignoring case even though their parents differ.
        Assert.True(new ScanCriteria(SameFolderName: true).Matches(Entry(@"C:\a\x\1.jpg"), Entry(@"D:\b\X\2.jpg")));
        Assert.False(new ScanCriteria(SameFolderName: true, CaseSensitive: true).Matches(Entry(@"C:\a\x\1.jpg"), Entry(@"D:\b\X\2.jpg")));
        // SameFullFolder compares the whole folder path, so equal leaf names under a and b fail.
        Assert.False(new ScanCriteria(SameFullFolder: true).Matches(Entry(@"C:\a\x\1.jpg"), Entry(@"C:\b\x\2.jpg")));
        // IgnoreSameFolder ignores case even when names are compared case-sensitively.
        Assert.False(new ScanCriteria(IgnoreSameFolder: true, CaseSensitive: true).Matches(Entry(@"C:\a\1.jpg"), Entry(@"C:\A\2.jpg")));
        // Files in different folders pass IgnoreSameFolder; only a shared folder rejects a pair.
        Assert.True(new ScanCriteria(IgnoreSameFolder: true).Matches(Entry(@"C:\a\1.jpg"), Entry(@"C:\b\2.jpg")));
    }
}
