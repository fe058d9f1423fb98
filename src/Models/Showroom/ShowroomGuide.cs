/*
 * A guide line, vertical or horizontal, placed at a millimetre position.
 */
namespace BRIREREL.Models.Showroom
{
    public class ShowroomGuide
    {
        public bool Vertical { get; set; }
        public double Mm { get; set; }
    }
}
