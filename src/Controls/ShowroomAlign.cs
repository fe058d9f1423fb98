namespace BRIREREL.Controls;

/// <summary>
/// The edge or centre line <see cref="ShowroomCanvas.Align"/> lines elements up on. The names are the
/// menu Tags the window parses, so Centre keeps this spelling.
/// </summary>
public enum ShowroomAlign
{
    Left,
    Centre,
    Right,
    Top,
    Middle,
    Bottom
}
