namespace BRIREREL.Helpers.SignLibrary;

/// <summary>
/// A sign pictogram: one path with its view box, 100 units square unless
/// given otherwise.
/// </summary>
public sealed record SignSymbol(string Data, double ViewWidth = 100, double ViewHeight = 100);
