using PhotoDupeSearch.Core;

// Scans the folders given as arguments and prints each group of identical files and each issue.
var result = await new DuplicateScanner().ScanAsync(new ScanOptions(args.Select(a => new ScanSource(a)).ToArray()));
foreach (var group in result.Groups)
{
    Console.WriteLine("Grupa " + group.Files[0].Hash);
    foreach (var file in group.Files) Console.WriteLine("  " + file.Path);
}
foreach (var issue in result.Issues) Console.WriteLine("Problem: " + issue);
