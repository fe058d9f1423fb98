namespace BRIREREL.Helpers.SignLibrary;

/// <summary>Whether a sign is laid out in its colours or for a black-and-white printer; Colour is the default.</summary>
public enum SignColours { Colour, BlackAndWhite }
