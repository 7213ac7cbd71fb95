/*
 * Wraps Win32 and NT file calls that work on open handles rather than on path strings. Open gives
 * the scanner a handle, and Stat derives the identity, size and write time from it. Later on,
 * Validate compares a fresh Stat against the stored FileEntry before Hash, Equal, RenameByHandle
 * or DeleteByHandle act on that same handle. Paths are turned into extended form before
 * CreateFile. Failed calls throw Win32Exception with the last error code.
 */
using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PhotoDupeSearch.Core;

internal static class NativeFile
{
 [StructLayout(LayoutKind.Sequential)] internal struct Info
 { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write; public uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow; }
 [StructLayout(LayoutKind.Sequential)] private struct BasicInfo { public long Creation,Access,Write,Change; public uint Attributes; }
 [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out Info info);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
 [DllImport("kernel32.dll",SetLastError=true)] private static extern bool SetFileInformationByHandle(SafeFileHandle h,int cls,IntPtr data,uint size);
 [DllImport("ntdll.dll")] private static extern int NtSetInformationFile(SafeFileHandle file,IntPtr io,IntPtr data,uint size,int cls);
 [DllImport("ntdll.dll")] private static extern uint RtlNtStatusToDosError(int status);
 /// <summary>
 /// C:\a becomes \\?\C:\a and \\srv\s\a becomes \\?\UNC\srv\s\a; a path that already has the prefix
 /// is returned unchanged.
 /// </summary>
 public static string ExtendedPath(string path){ path=Path.GetFullPath(path); return path.StartsWith(@"\\?\")?path:path.StartsWith(@"\\")?@"\\?\UNC\"+path[2..]:@"\\?\"+path; }
 /// <summary>
 /// After opening, the handle's attributes are checked, and a directory that is a reparse point is
 /// refused; the caller owns and disposes the returned handle.
 /// </summary>
 public static SafeFileHandle LockDirectory(string path)
 { var h=CreateFile(ExtendedPath(path),0x80000000,3,IntPtr.Zero,3,0x02000000|0x00200000,IntPtr.Zero); if(h.IsInvalid){h.Dispose();throw new Win32Exception(Marshal.GetLastWin32Error(),path);}
   if(!GetFileInformationByHandle(h,out var i)||(i.Attributes&(uint)FileAttributes.ReparsePoint)!=0){h.Dispose();throw new IOException("Niedostępny katalog lub punkt ponownej analizy: "+path);} return h; }
 public static FileStream Open(string path,bool modify=false)
 { const uint deleteAccess=0x00010000u;
   // The delete right is requested only when modify is true, but the FileStream is read-only in
   // both cases.
   var h=CreateFile(ExtendedPath(path),0x80000000u|(modify?deleteAccess:0),1,IntPtr.Zero,3,0x00200000|0x08000000,IntPtr.Zero);
   if(h.IsInvalid){h.Dispose();throw new Win32Exception(Marshal.GetLastWin32Error(),path);} return new FileStream(h,FileAccess.Read,131072,false);
 }
 public static FileStream CreateTemporary(string path)
 { var h=CreateFile(ExtendedPath(path),0xC0010000,0,IntPtr.Zero,1,0x80000000,IntPtr.Zero);if(h.IsInvalid){h.Dispose();throw new Win32Exception(Marshal.GetLastWin32Error(),path);}
   return new FileStream(h,FileAccess.ReadWrite,131072,false); }
 /// <summary>
 /// The uint casts stop a low half with its top bit set from sign-extending over the high half.
 /// </summary>
 private static long TimeValue(System.Runtime.InteropServices.ComTypes.FILETIME value) => ((long)(uint)value.dwHighDateTime<<32)|(uint)value.dwLowDateTime;
 public static void CopyBasicMetadata(FileStream source,FileStream target)
 { if(!GetFileInformationByHandle(source.SafeFileHandle,out var info))throw new Win32Exception(Marshal.GetLastWin32Error());
   // Change is left at zero rather than copied; the three times and the attributes come from the
   // source handle.
   var basic=new BasicInfo{Creation=TimeValue(info.Creation),Access=TimeValue(info.Access),Write=TimeValue(info.Write),Change=0,Attributes=info.Attributes};
   int size=Marshal.SizeOf<BasicInfo>();IntPtr p=Marshal.AllocHGlobal(size);
   try{ Marshal.StructureToPtr(basic,p,false); if(!SetFileInformationByHandle(target.SafeFileHandle,0,p,(uint)size))throw new Win32Exception(Marshal.GetLastWin32Error()); }
   finally{Marshal.FreeHGlobal(p);}
 }
 public static (string Id,long Length,DateTime Write,uint Attributes) Stat(FileStream f)
 { if(!GetFileInformationByHandle(f.SafeFileHandle,out var i))throw new Win32Exception(Marshal.GetLastWin32Error());
   long ft=((long)(uint)i.Write.dwHighDateTime<<32)|(uint)i.Write.dwLowDateTime;
   // The identity is the volume serial, a colon and the 64-bit file index, all in hex, e.g.
   // 0000ABCD:0000000100000002.
   return ($"{i.Volume:X8}:{i.IndexHigh:X8}{i.IndexLow:X8}",((long)i.SizeHigh<<32)|i.SizeLow,DateTime.FromFileTimeUtc(ft),i.Attributes);
 }
 public static void RenameByHandle(FileStream f,string destination,SafeFileHandle? directory=null)
 {
  // With a directory handle the new name is relative to that folder and must be a bare file name;
  // without one a full native object path (\??\C:\... or \??\UNC\...) is required.
  byte[] name=System.Text.Encoding.Unicode.GetBytes(directory==null?@"\??\"+ExtendedPath(destination)[4..]:Path.GetFileName(destination));
  // The header is zeroed so that every field not written below stays zero. On 64-bit the handle
  // goes at byte 8, the length at 16 and the name at 20. For "a.jpg" (10 bytes) the buffer is 30
  // bytes.
  int offset=IntPtr.Size==8?20:12,size=offset+name.Length;IntPtr buffer=Marshal.AllocHGlobal(size);
  try{
   for(int i=0;i<offset;i++)Marshal.WriteByte(buffer,i,0);
   if(directory!=null)Marshal.WriteIntPtr(buffer,IntPtr.Size==8?8:4,directory.DangerousGetHandle());
   Marshal.WriteInt32(buffer,offset-4,name.Length);Marshal.Copy(name,0,buffer+offset,name.Length);
   IntPtr status=Marshal.AllocHGlobal(IntPtr.Size*2);
   try{int result=NtSetInformationFile(f.SafeFileHandle,status,buffer,(uint)size,10);if(result<0)throw new Win32Exception((int)RtlNtStatusToDosError(result));}
   finally{Marshal.FreeHGlobal(status);}
  }finally{Marshal.FreeHGlobal(buffer);}
 }
 /// <summary>
 /// This relies on the handle carrying the delete right that Open adds when modify is true; it
 /// writes the single flag value 1.
 /// </summary>
 public static void DeleteByHandle(FileStream f)
 { IntPtr p=Marshal.AllocHGlobal(4);
   try{Marshal.WriteInt32(p,1);if(!SetFileInformationByHandle(f.SafeFileHandle,4,p,4))throw new Win32Exception(Marshal.GetLastWin32Error());}
   finally{Marshal.FreeHGlobal(p);} }
 /// <summary>
 /// The position is reset to zero because the same stream may already have been read by Equal or by
 /// an earlier hash.
 /// </summary>
 public static async Task<string> Hash(FileStream f,CancellationToken ct,Action<double>? progress=null)
 { f.Position=0;
   if(progress==null)return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f,ct));
   using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
   byte[] buffer=ArrayPool<byte>.Shared.Rent(131072);long read=0,length=f.Length;
   // An empty file reports 1 straight away rather than dividing by zero.
   try{int n;while((n=await f.ReadAsync(buffer.AsMemory(0,131072),ct))!=0){hash.AppendData(buffer,0,n);read+=n;progress(length==0?1:(double)read/length);}
    ct.ThrowIfCancellationRequested();progress(1);return Convert.ToHexString(hash.GetHashAndReset());}
   finally{ArrayPool<byte>.Shared.Return(buffer);}
 }
 public static async Task<bool> Equal(FileStream a,FileStream b,CancellationToken ct,Action<double>? progress=null)
 { if(a.Length!=b.Length)return false;
   a.Position=b.Position=0;byte[] x=new byte[131072],y=new byte[131072];int n;
   do
   {
    n=await a.ReadAsync(x.AsMemory(),ct);
    // When a is exhausted, b must also return no bytes for the files to be equal.
    if(n==0)return await b.ReadAsync(y.AsMemory(0,1),ct)==0;
    // Reads from b repeat until n bytes are filled, because one read may return fewer bytes than
    // asked.
    for(int m=0;m<n;){int h=await b.ReadAsync(y.AsMemory(m,n-m),ct);if(h==0)return false;m+=h;}
    progress?.Invoke(a.Length==0?1:(double)a.Position/a.Length);
   }while(x.AsSpan(0,n).SequenceEqual(y.AsSpan(0,n)));return false;
 }
 /// <summary>
 /// A mismatch in identity, length or write time since enumeration means the file is not the one
 /// that was scanned.
 /// </summary>
 public static void Validate(FileStream f,FileEntry e){var st=Stat(f);if(st.Id!=e.Identity||st.Length!=e.Length||st.Write!=e.LastWriteUtc)throw new IOException("Plik zmienił się od skanowania: "+e.Path);
  if((st.Attributes&(uint)FileAttributes.ReparsePoint)!=0)throw new IOException("Punkt ponownej analizy: "+e.Path);}
}
