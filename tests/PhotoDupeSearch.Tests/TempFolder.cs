using System.Security.Cryptography;
using System.Text;
using PhotoDupeSearch.Core;

// Tests that execute plans must not overlap: the code runs one plan at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoDupeSearch.Tests;

/// <summary>
/// A fresh folder under the temporary folder (drive C: under Wine) or under another drive,
/// removed afterwards.
/// </summary>
sealed class TempFolder : IDisposable
{
    public string Root { get; }
    public TempFolder(string? parent = null) => Directory.CreateDirectory(Root = Path.Combine(parent ?? Path.GetTempPath(), "pds-" + Guid.NewGuid().ToString("N")[..8]));
    public string In(string relative) => Path.Combine(Root, relative);
    public string Write(string relative, string content)
    {
        var path = In(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    public static string Hash(string content) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    /// <summary>
    /// Writes each name as a\NAME's file name and as b\NAME, both holding the name as content, scans
    /// a and b, and returns the groups in the order of the names.
    /// </summary>
    public async Task<DuplicateGroup[]> Duplicates(params string[] names)
    {
        foreach (var name in names) { Write(Path.Combine("a", Path.GetFileName(name)), name); Write(Path.Combine("b", name), name); }
        var result = await new DuplicateScanner().ScanAsync(new ScanOptions([new ScanSource(In("a")), new ScanSource(In("b"))]));
        return names.Select(n => result.Groups.Single(g => g.Files[0].Hash == Hash(n))).ToArray();
    }
    public static FileEntry Extra(DuplicateGroup group) => group.Files.Single(f => f.Root.EndsWith(@"\b"));
    public static FileEntry Kept(DuplicateGroup group) => group.Files.Single(f => f.Root.EndsWith(@"\a"));
}
