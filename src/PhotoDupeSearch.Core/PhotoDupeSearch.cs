/*
 * Plans copy or move operations for files picked from duplicate groups. A plan is refused if a
 * source folder and a destination overlap or if a group would be left with no kept copy, and name
 * clashes are resolved into unique targets. The journal writes one JSON object per line,
 * serializing its writes through a semaphore and forcing each one to disk. Helpers check a file
 * for NTFS alternate data streams through kernel32 and hold handles on every ancestor directory of
 * given paths, which can later be looked up by a file's parent folder.
 */
using System.Buffers.Binary;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace PhotoDupeSearch.Core;
public sealed record OperationPlan(IReadOnlyList<PlannedOperation> Items, IReadOnlyList<string> Warnings);
public sealed record OperationEvent(Guid OperationId,string State,string Source,string? Destination,string? Hash,DateTime TimestampUtc,string? Error=null,PlannedOperation? Plan=null);
public sealed record OperationReceipt(PlannedOperation Operation,string State,string? Error=null);
public sealed class JsonOperationJournal(string path):IOperationJournal{
 /// <summary>
 /// Serializes appends made through this instance, so concurrent callers never interleave partial
 /// lines.
 /// </summary>
 private readonly SemaphoreSlim gate = new(1,1);
 public async Task AppendAsync(OperationEvent entry,CancellationToken cancellationToken=default){
  await gate.WaitAsync(cancellationToken); 
  try{
   // Recreating the folder on every append lets the journal keep working if its directory is
   // removed between calls.
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
   // FileShare.Read lets readers follow the journal while it is being written, but a second writer
   // cannot open the file at the same moment.
   await using var f=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough);
   var body=System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry)+"\n");
   // Flush(true) pushes OS buffers to the device, so an event that has been appended survives a
   // crash.
   await f.WriteAsync(body,cancellationToken); f.Flush(true);
  }finally{gate.Release();}
}}
public static class OperationPlanner
{
    /// <summary>
    /// True when both full paths are equal or one lies under the other, ignoring case. "C:\Foto"
    /// and "C:\Foto\2020" overlap, but "C:\Foto2" does not, because a separator is appended before
    /// the prefix test. TrimEnd keeps a drive root such as "C:\" from gaining a double separator.
    /// </summary>
    public static bool Overlap(string a, string b)
    {
        a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a));
        b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b));
        return a.Equals(b, StringComparison.OrdinalIgnoreCase) ||
               a.StartsWith(b.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ||
               b.StartsWith(a.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="sourceDestinations">
    /// Optional source-root → exact destination map. It preserves independent
    /// per-root destinations without encoding another filesystem root into one path.
    /// </param>
    public static OperationPlan Create(IEnumerable<FileEntry> selected,
        IEnumerable<DuplicateGroup> groups,
        string destination,
        FileAction action,
        ConflictPolicy conflict = ConflictPolicy.UniqueName,
        TargetLayout layout = TargetLayout.Flat,
        IReadOnlyDictionary<string, string>? sourceDestinations = null,
        string? sessionName = null)
    {
        if (action != FileAction.Copy && action != FileAction.Move)
            throw new ArgumentException("Użyj osobnego planu usuwania do Kosza.");
        destination = Path.GetFullPath(destination);
        // A file selected twice yields a single operation.
        var chosen = selected.DistinctBy(e => e.Identity).ToArray();
        var ids = chosen.Select(e => e.Identity).ToHashSet();
        var list = groups.ToArray();
        // Roots come from every group, not only from selected files, so the destination must stay
        // clear of all scanned sources.
        var allSources = list.SelectMany(g => g.Files).Select(f => f.Root).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (allSources.Any(r => destination.Equals(r, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || r.StartsWith(destination.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Cel i źródła nie mogą się pokrywać ani zawierać wzajemnie.");
        if (!Enum.IsDefined(layout)) throw new ArgumentException("Nieznany układ katalogu docelowego.");
        // Keys are normalized so that the lookup per file matches whatever separator or relative
        // form the caller used.
        var mappedDestinations = (sourceDestinations ?? new Dictionary<string, string>())
            .ToDictionary(x => Path.TrimEndingDirectorySeparator(Path.GetFullPath(x.Key)), x => Path.GetFullPath(x.Value), StringComparer.OrdinalIgnoreCase);
        foreach (var targetRoot in mappedDestinations.Values)
            if (allSources.Any(r => Overlap(targetRoot, r))) throw new InvalidOperationException("Przypisany cel pokrywa się z katalogiem źródłowym.");
        // The default name combines a UTC timestamp with the first 8 hex digits of a new GUID. It
        // is validated only when the SessionGroup layout will turn it into a folder.
        var session = sessionName ?? $"sesja-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";
        if (layout == TargetLayout.SessionGroup &&
            (string.IsNullOrWhiteSpace(session) || session is "." or ".." || session.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new ArgumentException("Nieprawidłowa nazwa sesji.");
        var ops = new List<PlannedOperation>(); var warns = new List<string>(); var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var file in chosen)
        {
            if (file.Protected) throw new InvalidOperationException("Plik chroniony: " + file.Path);
            // A file belonging to no supplied group cannot be planned.
            var group = list.FirstOrDefault(g => g.Files.Any(e => e.Identity == file.Identity)) ?? throw new InvalidOperationException("Brak potwierdzonej grupy.");
            // The kept copy is the first group member that is not selected. In a group of three
            // with two selected, the unselected one is retained. If all three are selected,
            // planning fails.
            var retained = group.Files.FirstOrDefault(e => !ids.Contains(e.Identity)) ?? throw new InvalidOperationException("Należy zachować przynajmniej jedną kopię w każdej grupie.");
            if (destination.Equals(file.Root, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(file.Root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Cel musi znajdować się poza katalogiem źródłowym.");
            // A per-root mapping overrides the shared destination for files under that source
            // root.
            var root = mappedDestinations.GetValueOrDefault(Path.TrimEndingDirectorySeparator(Path.GetFullPath(file.Root)), destination);
            var relative = Path.GetRelativePath(file.Root, file.Path);
            // A file whose path resolves outside its declared root (for example "..\x.jpg") is
            // rejected so the target cannot escape the destination.
            if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidOperationException("Plik leży poza zadeklarowanym źródłem.");
            // PreserveRelative mirrors the source subfolders. SessionGroup puts the third group's
            // files under "<root>\<session>\grupa-0003", using the group's index plus one in four
            // digits.
            var directory = layout switch
            {
                TargetLayout.PreserveRelative => Path.GetDirectoryName(Path.Combine(root, relative))!,
                TargetLayout.SessionGroup => Path.Combine(root, session, $"grupa-{Array.IndexOf(list, group) + 1:D4}"),
                _ => root
            };
            var target = Path.Combine(directory, Path.GetFileName(file.Path));
            // Targets already chosen earlier in this plan count as conflicts, so two selected
            // files with the same name never share a target even though neither exists on disk
            // yet.
            if (File.Exists(target) || Directory.Exists(target) || resolved.Contains(target))
            {
                if (conflict == ConflictPolicy.Skip) { warns.Add("Pominięto konflikt: " + target); continue; }
                if (conflict == ConflictPolicy.Ask) throw new InvalidOperationException("Konflikt wymaga rozstrzygnięcia: " + target);
                // UniqueName tries "IMG.jpg" → "IMG (2).jpg" → "IMG (3).jpg" until a free name is
                // found.
                var name = Path.GetFileNameWithoutExtension(target); var extension = Path.GetExtension(target); int i = 2;
                do { target = Path.Combine(directory, $"{name} ({i++}){extension}"); } while (File.Exists(target) || Directory.Exists(target) || resolved.Contains(target));
            }
            resolved.Add(target);
            ops.Add(new(Guid.NewGuid(), file, retained, target, action, "Wybrana dodatkowa kopia; zweryfikowana kopia pozostaje: " + retained.Path));
        }
        return new(ops, warns);
    }
}
static class AlternateStreams
{
    /// <summary>
    /// Matches the layout of WIN32_FIND_STREAM_DATA: a 64-bit stream size followed by a fixed
    /// 296-character name buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StreamData { public long Size; [MarshalAs(UnmanagedType.ByValTStr, SizeConst=296)] public string Name; }
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr FindFirstStreamW(string path,int level,out StreamData data,uint flags);
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool FindNextStreamW(IntPtr handle,out StreamData data);
    [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr handle);
    public static bool HasAlternateStreams(string path)
    {
        // Level 0 requests standard stream information. An invalid handle with ERROR_HANDLE_EOF
        // means the file reports no streams.
        var h = FindFirstStreamW(NativeFile.ExtendedPath(path), 0, out var data, 0);
        if (h == new IntPtr(-1))
        {
            int e = Marshal.GetLastWin32Error();
            if (e == 38) return false; // ERROR_HANDLE_EOF: file has no streams
            throw new Win32Exception(e);
        }
        try
        {
            // "::$DATA" is the unnamed main stream, so any other name means an alternate stream
            // exists and the scan stops early.
            do { if (data.Name != "::$DATA") return true; } while (FindNextStreamW(h, out data));
            // Loop exit is normal only after ERROR_HANDLE_EOF.
            int e = Marshal.GetLastWin32Error();
            if (e != 38) throw new Win32Exception(e);
            return false;
        }
        finally { FindClose(h); }
    }
}
sealed class DirectoryLocks:IDisposable{
    private readonly List<IDisposable> locks=[]; private readonly Dictionary<string,SafeFileHandle> handles=new(StringComparer.OrdinalIgnoreCase);
    public SafeFileHandle GetParent(string path)=>handles[Path.GetDirectoryName(Path.GetFullPath(path))!];
    /// <summary>
    /// Collects every ancestor directory of each path, then locks them from the shortest path
    /// downward. If any lock fails, the handles already taken are released before rethrowing.
    /// GetParent works only for directories gathered here and throws for any other path.
    /// </summary>
    public DirectoryLocks(params string[] paths){try{var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var p in paths)for(var d=Path.GetDirectoryName(Path.GetFullPath(p));d is not null;d=Path.GetDirectoryName(d))set.Add(d);foreach(var dir in set.OrderBy(p=>p.Length)){var h=NativeFile.LockDirectory(dir);locks.Add(h);handles.Add(dir,h);}}catch{Dispose();throw;}}
    /// <summary>
    /// Releases the locks in reverse order of acquisition, from the deepest directory up to the
    /// root.
    /// </summary>
    public void Dispose(){for(int i=locks.Count-1;i>=0;i--)locks[i].Dispose();locks.Clear();}
}
