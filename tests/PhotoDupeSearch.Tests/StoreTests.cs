/*
 * Tests of AppStore, opened on a file under the temporary folder, covering settings, event
 * history, saved profiles with export and import, the file index and Profile.Validate. Store opens
 * a new AppStore on each call, so values read through a second instance show they were persisted.
 * The class owns one TempFolder and disposes it after each test, since xUnit creates a new
 * instance per test.
 */
using System.Text.Json;
using PhotoDupeSearch.Storage;

namespace PhotoDupeSearch.Tests;

public sealed class StoreTests : IDisposable
{
    readonly TempFolder temp = new();
    AppStore Store() => new(temp.In(@"data\store.db"));
    public void Dispose() => temp.Dispose();

    /// <summary>
    /// An enabled Copy profile with an approved dry run, which Validate accepts while the target
    /// lies outside the source.
    /// </summary>
    static Profile Copying(string source, string target) => new(Guid.NewGuid(), [source], target, "Copy", true, DateTimeOffset.UtcNow);

    [Fact]
    public void SettingsAreSavedReadAndReset()
    {
        var store = Store();
        // Saving theme twice keeps only the last value.
        store.SaveSetting("theme", "dark"); store.SaveSetting("lang", "pl"); store.SaveSetting("theme", "light");
        store.RecordEvent("scan", "done"); store.SaveProfile(Copying(@"C:\photos", @"D:\backup"));
        var reopened = Store();
        Assert.Equal("light", reopened.GetSetting("theme"));
        // A missing key returns the default passed in.
        Assert.Equal("brak", reopened.GetSetting("missing", "brak"));
        Assert.Equal(new Dictionary<string, string> { ["theme"] = "light", ["lang"] = "pl" }, reopened.GetSettings());
        // Resetting clears settings and profiles but keeps the history, as the first instance
        // still sees its one event.
        reopened.ResetConfiguration();
        Assert.Empty(store.GetSettings());
        Assert.Empty(store.GetProfiles());
        Assert.Single(store.GetEvents());
    }

    [Fact]
    public void HistoryComesNewestFirstWithinTheLimit()
    {
        var store = Store();
        foreach (var n in new[] { 1, 2, 3 }) store.RecordEvent("type" + n, "detail" + n);
        var events = store.GetEvents();
        Assert.Equal(["type3", "type2", "type1"], events.Select(e => e.Type));
        Assert.Equal("detail3", events[0].Detail);
        Assert.InRange(events[0].Time, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow);
        // A limit of 2 keeps the two newest; a limit of 0 still returns one event.
        Assert.Equal(["type3", "type2"], store.GetEvents(2).Select(e => e.Type));
        Assert.Single(store.GetEvents(0));
    }

    [Fact]
    public void ProfilesAreSavedExportedImportedAndDeleted()
    {
        var store = Store();
        var profile = Copying(@"C:\photos", @"D:\backup");
        store.SaveProfile(profile);
        // Sources is replaced because record equality compares the list by reference, and the
        // read-back list is a different object.
        Assert.Equal(profile, Assert.Single(store.GetProfiles()) with { Sources = profile.Sources });
        // An enabled profile may not scan the target of another enabled one; a disabled one may.
        var inside = new Profile(Guid.NewGuid(), [@"D:\Backup\2024"], null, "Report", true, null);
        Assert.Throws<ArgumentException>(() => store.SaveProfile(inside));
        store.SaveProfile(inside with { Enabled = false });
        // Exporting and importing both profiles adds two copies under new ids.
        Assert.Equal(2, store.ImportProfiles(store.ExportProfiles()));
        var imported = store.GetProfiles().Where(p => p.Id != profile.Id && p.Id != inside.Id).ToArray();
        Assert.Equal(2, imported.Length);
        // Imported profiles come back disabled, as Report and without approval, while their target
        // is kept.
        Assert.All(imported, p => Assert.Equal((false, "Report", (DateTimeOffset?)null), (p.Enabled, p.Action, p.DryRunApproval)));
        Assert.Contains(imported, p => p.Target == profile.Target);
        // An export with SchemaVersion 2 is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.ImportProfiles(JsonSerializer.Serialize(new { SchemaVersion = 2, Profiles = Array.Empty<Profile>() })));
        store.DeleteProfile(profile.Id);
        Assert.DoesNotContain(store.GetProfiles(), p => p.Id == profile.Id);
        // Three remain: the disabled profile and the two imported copies.
        Assert.Equal(3, store.GetProfiles().Count);
    }

    [Fact]
    public void IndexEntriesAreSavedAndReplaced()
    {
        var store = Store();
        store.SaveIndex(new("id1", @"C:\a.jpg", 10, 100, "AB"));
        Assert.Equal(new IndexEntry("id1", @"C:\a.jpg", 10, 100, "AB"), store.GetIndex("id1"));
        // The batch replaces id1 entirely, including setting its hash back to null.
        store.SaveIndexBatch([new("id1", @"C:\b.jpg", 11, 101, null), new("id2", @"C:\c.jpg", 12, 102, "CD")]);
        Assert.Equal(new IndexEntry("id1", @"C:\b.jpg", 11, 101, null), store.GetIndex("id1"));
        Assert.Equal(new IndexEntry("id2", @"C:\c.jpg", 12, 102, "CD"), store.GetIndex("id2"));
        Assert.Null(store.GetIndex("id3"));
    }

    [Fact]
    public void ValidateRefusesIncompleteProfiles()
    {
        // A Move profile with a target outside its source, enabled with an approved dry run.
        var valid = new Profile(Guid.NewGuid(), [@"C:\photos"], @"C:\photos2", "Move", true, DateTimeOffset.UtcNow);
        valid.Validate();
        (valid with { Action = "Report", Target = null, DryRunApproval = null }).Validate();
        (valid with { Enabled = false, DryRunApproval = null }).Validate();
        // Each profile breaks one rule: no sources, a blank or relative source, an empty or
        // relative target, an unknown action, a move without a target, a target equal to the
        // source apart from case and a trailing separator, a target inside the source, and enabled
        // without approval.
        Profile[] invalid = [valid with { Sources = [] }, valid with { Sources = [" "] }, valid with { Sources = ["photos"] }, valid with { Target = "" },
            valid with { Target = "backup" }, valid with { Action = "Shred" }, valid with { Target = null }, valid with { Target = @"C:\Photos\" },
            valid with { Target = @"C:\photos\copies" }, valid with { DryRunApproval = null }];
        Assert.All(invalid, p => Assert.Throws<ArgumentException>(p.Validate));
    }
}
