namespace BRIREREL.Services;

/// <summary>
/// One picture stored for a showroom design.
/// </summary>
/// <param name="Hash">The picture's <c>sha256</c>.</param>
/// <param name="WidthPx">Pixel width.</param>
/// <param name="HeightPx">Pixel height.</param>
public sealed record ImportedImage(string Hash, int WidthPx, int HeightPx);
