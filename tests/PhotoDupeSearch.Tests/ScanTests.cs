/*
 * End-to-end tests of DuplicateScanner on real files in a temporary folder: grouping by content,
 * the three scan modes, criteria splitting a group by name, the two progress callbacks, and the
 * per-source filters applied by EnumerateAsync. Scan runs a full scan with a mode and optional
 * criteria over the given sources.
 */
using PhotoDupeSearch.Core;

namespace PhotoDupeSearch.Tests;

public sealed class ScanTests
{
    static Task<ScanResult> Scan(ScanMode mode, ScanCriteria? criteria, params ScanSource[] sources)
        => new DuplicateScanner().ScanAsync(new ScanOptions(sources, Mode: mode, Criteria: criteria));

    [Fact]
    public async Task ScanGroupsIdenticalFilesOfTwoSources()
    {
        using var temp = new TempFolder();
        var shared = temp.Write(@"a\x.jpg", "photo-1");
        var copy = temp.Write(@"b\y.jpg", "photo-1");
        // z.jpg shares the 7-byte length of photo-1 but not its content, so it is hashed yet joins
        // no group.
        var sameSize = temp.Write(@"b\z.jpg", "photo-2");
        // No other file has this 13-byte length, so it is never hashed.
        temp.Write(@"a\unique.png", "another photo");
        var result = await Scan(ScanMode.WithinSources, null, new(temp.In("a")), new(temp.In("b")));
        var group = Assert.Single(result.Groups);
        Assert.Equal([shared, copy], group.Files.Select(f => f.Path).Order());
        Assert.All(group.Files, f => Assert.Equal(TempFolder.Hash("photo-1"), f.Hash));
        // All four files count as scanned, hashed or not.
        Assert.Equal(4, result.FilesScanned);
        Assert.Empty(result.Issues);
        // Only files of a shared length are hashed.
        Assert.Equal(TempFolder.Hash("photo-2"), result.Files!.Single(f => f.Path == sameSize).Hash);
        // The unhashed file keeps an empty hash.
        Assert.Equal("", result.Files!.Single(f => f.Path.EndsWith("unique.png")).Hash);
    }

    [Fact]
    public async Task ModesKeepTheirGroups()
    {
        using var temp = new TempFolder();
        // p has copies in a and c, q in a and protected b, and r only in b.
        temp.Write(@"a\p1.jpg", "p"); temp.Write(@"a\p2.jpg", "p"); temp.Write(@"c\p3.jpg", "p");
        temp.Write(@"a\q.jpg", "qq"); temp.Write(@"b\q.jpg", "qq");
        temp.Write(@"b\r1.jpg", "rrr"); temp.Write(@"b\r2.jpg", "rrr");
        ScanSource[] sources = [new(temp.In("a")), new(temp.In("b"), Protected: true), new(temp.In("c"))];
        // Reduces each group to the first letter of its first file's name, sorted.
        async Task<string[]> Names(ScanMode mode) => (await Scan(mode, null, sources)).Groups.Select(g => Path.GetFileName(g.Files[0].Path)[..1]).Order().ToArray();
        Assert.Equal(["p", "q", "r"], await Names(ScanMode.WithinSources));
        // BetweenSources drops r because both its copies share one root.
        Assert.Equal(["p", "q"], await Names(ScanMode.BetweenSources));
        // AgainstReference keeps only q, the sole group mixing protected and unprotected files.
        Assert.Equal(["q"], await Names(ScanMode.AgainstReference));
    }

    [Fact]
    public async Task CriteriaSplitGroupsByName()
    {
        using var temp = new TempFolder();
        var a = temp.Write(@"a\x.jpg", "photo"); var b = temp.Write(@"b\X.jpg", "photo");
        temp.Write(@"b\other.jpg", "photo");
        // All three share content, but SameName pairs x with X ignoring case, leaving other.jpg
        // alone in a group of one, which is dropped.
        var result = await Scan(ScanMode.WithinSources, new ScanCriteria(SameName: true), new(temp.In("a")), new(temp.In("b")));
        Assert.Equal([a, b], Assert.Single(result.Groups).Files.Select(f => f.Path).Order());
    }

    [Fact]
    public async Task ScanReportsEachFileHashed()
    {
        using var temp = new TempFolder();
        // "diff" has the same 4-byte length as "same", so all three files are hashed.
        string[] paths = [temp.Write("1.jpg", "same"), temp.Write("2.jpg", "same"), temp.Write("3.jpg", "diff")];
        var advanced = new List<(string, int, int)>(); var streamed = new List<(string, double)>();
        await new DuplicateScanner().ScanAsync(new ScanOptions([new ScanSource(temp.Root)]), null, default,
            (p, n, total) => advanced.Add((p, n, total)), (p, f) => streamed.Add((p, f)));
        // The advancement callback counts 1 to 3 out of 3 candidates.
        Assert.Equal([1, 2, 3], advanced.Select(a => a.Item2));
        Assert.All(advanced, a => Assert.Equal(3, a.Item3));
        Assert.Equal(paths, advanced.Select(a => a.Item1).Order());
        // Every hashed file reports a streamed fraction of 1 at least once.
        Assert.Equal(paths, streamed.Where(s => s.Item2 == 1).Select(s => s.Item1).Distinct().Order());
    }

    [Fact]
    public async Task EnumerateAppliesFormatsSizesExclusionsAndProtection()
    {
        using var temp = new TempFolder();
        // deep.JPG shows that format matching ignores case and subfolders are scanned.
        var ok = temp.Write(@"a\ok.jpg", "12345"); var deep = temp.Write(@"a\sub\deep.JPG", "12345");
        // Lengths 20 and 1 fall outside 2 to 10, doc.png has the wrong format, and the skip folder
        // is excluded.
        temp.Write(@"a\big.jpg", new string('x', 20)); temp.Write(@"a\tiny.jpg", "1");
        temp.Write(@"a\doc.png", "12345"); temp.Write(@"a\skip\in.jpg", "12345");
        // Source b has no filters, so ref.jpg is found and marked protected.
        var reference = temp.Write(@"b\ref.jpg", "12345");
        var found = await new DuplicateScanner().EnumerateAsync(new ScanOptions([
            new(temp.In("a"), Formats: ["jpg"], MinBytes: 2, MaxBytes: 10, Exclusions: [temp.In(@"a\skip")]),
            new(temp.In("b"), Protected: true)]));
        Assert.Equal([ok, deep, reference], found.Files.Select(f => f.Path).Order());
        Assert.Equal([reference], found.Files.Where(f => f.Protected).Select(f => f.Path));
        // A minimum above the maximum is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new DuplicateScanner().EnumerateAsync(new ScanOptions([new(temp.In("a"), MinBytes: 5, MaxBytes: 2)])));
    }
}
