/*
 * Copies a file's NTFS backup streams with verification, and sends files to the Recycle Bin.
 * StreamBackup walks a file with BackupRead and can mirror every record it reads into a second
 * file with BackupWrite. It reduces all streams to one SHA-256 digest, which CopyVerified uses to
 * check that a copy matches its source. WindowsRecycleBin runs one shell delete on its own STA
 * thread. There, a progress sink vetoes any step other than recycling the expected file, and it
 * reports where the item ended up. Failures in both classes surface as IOException.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PhotoDupeSearch.Core;

static class StreamBackup {
    /// <summary>
    /// BackupRead and BackupWrite track their place in the opaque context passed by ref. The same
    /// variable must be reused for every call on one file, then released by a final call with abort
    /// set to true.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool BackupRead(Microsoft.Win32.SafeHandles.SafeFileHandle h, byte[] b, uint n, out uint done, bool abort, bool security, ref nint context);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool BackupWrite(Microsoft.Win32.SafeHandles.SafeFileHandle h, byte[] b, uint n, out uint done, bool abort, bool security, ref nint context);
    /// <summary>
    /// Returns a digest of every stream in source. When target is given, each header, name and data
    /// block is also written there in the same order it was read, so the copy is built in one pass.
    /// Throws on cancellation, on an unsupported or malformed record, on more than 1024 streams, or
    /// on a repeated stream.
    /// </summary>
    public static string Read(FileStream source, CancellationToken ct, FileStream? target = null) {
        source.Position = 0;
        // Both contexts start at zero; the first BackupRead or BackupWrite call fills them in.
        nint read = IntPtr.Zero, write = IntPtr.Zero;
        // Ordinal sorting makes the final digest depend only on stream labels and contents, not on
        // the order BackupRead returns them or on culture.
        var streams = new SortedDictionary<string,string>(StringComparer.Ordinal);
        var buffer = new byte[128*1024];
        try {
            int count = 0;
            while (true) {
                var header = new byte[20];
                // Only this header read passes eof=true, so a zero-byte result here is the normal
                // end of the stream list; any other short read throws inside Backup.
                if (Backup(header,20,true)==0) break;
                // The check runs before a record is processed, so at most 1024 streams are
                // accepted and the 1025th header throws.
                if (count>=1024) throw new IOException("Zbyt wiele strumieni NTFS.");
                // The 20-byte header holds the stream type at offset 0, the data length at offset
                // 8 and the name size in bytes at offset 16.
                uint type = BitConverter.ToUInt32(header); long length = BitConverter.ToInt64(header,8);
                uint n=BitConverter.ToUInt32(header,16);
                if (type is not 1 and not 4) throw new IOException("Nieobsługiwany typ metadanych NTFS. Pozostawiono źródło.");
                // The name is UTF-16, so its byte count must be even; 65536 caps the allocation
                // made from an untrusted size.
                if (length<0 || n>65536 || n%2!=0) throw new IOException("Nieprawidłowy strumień NTFS.");
                var name=new byte[n]; if(name.Length!=0) Backup(name,name.Length);
                // An unnamed stream of type 1 gets the label "1:", while named streams add their
                // decoded name, keeping alternate streams apart.
                string label=type+":"+System.Text.Encoding.Unicode.GetString(name);
                // The header and name are written to the target before any data bytes, matching
                // the record layout BackupWrite expects.
                Store(header,20); if(name.Length!=0) Store(name,name.Length);
                using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                long remaining=length;
                // The data is read in chunks of at most 128 KiB, each written and hashed as it
                // arrives. For example, a 300 KiB stream goes through as 128, 128 and 44 KiB.
                while(remaining>0){int part=(int)Math.Min(buffer.Length,remaining);Backup(buffer,part);Store(buffer,part);hash.AppendData(buffer,0,part);remaining-=part;}
                // Each entry maps a label to "length:hash", so a size change alters the digest
                // even when the hash input matches.
                if(!streams.TryAdd(label,length+":"+Convert.ToHexString(hash.GetHashAndReset()))) throw new IOException("Powtórzony strumień NTFS.");
                count++;
            }
            // The flush happens only after every stream has been written, so a half-copied target
            // is never flushed as complete.
            target?.Flush(flushToDisk:true);
            // Entries are joined as "label=length:hash" lines with "\n" in key order, then hashed
            // as UTF-8. For one 10-byte unnamed stream, the input is the single line "1:=10:"
            // followed by that stream's uppercase hex hash.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n",streams.Select(x=>x.Key+"="+x.Value)))));
        } finally {
            // These abort calls release both backup contexts whether the loop finished or threw.
            BackupRead(source.SafeFileHandle,Array.Empty<byte>(),0,out _,true,false,ref read);
            if(target!=null)BackupWrite(target.SafeFileHandle,Array.Empty<byte>(),0,out _,true,false,ref write);
        }
        // Checks cancellation before each read. A failed call becomes a Win32Exception, and a read
        // returning fewer bytes than asked throws, except for the zero-byte header read at the
        // end.
        int Backup(byte[] bytes,int count,bool eof=false){ct.ThrowIfCancellationRequested();uint done; if(!BackupRead(source.SafeFileHandle,bytes,(uint)count,out done,false,false,ref read)) throw new Win32Exception(Marshal.GetLastWin32Error()); if(done==0&&eof)return 0; if(done!=count)throw new IOException("Niepełny strumień kopii zapasowej.");return(int)done;}
        // Does nothing when there is no target. A failed call or a partial write throws, with the
        // last Win32 error as inner exception.
        void Store(byte[] bytes,int count){if(target==null)return;uint done;if(!BackupWrite(target.SafeFileHandle,bytes,(uint)count,out done,false,false,ref write)||done!=count)throw new IOException("Nie udało się zachować strumieni NTFS.",new Win32Exception(Marshal.GetLastWin32Error()));}
    }
    /// <summary>
    /// The copy pass must run first. The target is then reread on its own, and the source is read
    /// once more, so a mismatch in the copy or a change to the source during copying both throw.
    /// </summary>
    public static string CopyVerified(FileStream source,FileStream target,CancellationToken ct){string h=Read(source,ct,target);if(Read(target,ct)!=h||Read(source,ct)!=h)throw new IOException("Weryfikacja wszystkich strumieni NTFS nie powiodła się.");return h;}
}

static class WindowsRecycleBin {
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern int SHCreateItemFromParsingName(string path,nint context,ref Guid iid,out IShellItem item);
    /// <summary>
    /// COM calls these members by slot position, so the declaration order of this and the other
    /// imported interfaces must not change.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem {
        void BindToHandler(nint context,ref Guid bhid,ref Guid iid,out nint result);void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind,out nint name);void GetAttributes(uint mask,out uint attributes);void Compare(IShellItem other,uint hint,out int order);
    }
    [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOperation {
        void Advise(IProgressSink sink,out uint cookie);void Unadvise(uint cookie);void SetOperationFlags(uint flags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);void SetProgressDialog(nint dialog);void SetProperties(nint properties);void SetOwnerWindow(uint hwnd);
        void ApplyPropertiesToItem(IShellItem item);void ApplyPropertiesToItems(nint items);
        void RenameItem(IShellItem item,[MarshalAs(UnmanagedType.LPWStr)] string name,IProgressSink sink);
        void RenameItems(nint items,[MarshalAs(UnmanagedType.LPWStr)] string name);
        void MoveItem(IShellItem item,IShellItem destination,[MarshalAs(UnmanagedType.LPWStr)] string name,IProgressSink sink);
        void MoveItems(nint items,IShellItem destination);
        void CopyItem(IShellItem item,IShellItem destination,[MarshalAs(UnmanagedType.LPWStr)] string name,IProgressSink sink);
        void CopyItems(nint items,IShellItem destination);
        void DeleteItem(IShellItem item,IProgressSink sink);
        void DeleteItems(nint items);
        void NewItem(IShellItem destination,uint attributes,[MarshalAs(UnmanagedType.LPWStr)] string name,[MarshalAs(UnmanagedType.LPWStr)] string template,IProgressSink sink);
        void PerformOperations();
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    /// <summary>
    /// PreserveSig lets each method return its HRESULT directly to the shell; a negative value from
    /// a Pre method vetoes that step.
    /// </summary>
    [ComVisible(true), Guid("04B0F1A7-9490-44BC-96E1-4296A31252E2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IProgressSink {
        [PreserveSig]int StartOperations();
        [PreserveSig]int FinishOperations(int result);
        [PreserveSig]int PreRenameItem(uint flags,nint item,[MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig]int PostRenameItem(uint flags,nint item,[MarshalAs(UnmanagedType.LPWStr)] string name,int result,nint created);
        [PreserveSig]int PreMoveItem(uint flags,nint item,nint destination,[MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig]int PostMoveItem(uint flags,nint item,nint destination,[MarshalAs(UnmanagedType.LPWStr)] string name,int result,nint created);
        [PreserveSig]int PreCopyItem(uint flags,nint item,nint destination,[MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig]int PostCopyItem(uint flags,nint item,nint destination,[MarshalAs(UnmanagedType.LPWStr)] string name,int result,nint created);
        [PreserveSig]int PreDeleteItem(uint flags,nint item);
        [PreserveSig]int PostDeleteItem(uint flags,nint item,int result,nint created);
        [PreserveSig]int PreNewItem(uint flags,nint destination,[MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig]int PostNewItem(uint flags,nint destination,[MarshalAs(UnmanagedType.LPWStr)] string name,[MarshalAs(UnmanagedType.LPWStr)] string template,uint attributes,int result,nint created);
        [PreserveSig]int UpdateProgress(uint total,uint completed);
        [PreserveSig]int ResetTimer();[PreserveSig]int PauseTimer();[PreserveSig]int ResumeTimer();
    }
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class Sink:IProgressSink {
        /// <summary>
        /// Destination stays null until a successful PostDeleteItem supplies the new item's name;
        /// Error holds the HRESULT from the delete step.
        /// </summary>
        readonly string path,identity;public string? Destination{get;private set;}public int Error{get;private set;}
        public Sink(string path,string identity){this.path=path;this.identity=identity;}
        public int PreDeleteItem(uint flags,nint item){
            // The delete goes ahead only if flag 0x80 is set and the file at path still reports
            // the identity given to the constructor. Any other case, including an exception while
            // opening or reading it, returns the failure code 0x80004004.
            try{if((flags&0x80u)==0)return unchecked((int)0x80004004);using var source=NativeFile.Open(path,false);return NativeFile.Stat(source).Id==identity?0:unchecked((int)0x80004004);}
            catch{return unchecked((int)0x80004004);}
        }
        public int PostDeleteItem(uint flags,nint item,int result,nint created){
            // Error keeps the shell's result. The new location is read only when the delete
            // succeeded and the shell passed a created item.
            Error=result;if(result>=0&&created!=IntPtr.Zero){
                IShellItem? shell=null;nint name=IntPtr.Zero;
                try{shell=(IShellItem)Marshal.GetObjectForIUnknown(created);shell.GetDisplayName(0x80058000,out name);Destination=Marshal.PtrToStringUni(name);}
                catch{Error=unchecked((int)0x80004005);}finally{if(name!=IntPtr.Zero)Marshal.FreeCoTaskMem(name);if(shell!=null)Marshal.ReleaseComObject(shell);}
            }
            // Always returns success; RecycleAsync judges the outcome afterwards from Error and
            // Destination.
            return 0;
        }
        public int StartOperations()=>0; public int FinishOperations(int result)=>0;
        /// <summary>
        /// Rename, move, copy and new-item steps are all vetoed, so the operation can only delete.
        /// </summary>
        public int PreRenameItem(uint f,nint i,string n)=>unchecked((int)0x80004004); public int PostRenameItem(uint f,nint i,string n,int r,nint c)=>0;
        public int PreMoveItem(uint f,nint i,nint d,string n)=>unchecked((int)0x80004004); public int PostMoveItem(uint f,nint i,nint d,string n,int r,nint c)=>0;
        public int PreCopyItem(uint f,nint i,nint d,string n)=>unchecked((int)0x80004004); public int PostCopyItem(uint f,nint i,nint d,string n,int r,nint c)=>0;
        public int PreNewItem(uint f,nint d,string n)=>unchecked((int)0x80004004); public int PostNewItem(uint f,nint d,string n,string t,uint a,int r,nint c)=>0;
        public int UpdateProgress(uint t,uint c)=>0;public int ResetTimer()=>0;public int PauseTimer()=>0;public int ResumeTimer()=>0;
    }

    /// <summary>
    /// Resolves to the item's new location reported by the shell. Faults with IOException if setup
    /// fails, the operation is aborted, the sink saw an error, or no location was reported.
    /// </summary>
    public static Task<string> RecycleAsync(string path,string expectedIdentity){
        // Continuations run off the STA thread, so awaiting code never executes on it.
        var completion=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(()=>{IFileOperation? operation=null;IShellItem? item=null;
            try{
                operation=(IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("3AD05575-8857-4850-9277-11B85BDB8E09"))!)!;
                var iid=typeof(IShellItem).GUID;Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path,IntPtr.Zero,ref iid,out item));
                operation.SetOperationFlags(0x20180414);
                var sink=new Sink(path,expectedIdentity);
                // The delete is only queued by DeleteItem; PerformOperations runs it and the sink
                // callbacks, and only then is the abort state meaningful.
                operation.DeleteItem(item,sink);operation.PerformOperations();operation.GetAnyOperationsAborted(out var aborted);
                if(aborted||sink.Error<0||string.IsNullOrEmpty(sink.Destination))throw new IOException("Kosz nie potwierdził przyjęcia pliku. Oryginał pozostaje bez zmian.",sink.Error<0?Marshal.GetExceptionForHR(sink.Error):null);
                completion.SetResult(sink.Destination);
			}catch(Exception ex){completion.SetException(new IOException("Nie udało się przekazać kopii do Kosza. Oryginał pozostaje bez zmian.",ex));}
            finally{if(item!=null)Marshal.ReleaseComObject(item);if(operation!=null)Marshal.ReleaseComObject(operation);}
        }){IsBackground=true,Name="PhotoDupeSearch Recycle Bin"};
        // The apartment state must be set before Start, because the shell file operation object is
        // created on this thread.
        thread.SetApartmentState(ApartmentState.STA);thread.Start();return completion.Task;
    }
}
