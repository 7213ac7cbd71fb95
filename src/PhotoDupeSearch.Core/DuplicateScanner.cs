/*
 * Walks each selected source folder and builds the list of image files to compare, gathering
 * per-file and per-folder errors as messages instead of stopping. Each source is walked without
 * recursion, using an explicit stack of folders. Exclusions, attribute rules and junction rules
 * decide which folders are entered. A file is kept if its extension and size fit the source and
 * the scan criteria accept it. Files that share a volume and file index are kept only once, and
 * every path to them is checked for protection.
 */
namespace PhotoDupeSearch.Core;

public sealed partial class DuplicateScanner
{
 /// <summary>
 /// This is the default extension filter, used when a source gives no Formats; matching ignores
 /// case.
 /// </summary>
 private static readonly HashSet<string> Extensions=new(StringComparer.OrdinalIgnoreCase){".jpg",".jpeg",".png",".bmp",".gif",".tif",".tiff",".webp"};
 /// <summary>
 /// A file with any of these attribute bits set is skipped, in the same way as offline files.
 /// </summary>
 private const FileAttributes RecallAttributes=(FileAttributes)0x00440000;
 public Task<ScanResult> ScanAsync(ScanOptions options,IProgress<string>? progress=null,CancellationToken cancellationToken=default,Action<string,int,int>? advancement=null,Action<string,double>? streaming=null)
  => Task.Run(()=>ScanInternal(options,progress,cancellationToken,advancement,streaming),cancellationToken);
 /// <summary>
 /// The separator is appended so that a root of C:\Photos matches C:\Photos\a.jpg but not
 /// C:\PhotosOld\a.jpg.
 /// </summary>
 private static bool Under(string p,string root)=>p.Equals(root,StringComparison.OrdinalIgnoreCase)||p.StartsWith(root.TrimEnd('\\')+'\\',StringComparison.OrdinalIgnoreCase);
 public Task<FileEnumeration> EnumerateAsync(ScanOptions options,IProgress<string>? progress=null,CancellationToken cancellationToken=default)
  => Task.Run(()=>EnumerateInternal(options,progress,cancellationToken),cancellationToken);
 private FileEnumeration EnumerateInternal(ScanOptions options,IProgress<string>? progress,CancellationToken ct)
 {
  var criteria=options.Criteria??new ScanCriteria();criteria.Validate();
  var errors=new List<string>();
  var files=new List<FileEntry>();
  var identities=new HashSet<string>();
  // Full paths with trailing separators trimmed keep the Under prefix checks and the stored root
  // paths consistent.
  var selected=options.Sources.Select(s=>s with{Path=Path.TrimEndingDirectorySeparator(Path.GetFullPath(s.Path))}).ToArray();
  // The recycle staging root is always excluded, so files moved there are never scanned again.
  var exclusions=(options.Exclusions??[]).Append(RecyclePlanner.StagingRoot).Select(Path.GetFullPath).ToArray();
  foreach(var src in selected)
  {
   // A null MaxBytes means there is no upper bound.
   if(src.MinBytes<0||(src.MaxBytes!=null&&src.MaxBytes<src.MinBytes))throw new ArgumentException("Nieprawidłowy zakres rozmiaru plików.");
   // Formats such as "jpg" and " .PNG" both become ".jpg" and ".png"; ".*" accepts every
   // extension.
   var formats=src.Formats==null?Extensions:new HashSet<string>(src.Formats.Select(f=>"."+f.Trim().TrimStart('.')),StringComparer.OrdinalIgnoreCase);
   // A bare "." (length 1) is rejected, and so is any wildcard or path character outside the exact
   // ".*".
   if(formats.Any(f=>f!=".*"&&(f.Length<2||f.IndexOfAny(['/','\\','?','*',':'])>=0)))throw new ArgumentException("Filtr zawiera nieobsługiwany format.");
   var allExclusions=(src.Exclusions??[]).Select(Path.GetFullPath).Concat(exclusions).ToArray();
   var done=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var stack=new Stack<string>();stack.Push(src.Path);
   while(stack.TryPop(out string? dir))
   {
    ct.ThrowIfCancellationRequested();if(allExclusions.Any(e=>Under(dir,e)))continue;
    try
    {
     var a=File.GetAttributes(dir);
     if((criteria.SkipSystemFolders&&(a&FileAttributes.System)!=0)||(criteria.SkipHiddenFolders&&(a&FileAttributes.Hidden)!=0))continue;
     if((a&FileAttributes.ReparsePoint)!=0)
     {
      if(criteria.DontFollowJunctions){errors.Add("Pominięto dowiązanie: "+dir);continue;}
      // A junction is followed only when its target lies inside the same source root; dir then
      // becomes the target.
      var target=new DirectoryInfo(dir).ResolveLinkTarget(true)?.FullName;
      if(target==null||!Under(target,src.Path)){errors.Add("Pominięto dowiązanie poza zakresem: "+dir);continue;}dir=target;
     }
     // The visited set is keyed on the resolved path, so two junctions to one folder are walked
     // once; exclusions are checked again against the target.
     if(!done.Add(Path.GetFullPath(dir))||allExclusions.Any(e=>Under(dir,e)))continue;
     foreach(var path in Directory.EnumerateFiles(dir))
     {
      ct.ThrowIfCancellationRequested();if(!formats.Contains(".*")&&!formats.Contains(Path.GetExtension(path)))continue;
      if(allExclusions.Any(e=>Under(path,e)))continue;
      try
      {
       var attributes=File.GetAttributes(path);
       if((attributes&(FileAttributes.ReparsePoint|FileAttributes.Offline))!=0||(attributes&RecallAttributes)!=0)
       {errors.Add("Pominięto plik niedostępny lokalnie lub dowiązanie: "+path);continue;}
       // Stat reads the length, write time and volume-plus-index identity from the open handle.
       using var stream=NativeFile.Open(path);var st=NativeFile.Stat(stream);
       if(st.Length<src.MinBytes||(src.MaxBytes!=null&&st.Length>src.MaxBytes))continue;
       // If this identity was seen before, through a hard link or overlapping sources, the earlier
       // entry is marked protected when this path is protected.
       if(!identities.Add(st.Id)){if(selected.Any(t=>t.Protected&&Under(path,t.Path))){int p=files.FindIndex(e=>e.Identity==st.Id);if(p>=0)files[p]=files[p] with{Protected=true};}continue;}
       var entry=new FileEntry(path,src.Path,st.Length,st.Write,st.Id,"",selected.Any(t=>t.Protected&&Under(path,t.Path)),File.GetCreationTimeUtc(path));
       // The identity is registered before this filter runs, so a rejected file's other paths are
       // also dropped.
       if(criteria.Includes(entry))files.Add(entry);
      }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is System.ComponentModel.Win32Exception){errors.Add(path+": "+ex.Message);}
     }
     // Children are pushed after the files are read; the last child enumerated is walked first.
     if(src.Recursive)foreach(var child in Directory.EnumerateDirectories(dir))stack.Push(child);
     progress?.Report($"Odnaleziono {files.Count:N0} plików");
    }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){errors.Add(dir+": "+ex.Message);}
   }
  }
  return new FileEnumeration(files,errors);
 }
}
