/*
 * Bundles a scan's visual relations, analyzed-file count, issue messages and truncation flag.
 */
using System.Collections.Generic;

namespace PhotoDupeSearch.Imaging;

public sealed record VisualScanResult
(
    IReadOnlyList<VisualRelation> Relations,
    int FilesAnalyzed,
    IReadOnlyList<string> Issues,
    bool Truncated);
