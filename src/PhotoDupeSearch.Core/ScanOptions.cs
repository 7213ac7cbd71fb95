/*
 * An immutable record of scan settings; only Sources is required, Exclusions and Criteria default
 * to null, and Mode defaults to WithinSources.
 */
namespace PhotoDupeSearch.Core;

public sealed record ScanOptions(IReadOnlyList<ScanSource> Sources,
    IReadOnlyList<string>? Exclusions = null,
    ScanMode Mode = ScanMode.WithinSources,
    ScanCriteria? Criteria = null);
