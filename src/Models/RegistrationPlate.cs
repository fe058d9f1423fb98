using LiteDB;

namespace BRIREREL.Models
{
    /// <summary>
    /// One side's plate design. A saved template copies these fields into separate front and rear
    /// sets.
    /// </summary>
    public class RegistrationPlate
    {
        [BsonId]
        public ObjectId Id { get; set; }
        
        public string RegistrationNumber { get; set; }
        public bool HasBorder { get; set; }
        /// <summary>
        /// Whole millimetres. When a template is applied, a zero or negative stored thickness
        /// becomes 2.
        /// </summary>
        public int BorderThickness { get; set; } = 2; // Default to 2mm if not specified
        public string BorderColour { get; set; } = "#000000"; // Default to black if not specified
        
        // Dealer name properties
        public string DealerName { get; set; }
        public string DealerNameFontName { get; set; } = "Arial"; // Default font if not specified
        public double DealerNameFontSize { get; set; } = 14; // Default font size if not specified
        public bool DealerNameFontBold { get; set; } = false;
        public bool DealerNameFontItalic { get; set; } = false;
        public string DealerNameColour { get; set; } = "#000000"; // Default to black if not specified
        public int DealerYPosition { get; set; } = 0; // Default to 0mm (no fine-tuning)

        // Post code properties
        public bool PostCodeFontBold { get; set; } = false;
        public bool PostCodeFontItalic { get; set; } = false;
        public int PostCodeYPosition { get; set; } = 0; // Default to 0mm (no fine-tuning)

        public string Postcode { get; set; }
        public bool PostCodeTwoLines { get; set; } = false;
        public bool HasFlag { get; set; }
        /// <summary>
        /// A template saves a null position as "Both", not as this "Bottom" default.
        /// </summary>
        public string FlagPosition { get; set; } = "Bottom";
        /// <summary>
        /// The Apply methods assign this as given, so it may be null.
        /// </summary>
        public PlateTemplate Plate { get; set; }
        public string PostCodeFontName { get; set; } = "Arial"; // Default font if not specified
        public double PostCodeFontSize { get; set; } = 14; // Default font size if not specified
        public string PostCodeColour { get; set; } = "#000000"; // Default to black if not specified

        /// <summary>
        /// Gap (mm) between the logo or dealer text and the top of the bottom lines.
        /// </summary>
        public double BottomLineGapMm { get; set; } = 4.0;

        // Override ToString for better display in combo boxes
        public override string ToString()
        {
            // A null Plate gives an empty name and size here instead of throwing.
            return $"RegistrationNumber: {RegistrationNumber}, HasBorder: {HasBorder}, DealerName: {DealerName}, HasFlag: {HasFlag}, FlagPosition: {FlagPosition}, Plate: [{Plate?.Name}, {Plate?.WidthMm}x{Plate?.HeightMm}mm]";
        }
    }
}
