/*
 * Turns a selection of duplicate files into recycle operations. Each selected file must be
 * unprotected, must belong to a group that keeps at least one unselected copy, and must share a
 * non-empty hash with that copy. Any violation throws, so no partial plan is returned. The plan
 * also carries user-facing notes.
 */
namespace PhotoDupeSearch.Core;

public static class RecyclePlanner
{
    /// <summary>
    /// Recomputed on each access under the per-user local application data folder.
    /// </summary>
    public static string StagingRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenteNex", "PhotoDupeSearch-Recovery");
    public static OperationPlan Create(IEnumerable<FileEntry> selected, IEnumerable<DuplicateGroup> groups)
    {
        // Duplicates by Identity are dropped so each file gets exactly one operation.
        var files = selected.DistinctBy(f => f.Identity).ToArray();
        var selectedIds = files.Select(f => f.Identity).ToHashSet();
        var candidateGroups = groups.ToArray();
        var operations = new List<PlannedOperation>();
        foreach (var file in files)
        {
            if (file.Protected) throw new InvalidOperationException("Nie można usunąć chronionej kopii.");
            // Only the first group containing the file is checked.
            var group = candidateGroups.FirstOrDefault(g => g.Files.Any(f => f.Identity == file.Identity))
                ?? throw new InvalidOperationException("Brak potwierdzonej grupy duplikatów bajtowych.");
            // In a group of three with two selected, the unselected one is kept; if all three are
            // selected, this throws.
            var keep = group.Files.FirstOrDefault(f => !selectedIds.Contains(f.Identity))
                ?? throw new InvalidOperationException("Zachowaj co najmniej jedną kopię w każdej grupie.");
            if (string.IsNullOrEmpty(file.Hash) || file.Hash != keep.Hash)
                throw new InvalidOperationException("Plan wymaga potwierdzonych duplikatów bajtowych.");
            var id = Guid.NewGuid();
            // Each operation gets its own folder under StagingRoot, named by the id as 32 hex
            // digits, so files with the same name do not collide.
            operations.Add(new(id, file, keep, Path.Combine(StagingRoot, id.ToString("N"), Path.GetFileName(file.Path)), FileAction.Recycle,
                "Zaznaczona dodatkowa kopia. Kopia do zachowania: " + keep.Path));
        }
        return new(operations, new[]
        {
            "Pliki trafią do Kosza Windows. Kosz można opróżnić poza aplikacją - wtedy przywracanie nie będzie możliwe.",
            "Dla bezpieczeństwa najpierw tworzymy i sprawdzamy kopię w Koszu, a dopiero potem usuwamy wskazany plik z jego lokalizacji. Potrzebne jest dodatkowe miejsce na dysku.",
            "Przywracaj przez Historię → Cofnij ostatnią operację. Funkcja kopiuje plik z Kosza do pierwotnej lokalizacji bez nadpisywania. Przywrócenie bezpośrednio w Koszu Windows odtworzy kopię w katalogu technicznym: " + StagingRoot
        });
    }
}
