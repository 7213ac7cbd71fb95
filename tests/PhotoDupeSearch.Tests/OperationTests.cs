/*
 * Tests for acting on duplicate groups: OperationPlanner laying out copy and move targets and
 * resolving name conflicts, both planners refusing unsafe plans, RecyclePlanner staging,
 * SafeFileOperations executing, undoing and journaling each step, and OperationRecovery reading
 * that journal back. Groups come from TempFolder.Duplicates, which writes each name under a and b
 * and scans both folders, so Extra picks the b copy to act on and Kept the a copy left as the
 * reference. The journal is a JSON-lines file inside the temporary folder, which the tests read
 * back line by line.
 */
using System.Text.Json;
using PhotoDupeSearch.Core;
using static PhotoDupeSearch.Tests.TempFolder;

namespace PhotoDupeSearch.Tests;

public sealed class OperationTests
{
    /// <summary>
    /// The journal path depends only on the folder, so a test can read the same file after
    /// executing.
    /// </summary>
    static SafeFileOperations Operations(TempFolder temp) => new(new JsonOperationJournal(temp.In("journal.jsonl")));

    [Fact]
    public async Task PlannerKeepsOneCopyAndLaysOutTargets()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("x.jpg", @"sub\y.jpg");
        // With no layout given, the destination is the bare file name under out, and the a copy
        // becomes the reference.
        var item = Assert.Single(OperationPlanner.Create([Extra(g[0])], g, temp.In("out"), FileAction.Copy).Items);
        Assert.Equal((Extra(g[0]), Kept(g[0]), temp.In(@"out\x.jpg"), FileAction.Copy), (item.Source, item.Reference, item.Destination, item.Action));
        // Plans a move of the b copy of sub\y.jpg with the given layout and mapping, under session
        // name s, and returns its single destination.
        string Target(TargetLayout layout, Dictionary<string, string>? map = null)
            => OperationPlanner.Create([Extra(g[1])], g, temp.In("out"), FileAction.Move, layout: layout, sourceDestinations: map, sessionName: "s").Items.Single().Destination;
        Assert.Equal(temp.In(@"out\sub\y.jpg"), Target(TargetLayout.PreserveRelative));
        // y.jpg's group is the second in g, matching the expected folder number 0002.
        Assert.Equal(temp.In(@"out\s\grupa-0002\y.jpg"), Target(TargetLayout.SessionGroup));
        // The mapping redirects files under the b root to mapped, replacing out, and Flat drops
        // the sub folder.
        Assert.Equal(temp.In(@"mapped\y.jpg"), Target(TargetLayout.Flat, new() { [temp.In(@"b\")] = temp.In("mapped") }));
    }

    [Fact]
    public async Task PlannerResolvesNameConflicts()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("x.jpg");
        // out\x.jpg already exists, so every policy meets a conflict.
        temp.Write(@"out\x.jpg", "taken");
        OperationPlan Plan(ConflictPolicy policy) => OperationPlanner.Create([Extra(g[0])], g, temp.In("out"), FileAction.Copy, policy);
        var skipped = Plan(ConflictPolicy.Skip);
        // Skip plans nothing and leaves one warning naming the taken path.
        Assert.Empty(skipped.Items);
        Assert.Contains(temp.In(@"out\x.jpg"), Assert.Single(skipped.Warnings));
        Assert.Equal(temp.In(@"out\x (2).jpg"), Plan(ConflictPolicy.UniqueName).Items.Single().Destination);
        // Ask makes Create throw rather than return a plan.
        Assert.Throws<InvalidOperationException>(() => Plan(ConflictPolicy.Ask));
    }

    [Fact]
    public async Task PlannersRefuseUnsafePlans()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("x.jpg");
        var extra = Extra(g[0]);
        // Each call breaks one rule: acting on every file of the group, acting on a protected
        // file, moving into a folder inside source a, planning Delete through OperationPlanner,
        // and recycling a file whose hash is empty or differs from the group's.
        Assert.Throws<InvalidOperationException>(() => OperationPlanner.Create(g[0].Files, g, temp.In("out"), FileAction.Copy));
        Assert.Throws<InvalidOperationException>(() => OperationPlanner.Create([extra with { Protected = true }], g, temp.In("out"), FileAction.Copy));
        Assert.Throws<InvalidOperationException>(() => OperationPlanner.Create([extra], g, temp.In(@"a\out"), FileAction.Move));
        Assert.Throws<ArgumentException>(() => OperationPlanner.Create([extra], g, temp.In("out"), FileAction.Delete));
        Assert.Throws<InvalidOperationException>(() => RecyclePlanner.Create([extra with { Hash = "" }], g));
        Assert.Throws<InvalidOperationException>(() => RecyclePlanner.Create([extra with { Hash = Hash("other") }], g));
    }

    [Fact]
    public async Task RecyclePlannerStagesEachItemInItsOwnFolder()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("x.jpg", "y.jpg");
        var plan = RecyclePlanner.Create([Extra(g[0]), Extra(g[1])], g);
        Assert.Equal([Kept(g[0]), Kept(g[1])], plan.Items.Select(i => i.Reference));
        // Each destination is StagingRoot, then the item's Id in N format, then the file name, so
        // equal file names still land in separate folders.
        Assert.All(plan.Items, i => Assert.Equal(Path.Combine(RecyclePlanner.StagingRoot, i.Id.ToString("N"), Path.GetFileName(i.Source.Path)), i.Destination));
    }

    [Fact]
    public async Task ExecuteCopiesMovesAndDeletesJournalingEachStep()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("copy.jpg", "move.jpg", "delete.jpg");
        var copy = OperationPlanner.Create([Extra(g[0])], g, temp.In("out"), FileAction.Copy).Items.Single();
        var move = OperationPlanner.Create([Extra(g[1])], g, temp.In("out"), FileAction.Move).Items.Single();
        // Delete is built by hand with an empty destination because OperationPlanner refuses
        // Delete, as shown above.
        var delete = new PlannedOperation(Guid.NewGuid(), Extra(g[2]), Kept(g[2]), "", FileAction.Delete, "test");
        var receipts = await Operations(temp).ExecuteAsync(new OperationPlan([copy, move, delete], []));
        Assert.All(receipts, r => Assert.Equal("Completed", r.State));
        // After the copy both the source and the destination hold the original content; the move's
        // destination holds the moved file's content.
        Assert.Equal(["copy.jpg", "copy.jpg", "move.jpg"], new[] { copy.Source.Path, copy.Destination, move.Destination }.Select(File.ReadAllText));
        Assert.False(File.Exists(move.Source.Path));
        Assert.False(File.Exists(delete.Source.Path));
        Assert.True(File.Exists(delete.Reference.Path));
        var events = File.ReadAllLines(temp.In("journal.jsonl")).Select(l => JsonSerializer.Deserialize<OperationEvent>(l)!).ToArray();
        // Collects one operation's states in journal order, since every step of every operation
        // shares the file.
        string[] States(PlannedOperation p) => events.Where(e => e.OperationId == p.Id).Select(e => e.State).ToArray();
        // Copying passes through copy, verify and publish, while this same-volume move is one
        // rename and the delete one permanent step.
        Assert.Equal(["Planned", "Copying", "Verified", "Published", "Completed"], States(copy));
        Assert.Equal(["Planned", "Renaming", "Completed"], States(move));
        Assert.Equal(["Planned", "DeletingPermanently", "Completed"], States(delete));
        // Recovery re-reads the finished journal and reports, for each operation, what it now
        // finds on disk.
        var observed = (await OperationRecovery.InspectAsync(temp.In("journal.jsonl"))).ToDictionary(o => o.OperationId, o => o.ObservedState);
        Assert.Equal(["BothCopiesPresent", "DestinationPresentSourceAbsent", "PermanentDeletionCompleted"], new[] { copy, move, delete }.Select(p => observed[p.Id]));
    }

    [Fact]
    public async Task MoveAcrossVolumesCopiesThenDeletesTheSource()
    {
        using var temp = new TempFolder();
        // The target lies on drive D:, so the move has to cross volumes and still end with the
        // source gone.
        using var target = new TempFolder(@"D:\");
        var g = await temp.Duplicates("x.jpg");
        var receipt = Assert.Single(await Operations(temp).ExecuteAsync(OperationPlanner.Create([Extra(g[0])], g, target.Root, FileAction.Move)));
        Assert.Equal("Completed", receipt.State);
        Assert.Equal("x.jpg", File.ReadAllText(target.In("x.jpg")));
        Assert.False(File.Exists(Extra(g[0]).Path));
    }

    [Fact]
    public async Task ExecuteLeavesChangedSourceAndMisplacedRecycleInPlace()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("x.jpg", "y.jpg");
        var move = OperationPlanner.Create([Extra(g[0])], g, temp.In("out"), FileAction.Move).Items.Single();
        // The plan still holds the scanned entry, so the rewritten file no longer matches it.
        File.WriteAllText(move.Source.Path, "changed after the scan");
        // The recycle destination is moved outside StagingRoot.
        var recycle = RecyclePlanner.Create([Extra(g[1])], g).Items.Single() with { Destination = temp.In(@"elsewhere\y.jpg") };
        var receipts = await Operations(temp).ExecuteAsync(new OperationPlan([move, recycle], []));
        Assert.All(receipts, r => Assert.Equal("Failed", r.State));
        Assert.Contains("Plik zmienił się od skanowania", receipts[0].Error);
        Assert.Contains("Nieprawidłowy katalog techniczny", receipts[1].Error);
        // Neither failure touches the disk: the source keeps its new content, no destination or
        // elsewhere folder appears, and the recycled file stays put.
        Assert.Equal("changed after the scan", File.ReadAllText(move.Source.Path));
        Assert.False(File.Exists(move.Destination));
        Assert.Equal("y.jpg", File.ReadAllText(recycle.Source.Path));
        Assert.False(Directory.Exists(temp.In("elsewhere")));
    }

    [Fact]
    public async Task UndoReturnsAMovedFileAndRefusesACopy()
    {
        using var temp = new TempFolder();
        var g = await temp.Duplicates("x.jpg");
        var operations = Operations(temp);
        var moved = Assert.Single(await operations.ExecuteAsync(OperationPlanner.Create([Extra(g[0])], g, temp.In("out"), FileAction.Move)));
        // Undoing the completed move puts the content back at the source path and removes the
        // destination.
        Assert.Equal("Completed", (await operations.UndoAsync(moved)).State);
        Assert.Equal("x.jpg", File.ReadAllText(Extra(g[0]).Path));
        Assert.False(File.Exists(moved.Operation.Destination));
        // A receipt claiming a copy cannot be undone.
        await Assert.ThrowsAsync<InvalidOperationException>(() => operations.UndoAsync(moved with { Operation = moved.Operation with { Action = FileAction.Copy } }));
    }

    [Fact]
    public async Task RecoveryJudgesWhatIsLeftAndReportsCorruptLines()
    {
        using var temp = new TempFolder();
        // The test never creates the logs folder; the first append has to succeed anyway.
        var journal = new JsonOperationJournal(temp.In(@"logs\journal.jsonl"));
        var source = temp.Write("x.jpg", "photo");
        // A published record whose destination now holds other content than the recorded hash.
        await journal.AppendAsync(new(Guid.NewGuid(), "Published", source, temp.Write("changed.jpg", "other"), Hash("photo"), DateTime.UtcNow));
        // A copy in progress with a temporary path, whose destination was never written.
        await journal.AppendAsync(new(Guid.NewGuid(), "Copying", source, temp.In("gone.jpg"), Hash("photo"), DateTime.UtcNow, temp.In("gone.partial")));
        await journal.AppendAsync(new(Guid.NewGuid(), "Planned", temp.In("lost.jpg"), temp.In("lost2.jpg"), Hash("photo"), DateTime.UtcNow));
        // An unfinished JSON object becomes the fourth line.
        File.AppendAllText(temp.In(@"logs\journal.jsonl"), "{\"OperationId\":\n");
        var seen = await OperationRecovery.InspectAsync(temp.In(@"logs\journal.jsonl"));
        // The corrupt line is reported first, ahead of the three valid records, which follow in
        // journal order.
        Assert.Equal(["CorruptJournal", "DestinationChanged", "SourcePresent", "NeedsReview"], seen.Select(o => o.RecordedState == "CorruptJournal" ? "CorruptJournal" : o.ObservedState));
        // The detail must mention 4, the position of the broken line.
        Assert.Contains("wiersz 4", seen[0].Detail);
        Assert.Equal(temp.In("gone.partial"), seen[2].Temporary);
        // A journal file that does not exist yields an empty list, not an error.
        Assert.Empty(await OperationRecovery.InspectAsync(temp.In("none.jsonl")));
    }
}
