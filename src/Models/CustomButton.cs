/*
 * A plain label and URL pair, both defaulting to empty.
 */
namespace BRIREREL.Models;

public class CustomButton
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}
