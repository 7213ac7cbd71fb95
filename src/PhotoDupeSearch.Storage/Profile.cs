using PhotoDupeSearch.Core;

namespace PhotoDupeSearch.Storage;

/// <summary>
/// A saved scan: its sources, where it copies or moves to, and its action, "Report" or the name of
/// a FileAction. DryRunApproval is when a dry run of it was approved.
/// </summary>
public sealed record Profile(Guid Id, IReadOnlyList<string> Sources, string? Target, string Action, bool Enabled, DateTimeOffset? DryRunApproval)
{
    /// <summary>
    /// True when two folders are the same or one lies inside the other.
    /// </summary>
    public static bool Overlaps(string a, string b) => OperationPlanner.Overlap(a, b);

    public void Validate()
    {
        static bool Full(string? path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path);
        if (Sources is null || Sources.Count == 0 || !Sources.All(Full) || (Target is not null && !Full(Target)))
            throw new ArgumentException("Profil wymaga pełnych ścieżek źródeł i celu.");
        if (Action != "Report" && !Enum.GetNames<FileAction>().Contains(Action))
            throw new ArgumentException("Nieznana akcja profilu.");
        // Copying or moving needs a target outside every source of the same profile.
        if (Action is nameof(FileAction.Copy) or nameof(FileAction.Move) && (Target is null || Sources.Any(s => Overlaps(s, Target))))
            throw new ArgumentException("Cel profilu musi leżeć poza jego źródłami.");
        if (Enabled && Action != "Report" && DryRunApproval is null)
            throw new ArgumentException("Włączony profil wymaga zatwierdzonej próby.");
    }
}
