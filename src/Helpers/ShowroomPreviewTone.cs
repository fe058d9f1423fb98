namespace BRIREREL.Helpers;

/// <summary>How the Showroom canvas shows the design on screen; printing and export always use the real colours.
/// The names are the Tags of the tone radio buttons.</summary>
public enum ShowroomPreviewTone { Colour, Greyscale, BlackAndWhite }
