namespace PhotoDupeSearch.Imaging;

/// <summary>
/// Two files found alike to the eye, and how alike they are.
/// </summary>
public sealed record VisualRelation(string First, string Second, double Similarity);
