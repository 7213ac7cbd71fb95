/*
 * Carries out a confirmed duplicate plan on local NTFS volumes by copying, moving, deleting or
 * recycling each item, but only after its source and reference are hashed again and compared byte
 * for byte. ExecuteAsync takes a named mutex shared across processes, and ExecuteInternal then
 * takes a static semaphore shared within the process and runs the items in order. Delete items are
 * handed to DeleteAsync and Recycle items to RecycleAsync. Each step is appended to the journal
 * through Log, and each item that runs yields a receipt: Completed, Failed, or NeedsReview when
 * the change had already taken effect. UndoAsync reverses a completed move or recycle by running a
 * new one-item plan.
 */
using System.ComponentModel;

namespace PhotoDupeSearch.Core;

public sealed class SafeFileOperations
{
    /// <summary>
    /// Static, so it is shared by every instance and only one plan runs at a time within this
    /// process; the named mutex in ExecuteAsync covers other processes.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private IOperationJournal _journal;

    /// <summary>
    /// Permanently deletes a duplicate after confirming that it still matches its reference.
    /// committed is set only after the delete call, so a failure before that point is reported as
    /// Failed and any failure after it as NeedsReview.
    /// </summary>
    private async Task<OperationReceipt> DeleteAsync(PlannedOperation p, CancellationToken ct)
    {
        var committed = false;
        try
        {
            await Log(p, "Planned");
            ct.ThrowIfCancellationRequested();
            // Refuses protected files, a source that is the reference itself, and a missing or
            // mismatched planned hash; without the empty check, two empty hashes would compare
            // equal.
            if (p.Source.Protected || p.Source.Identity == p.Reference.Identity || string.IsNullOrEmpty(p.Source.Hash) || p.Source.Hash != p.Reference.Hash)
                throw new IOException("Plan narusza ochronę kopii referencyjnej.");
            ValidatePath(p.Source.Path); ValidatePath(p.Reference.Path);
            using var locks = new DirectoryLocks(p.Source.Path, p.Reference.Path);
            // Repeated after the locks are taken, so a parent that turned into a reparse point
            // before locking is still caught.
            ValidatePath(p.Source.Path); ValidatePath(p.Reference.Path);
            // Nothing is kept after a delete, so alternate streams are allowed here; read-only,
            // compressed, encrypted or offline files and files with sidecars still stop the
            // operation.
            ValidateMetadata(p.Source.Path, preservesStreams: true);
            using var reference = NativeFile.Open(p.Reference.Path, false);
            using var source = NativeFile.Open(p.Source.Path, true);
            NativeFile.Validate(source, p.Source); NativeFile.Validate(reference, p.Reference);
            // Both files are checked against their scanned hashes and then compared directly, so
            // any edit since the scan stops the delete.
            if ((await NativeFile.Hash(source, ct)) != p.Source.Hash || (await NativeFile.Hash(reference, ct)) != p.Reference.Hash || !await NativeFile.Equal(source, reference, ct))
                throw new IOException("Zawartość uległa zmianie. Wykonaj ponowne skanowanie.");
            await Log(p, "DeletingPermanently"); ct.ThrowIfCancellationRequested();
            // Validated once more after the journal write, immediately before the delete.
            NativeFile.Validate(source, p.Source); NativeFile.Validate(reference, p.Reference);
            NativeFile.DeleteByHandle(source);
            source.Dispose();
            committed = true;
            await Log(p, "Completed");
            return new OperationReceipt(p, "Completed");
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or Win32Exception or OperationCanceledException)
        {
            // Once committed, the source is already gone, so a later error is flagged for review
            // rather than reported as a plain failure.
            var state = committed ? "NeedsReview" : "Failed";
            await Log(p, state, x.ToString()); return new OperationReceipt(p, state, x.ToString());
        }
    }

    public SafeFileOperations(IOperationJournal journal) { _journal = journal; }

    /// <summary>
    /// Accepts only paths on a fixed, drive-lettered NTFS volume; UNC paths, and paths with no ':'
    /// at index 1, are rejected. Every existing ancestor directory up to the root must not be a
    /// reparse point. The file itself is not checked here; ValidateMetadata checks its attributes.
    /// </summary>
    private static void ValidatePath(string path)
    {
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full[1] != ':')
            throw new IOException("Operacje zmieniające dane obsługują obecnie wyłącznie lokalne woluminy Windows.");
        var drive = new DriveInfo(Path.GetPathRoot(full)!);
        if (drive.DriveType != DriveType.Fixed || drive.DriveFormat != "NTFS")
            throw new IOException("Operacja wymaga lokalnego woluminu NTFS.");
        // Walks up from the immediate parent: for C:\Photos\a.jpg it checks C:\Photos, then C:\,
        // and stops when GetDirectoryName returns null. Directories that do not exist yet are
        // skipped, so a destination folder that is not yet created passes.
        for (var parent = Path.GetDirectoryName(full); parent is not null; parent = Path.GetDirectoryName(parent))
            if (Directory.Exists(parent) && File.GetAttributes(parent).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Ścieżka zawiera punkt ponownej analizy.");
    }

    /// <summary>
    /// Rejects sources that need manual handling: the listed attributes, a sidecar in either naming
    /// form (photo.xmp or photo.jpg.xmp) and, unless preservesStreams is true, alternate data
    /// streams.
    /// </summary>
    private static void ValidateMetadata(string source, bool preservesStreams = false)
    {
        if ((File.GetAttributes(source) & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Offline | FileAttributes.Encrypted)) != 0)
            throw new IOException("Atrybuty źródła wymagają ręcznej obsługi.");
        foreach (var suffix in new[] { ".xmp", ".aae" })
            if (File.Exists(Path.ChangeExtension(source, suffix)) || File.Exists(source + suffix))
                throw new IOException("Plik ma powiązane metadane; wymagana ręczna obsługa.");
        if (!preservesStreams && AlternateStreams.HasAlternateStreams(source))
            throw new IOException("Plik ma dodatkowe strumienie NTFS. Bezpieczne przeniesienie jest dostępne w obrębie tego samego woluminu; kopiowanie na inny wolumin wymaga zachowania tych metadanych.");
    }

    /// <summary>
    /// Each journal entry carries the full operation record; CancellationToken.None keeps the write
    /// from being cancelled along with the caller.
    /// </summary>
    private Task Log(PlannedOperation p, string state, string? error = null)
        => _journal.AppendAsync(new OperationEvent(p.Id, state, p.Source.Path, p.Destination, p.Source.Hash, DateTime.UtcNow, error, p), CancellationToken.None);

    /// <summary>
    /// Runs on a pool thread and waits for ExecuteInternal synchronously, because a mutex must be
    /// released by the thread that acquired it, and an await could resume on a different thread.
    /// WaitOne(0) does not block, so a second process fails at once. An abandoned mutex counts as
    /// acquired.
    /// </summary>
    public Task<IReadOnlyList<OperationReceipt>> ExecuteAsync(OperationPlan plan, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var instance = new Mutex(false, @"Local\RenteNex.PhotoDupeSearch.FileOperations");
            var owned = false;
            try
            {
                try { owned = instance.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException("Inna instancja wykonuje operacje.");
                return ExecuteInternal(plan, cancellationToken).GetAwaiter().GetResult();
            }
            finally { if (owned) instance.ReleaseMutex(); }
        }, cancellationToken);
    }

    /// <summary>
    /// Before any item runs, rejects the whole plan if a source is protected or if any reference is
    /// itself scheduled as a source. Example: items A with reference B and B with reference A both
    /// fail, because B is in the selected set.
    /// </summary>
    private async Task<IReadOnlyList<OperationReceipt>> ExecuteInternal(OperationPlan plan, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        var result = new List<OperationReceipt>();
        try
        {
            var selected = plan.Items.Select(x => x.Source.Identity).ToHashSet();
            if (plan.Items.Any(x => x.Source.Protected || selected.Contains(x.Reference.Identity)))
                throw new IOException("Plan narusza ochronę kopii referencyjnej.");
            foreach (var p in plan.Items)
            {
                ct.ThrowIfCancellationRequested();
                // After a Delete or Recycle item, cancellation ends the loop and returns the
                // receipts gathered so far instead of throwing.
                if (p.Action == FileAction.Delete) { result.Add(await DeleteAsync(p, ct)); if (!ct.IsCancellationRequested) continue; break; }
                if (p.Action == FileAction.Recycle) { result.Add(await RecycleAsync(p, ct)); if (!ct.IsCancellationRequested) continue; break; }
                if (p.Action is not (FileAction.Copy or FileAction.Move)) throw new IOException("Nieznana akcja planu.");
                // temporary names the partial file for finally to remove; published marks that the
                // destination already exists, which turns a later failure into NeedsReview.
                string? temporary = null;
                var published = false;
                try
                {
                    await Log(p, "Planned");
                    ValidatePath(p.Source.Path); ValidatePath(p.Reference.Path); ValidatePath(p.Destination);
                    // Created before locking, so the destination's folder exists when the locks
                    // are taken.
                    Directory.CreateDirectory(Path.GetDirectoryName(p.Destination)!);
                    using var locks = new DirectoryLocks(p.Source.Path, p.Reference.Path, p.Destination);
                    ValidatePath(p.Source.Path); ValidatePath(p.Reference.Path); ValidatePath(p.Destination);
                    // A move within the same drive root is a single rename, which keeps alternate
                    // streams; copies and moves to other volumes go through a verified temporary
                    // copy. Roots are compared case-insensitively, so c:\ matches C:\.
                    var renameOnVolume = p.Action == FileAction.Move
                        && string.Equals(Path.GetPathRoot(p.Source.Path), Path.GetPathRoot(p.Destination), StringComparison.OrdinalIgnoreCase);
                    // Streams are rejected only when they would be lost: a rename keeps them, and
                    // a recorded StreamFingerprint makes StreamBackup copy them.
                    ValidateMetadata(p.Source.Path, renameOnVolume || p.StreamFingerprint is not null);
                    using var reference = NativeFile.Open(p.Reference.Path, false);
                    using var source = NativeFile.Open(p.Source.Path, p.Action == FileAction.Move);
                    NativeFile.Validate(reference, p.Reference); NativeFile.Validate(source, p.Source);
                    if ((await NativeFile.Hash(source, ct)) != p.Source.Hash || (await NativeFile.Hash(reference, ct)) != p.Reference.Hash
                        || !await NativeFile.Equal(source, reference, ct))
                        throw new IOException("Treść plików nie odpowiada potwierdzonemu wynikowi.");
                    // Nothing is ever overwritten; an existing file or folder at the destination
                    // stops the item.
                    if (File.Exists(p.Destination) || Directory.Exists(p.Destination))
                        throw new IOException("Cel już istnieje. Nadpisywanie jest zabronione.");
                    // The folder is created again and the path checked again right before writing,
                    // in case either changed after the first check.
                    Directory.CreateDirectory(Path.GetDirectoryName(p.Destination)!); ValidatePath(p.Destination);
                    if (renameOnVolume)
                    {
                        await Log(p, "Renaming"); ct.ThrowIfCancellationRequested();
                        NativeFile.RenameByHandle(source, p.Destination, locks.GetParent(p.Destination));
                        source.Dispose(); published = true;
                        await Log(p, "Completed"); result.Add(new OperationReceipt(p, "Completed")); continue;
                    }
                    var drive = new DriveInfo(Path.GetPathRoot(p.Destination)!);
                    // Requires the file length plus 1 MiB of headroom: a 5,000,000-byte photo
                    // needs at least 6,048,576 free bytes.
                    if (drive.AvailableFreeSpace < p.Source.Length + 1_048_576) throw new IOException("Za mało wolnego miejsca.");
                    // The name is unique per operation (destination + "." + 32 hex digits +
                    // ".partial") and sits beside the destination, so the final rename stays on
                    // one volume.
                    temporary = p.Destination + "." + p.Id.ToString("N") + ".partial";
                    await Log(p, "Copying", temporary);
                    using var output = NativeFile.CreateTemporary(temporary);
                    // Rewinds because the hashing and comparison above have read the source.
                    source.Position = 0;
                    if (p.StreamFingerprint is not null)
                    {
                        // When a fingerprint was recorded, the source's current streams must still
                        // match it before they are copied along with the data.
                        if (StreamBackup.Read(source, ct) != p.StreamFingerprint) throw new IOException("Strumienie NTFS zmieniły się od operacji.");
                        StreamBackup.CopyVerified(source, output, ct);
                    }
                    else
                        await source.CopyToAsync(output, ct);
                    // Flush(true) forces the data to disk before it is verified and published.
                    output.Flush(true);
                    if (!await NativeFile.Equal(source, output, ct)) throw new IOException("Weryfikacja skopiowanych danych nie powiodła się.");
                    NativeFile.CopyBasicMetadata(source, output);
                    await Log(p, "Verified", temporary); ct.ThrowIfCancellationRequested();
                    NativeFile.RenameByHandle(output, p.Destination, locks.GetParent(p.Destination));
                    // From this point the destination is visible: clearing temporary keeps finally
                    // from deleting it, and published makes later failures NeedsReview.
                    temporary = null; published = true;
                    await Log(p, "Published");
                    // Compared again after publishing, without cancellation, so this check cannot
                    // be skipped.
                    if (!await NativeFile.Equal(source, output, CancellationToken.None)) throw new IOException("Docelowy plik zmienił się przed zakończeniem.");
                    if (p.Action == FileAction.Move)
                    {
                        // For a move, both handles are validated again and the source is compared
                        // with the reference once more, so the source is removed only while an
                        // identical reference still exists.
                        NativeFile.Validate(reference, p.Reference); NativeFile.Validate(source, p.Source);
                        ValidateMetadata(p.Source.Path);
                        if (!await NativeFile.Equal(source, reference, CancellationToken.None)) throw new IOException("Kopia referencyjna uległa zmianie.");
                        await Log(p, "DeletingSource");
                        NativeFile.DeleteByHandle(source);
                    }
                    source.Dispose();
                    await Log(p, "Completed");
                    result.Add(new OperationReceipt(p, "Completed")); continue;
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException or Win32Exception or OperationCanceledException)
                {
                    var state = published ? "NeedsReview" : "Failed";
                    await Log(p, state, x.ToString());
                    // Cancellation ends the loop; any other listed error moves on to the next
                    // item.
                    result.Add(new OperationReceipt(p, state, x.ToString())); if (x is OperationCanceledException) break; continue;
                }
                finally { if (temporary is not null) File.Delete(temporary); }
            }
        }
        finally { Gate.Release(); }
        return result;
    }

    /// <summary>
    /// Reverses a completed move, or a recycle, whose receipt destination is the path inside the
    /// Recycle Bin. The file there must still hash to the original value. It is moved back (or, for
    /// a recycle, copied back) through ExecuteAsync, so the same locks, checks and journal apply,
    /// and the single receipt is returned.
    /// </summary>
    public async Task<OperationReceipt> UndoAsync(OperationReceipt receipt, CancellationToken cancellationToken = default)
    {
        var p = receipt.Operation;
        if (receipt.State != "Completed" || p.Action is not (FileAction.Move or FileAction.Recycle)) throw new InvalidOperationException("Cofanie obsługuje zakończone przeniesienia i operacje Kosza.");
        // Never restores over an occupied original path.
        if (File.Exists(p.Source.Path)) throw new IOException("Pierwotna ścieżka jest zajęta.");
        FileEntry current;
        using (var f = NativeFile.Open(p.Destination, false))
        {
            var (id, len, mt, _) = NativeFile.Stat(f);
            if (await NativeFile.Hash(f, cancellationToken) != p.Source.Hash) throw new IOException("Plik docelowy zmienił się.");
            // The entry for the file's current location is unprotected, so ExecuteInternal's plan
            // check accepts it as a source.
            current = new FileEntry(p.Destination, Path.GetDirectoryName(p.Destination)!, len, mt, id, p.Source.Hash, false, default);
        }
        var undo = new PlannedOperation(Guid.NewGuid(), current, p.Reference, p.Source.Path, p.Action == FileAction.Recycle ? FileAction.Copy : FileAction.Move, "Cofnięcie " + p.Id);
        // Carries the fingerprint recorded at recycle time, so the copy out of the bin checks and
        // restores the alternate streams.
        if (p.Action == FileAction.Recycle) undo = undo with { StreamFingerprint = p.StreamFingerprint };
        var report = await ExecuteAsync(new OperationPlan([undo], Array.Empty<string>()), cancellationToken);
        return report.Single();
    }

    /// <summary>
    /// Recycles a duplicate without moving the source itself. The source is copied with its streams
    /// into a per-operation staging folder, that copy is recycled, and the copy in the bin is
    /// checked by file id, content and stream fingerprint before the source is deleted. inBin marks
    /// that the copy reached the bin; after that, failures report NeedsReview.
    /// </summary>
    private async Task<OperationReceipt> RecycleAsync(PlannedOperation original, CancellationToken ct)
    {
        var p = original; var inBin = false;
        try
        {
            await Log(p, "Planned");
            // The destination must be exactly StagingRoot\<id in N format>\<source file name>.
            var expected = Path.Combine(RecyclePlanner.StagingRoot, p.Id.ToString("N"), Path.GetFileName(p.Source.Path));
            if (!string.Equals(Path.GetFullPath(p.Destination), expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Nieprawidłowy katalog techniczny planu Kosza.");
            ValidatePath(p.Source.Path); ValidatePath(p.Reference.Path); ValidatePath(p.Destination);
            Directory.CreateDirectory(Path.GetDirectoryName(p.Destination)!);
            using var locks = new DirectoryLocks(p.Source.Path, p.Reference.Path, p.Destination);
            // A recovery note is written next to the staged file with CreateNew, so an existing
            // note fails the operation instead of being overwritten.
            using (var note = new FileStream(Path.Combine(Path.GetDirectoryName(expected)!, "Przywracanie.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                var text = string.Join("\r\n", "PhotoDupeSearch - odzyskiwanie pliku z Kosza", "Pierwotna lokalizacja: " + p.Source.Path, "SHA-256: " + p.Source.Hash,
                    "Kopia do zachowania: " + p.Reference.Path, "Po użyciu Przywróć w Koszu Windows plik wróci do tego katalogu. Możesz go skopiować do pierwotnej lokalizacji. Nie nadpisuj istniejących plików.", string.Empty);
                await note.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text), ct); note.Flush(true);
            }
            ValidatePath(p.Source.Path); ValidatePath(p.Reference.Path); ValidatePath(p.Destination); ValidateMetadata(p.Source.Path, preservesStreams: true);
            using var reference = NativeFile.Open(p.Reference.Path, false);
            using var source = NativeFile.Open(p.Source.Path, true);
            NativeFile.Validate(source, p.Source); NativeFile.Validate(reference, p.Reference);
            if ((await NativeFile.Hash(source, ct)) != p.Source.Hash || (await NativeFile.Hash(reference, ct)) != p.Reference.Hash || !await NativeFile.Equal(source, reference, ct))
                throw new IOException("Zawartość plików uległa zmianie. Wykonaj ponowne skanowanie.");
            var drive = new DriveInfo(Path.GetPathRoot(expected)!);
            if (drive.AvailableFreeSpace < p.Source.Length + 1_048_576) throw new IOException("Za mało miejsca na bezpieczne przekazanie pliku do Kosza.");
            // Stored in p, so later journal entries, the receipt and any undo carry the
            // fingerprint.
            p = p with { StreamFingerprint = StreamBackup.Read(source, ct) };
            await Log(p, "RecycleCopying", expected);
            string identity;
            using (var staged = NativeFile.CreateTemporary(expected))
            {
                StreamBackup.CopyVerified(source, staged, ct);
                staged.Flush(true);
                if (!await NativeFile.Equal(source, staged, ct)) throw new IOException("Kopia techniczna nie przeszła weryfikacji.");
                NativeFile.CopyBasicMetadata(source, staged);
                // The staged copy's file id is kept, to confirm later that the bin holds this same
                // file.
                identity = NativeFile.Stat(staged).Id;
            }
            await Log(p, "Recycling", expected); ct.ThrowIfCancellationRequested();
            var recycled = await WindowsRecycleBin.RecycleAsync(expected, identity);
            // The result is accepted only if the returned path lies inside a $Recycle.Bin folder.
            if (!Path.GetFullPath(recycled).Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase))
                throw new IOException("System nie potwierdził lokalizacji pliku w Koszu.");
            // Destination now points into the bin, which is where UndoAsync copies the file back
            // from.
            p = p with { Destination = recycled }; inBin = true; await Log(p, "Recycled", expected);
            ValidatePath(recycled);
            using (var binLock = new DirectoryLocks(recycled))
            using (var bin = NativeFile.Open(recycled, false))
            {
                if (NativeFile.Stat(bin).Id != identity || !await NativeFile.Equal(source, bin, CancellationToken.None))
                    throw new IOException("Nie potwierdzono zgodności pliku w Koszu. Pozostawiono źródło.");
                ct.ThrowIfCancellationRequested();
                NativeFile.Validate(source, p.Source); NativeFile.Validate(reference, p.Reference);
                if (!await NativeFile.Equal(source, reference, ct)) throw new IOException("Kopia referencyjna uległa zmianie.");
                // Both the bin copy and the source must still carry the recorded streams before
                // the source is deleted.
                if (StreamBackup.Read(bin, ct) != p.StreamFingerprint || StreamBackup.Read(source, ct) != p.StreamFingerprint)
                    throw new IOException("Strumienie NTFS zmieniły się. Pozostawiono źródło.");
                await Log(p, "DeletingRecycledSource");
                NativeFile.DeleteByHandle(source); source.Dispose();
                await Log(p, "Completed"); return new OperationReceipt(p, "Completed");
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or Win32Exception or OperationCanceledException)
        { var state = inBin ? "NeedsReview" : "Failed"; await Log(p, state, x.ToString()); return new OperationReceipt(p, state, x.ToString()); }
    }
}
