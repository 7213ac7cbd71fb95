using System.ComponentModel;

namespace PhotoDupeSearch.Core;

public sealed partial class DuplicateScanner
{
 private async Task<ScanResult> ScanInternal(ScanOptions options,IProgress<string>? progress,CancellationToken ct,Action<string,int,int>? advancement,Action<string,double>? streaming)
 {
  var enumeration=EnumerateInternal(options,progress,ct);
  var issues=enumeration.Issues.ToList();
  var files=enumeration.Files.ToArray();
  // Only a file whose length another file shares can have a duplicate, so no other file is read.
  var lengths=files.GroupBy(f=>f.Length).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
  var candidates=Enumerable.Range(0,files.Length).Where(i=>lengths.Contains(files[i].Length)).ToArray();
  for(int n=0;n<candidates.Length;n++)
  {
   var entry=files[candidates[n]];
   try
   {
    // The file must still be the one enumerated, so a file changed in between is not grouped.
    using var stream=NativeFile.Open(entry.Path);NativeFile.Validate(stream,entry);
    var hash=await NativeFile.Hash(stream,ct,streaming==null?null:fraction=>streaming(entry.Path,fraction));
    files[candidates[n]]=entry with{Hash=hash};
   }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is Win32Exception){issues.Add(entry.Path+": "+ex.Message);}
   advancement?.Invoke(entry.Path,n+1,candidates.Length);
  }
  // Enumeration leaves the hash empty, so only the files hashed above are grouped. Files of equal
  // length and hash join the first group whose first file the criteria match them with, or start
  // a group of their own.
  var criteria=options.Criteria??new ScanCriteria();
  var groups=new List<List<FileEntry>>();
  foreach(var same in files.Where(f=>f.Hash!="").GroupBy(f=>(f.Length,f.Hash)))
  {
   var local=new List<List<FileEntry>>();
   foreach(var file in same){var group=local.FirstOrDefault(g=>criteria.Matches(g[0],file));if(group==null)local.Add([file]);else group.Add(file);}
   groups.AddRange(local);
  }
  bool Kept(List<FileEntry> g)=>g.Count>1&&options.Mode switch
  {
   ScanMode.BetweenSources=>g.Select(f=>f.Root).Distinct(StringComparer.OrdinalIgnoreCase).Count()>1,
   ScanMode.AgainstReference=>g.Any(f=>f.Protected)&&g.Any(f=>!f.Protected),
   _=>true
  };
  return new ScanResult(groups.Where(Kept).Select(g=>new DuplicateGroup(g)).ToArray(),files.Length,issues,files);
 }
}
