/*
 * Saves the settings of a front and rear registration plate pair as one reusable LiteDB document,
 * alongside an older single-plate set of fields. FromRegistrationPlates builds a new template from
 * two RegistrationPlate objects, and UpdateFromRegistrationPlates overwrites an existing one in
 * place. Both take the shared dealer name, postcode and two-line flag from the front plate only.
 * ApplyToRegistrationPlates copies the settings back onto both plates, replacing empty or
 * non-positive values with fixed defaults. ApplyToRegistrationPlate uses only the single-plate
 * fields. None of these methods write to the database, so the caller must save the changed
 * template or plates.
 */
using LiteDB;
using System;

namespace BRIREREL.Models
{
    public class RegistrationPlateTemplate
    {
        /// <summary>
        /// Gives every new instance its own ObjectId and sets CreatedDate and LastUsed to the local
        /// time, so a template built by FromRegistrationPlates already carries both timestamps.
        /// </summary>
        public RegistrationPlateTemplate()
        {
            Id = ObjectId.NewObjectId();
            CreatedDate = DateTime.Now;
            LastUsed = DateTime.Now;
        }

        /// <summary>
        /// LiteDB document key; the constructor fills it, so a freshly built template has a key
        /// before it is ever inserted.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }

        /// <summary>
        /// A second random identifier, separate from Id, which ToString shows next to the name.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Display name; both FromRegistrationPlates and UpdateFromRegistrationPlates overwrite it
        /// with the name passed in.
        /// </summary>
        public string Name { get; set; }

        // Owner email who created this template (for multi-user filtering)
        public string OwnerEmail { get; set; }

        // Common fields for both plates
        public string DealerName { get; set; }
        /// <summary>
        /// Shared by both plates: the create and update helpers read it from the front plate only,
        /// and ApplyToRegistrationPlates writes it to both.
        /// </summary>
        public string Postcode { get; set; }

        /// <summary>
        /// Also taken from the front plate on save, and written to both plates by the pair apply
        /// and to the single plate by ApplyToRegistrationPlate.
        /// </summary>
        public bool PostCodeTwoLines { get; set; }

        // Front plate specific settings
        public bool FrontHasBorder { get; set; }
        /// <summary>
        /// Copied straight from the front plate when saving; on apply, a value of zero or below is
        /// replaced with 2.
        /// </summary>
        public int FrontBorderThickness { get; set; } = 2;
        /// <summary>
        /// On apply, a null or empty colour falls back to #000000; saving copies whatever the plate
        /// held, including null.
        /// </summary>
        public string FrontBorderColour { get; set; } = "#000000";
        public bool FrontHasFlag { get; set; }
        /// <summary>
        /// The initializer only applies to a template built directly. The create and update helpers
        /// store "Both" when the plate's FlagPosition is null, so a saved template can hold either
        /// value.
        /// </summary>
        public string FrontFlagPosition { get; set; } = "Bottom";
        /// <summary>
        /// Id of the front plate's PlateTemplate, or 0 when the plate has none;
        /// ApplyToRegistrationPlates does not read it and takes the PlateTemplate object as an
        /// argument instead.
        /// </summary>
        public int FrontPlateTemplateId { get; set; }

        // Front dealer name properties
        public string FrontDealerNameFontName { get; set; } = "Arial";
        /// <summary>
        /// Defaults to 16 here, but the apply fallback for a zero or negative size is 14, so a
        /// stored 0 comes back as 14 rather than 16.
        /// </summary>
        public double FrontDealerNameFontSize { get; set; } = 16;
        public bool FrontDealerNameFontBold { get; set; }
        public bool FrontDealerNameFontItalic { get; set; }
        public string FrontDealerNameColour { get; set; } = "#000000";
        /// <summary>
        /// Copied unchanged on save and on apply; negative offsets are not clamped.
        /// </summary>
        public int FrontDealerYPosition { get; set; } = 0;
        public string FrontPostCodeFontName { get; set; } = "Arial";
        public double FrontPostCodeFontSize { get; set; } = 14;
        public bool FrontPostCodeFontBold { get; set; }
        public bool FrontPostCodeFontItalic { get; set; }
        /// <summary>
        /// Gets the same empty-to-#000000 fallback on apply as the border and dealer name colours.
        /// </summary>
        public string FrontPostCodeColour { get; set; } = "#000000";
        public int FrontPostCodeYPosition { get; set; } = 0;

        // Rear plate specific settings
        public bool RearHasBorder { get; set; }
        public int RearBorderThickness { get; set; } = 2;
        public string RearBorderColour { get; set; } = "#000000";
        public bool RearHasFlag { get; set; }
        public string RearFlagPosition { get; set; } = "Bottom";
        /// <summary>
        /// Rear counterpart of FrontPlateTemplateId; it is 0 when the rear plate has no
        /// PlateTemplate.
        /// </summary>
        public int RearPlateTemplateId { get; set; }

        // Rear dealer name properties
        public string RearDealerNameFontName { get; set; } = "Arial";
        /// <summary>
        /// Rear counterpart of the front dealer name size, with the same 16 default and 14 apply
        /// fallback.
        /// </summary>
        public double RearDealerNameFontSize { get; set; } = 16;
        public bool RearDealerNameFontBold { get; set; }
        public bool RearDealerNameFontItalic { get; set; }
        public string RearDealerNameColour { get; set; } = "#000000";
        public int RearDealerYPosition { get; set; } = 0;
        public string RearPostCodeFontName { get; set; } = "Arial";
        public double RearPostCodeFontSize { get; set; } = 14;
        public bool RearPostCodeFontBold { get; set; }
        public bool RearPostCodeFontItalic { get; set; }
        public string RearPostCodeColour { get; set; } = "#000000";
        public int RearPostCodeYPosition { get; set; } = 0;

        /// <summary>
        /// Start of the single-plate fields read by ApplyToRegistrationPlate; the create and update
        /// helpers here never fill them, so they keep their initial values.
        /// </summary>
        public bool HasBorder { get; set; } // For backward compatibility
        public string DealerNameFontName { get; set; } = "Arial";
        public double DealerNameFontSize { get; set; } = 16;
        public bool HasFlag { get; set; }
        /// <summary>
        /// An ObjectId, unlike the int front and rear ids; no method in this class reads or writes
        /// it.
        /// </summary>
        public ObjectId PlateTemplateId { get; set; }
        public string PostCodeFontName { get; set; } = "Arial";
        public double PostCodeFontSize { get; set; } = 14;

        // Global Y positioning (fallback for backward compatibility)
        public int DealerYPosition { get; set; } = 0;
        /// <summary>
        /// These single-plate offsets are used only by ApplyToRegistrationPlate; the pair apply
        /// uses the front and rear offsets instead.
        /// </summary>
        public int PostCodeYPosition { get; set; } = 0;

        /// <summary>
        /// None of the helpers here change it, and ToString shows only its date part.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Moved to the current local time by UpdateFromRegistrationPlates and by both apply
        /// methods.
        /// </summary>
        public DateTime LastUsed { get; set; }

        // Helper method to create a template from registration plates
        public static RegistrationPlateTemplate FromRegistrationPlates(
            RegistrationPlate frontPlate,
            RegistrationPlate rearPlate,
            string templateName)
        {
            // Reads properties of both plates without a null check, so a null front or rear plate
            // throws NullReferenceException. Fields left out of this initializer, such as the
            // single-plate set and PlateTemplateId, keep their defaults.
            return new RegistrationPlateTemplate
            {
                Name = templateName,

                // Common settings
                DealerName = frontPlate.DealerName,
                Postcode = frontPlate.Postcode,
                PostCodeTwoLines = frontPlate.PostCodeTwoLines,

                // Front plate settings
                FrontHasBorder = frontPlate.HasBorder,
                FrontBorderThickness = frontPlate.BorderThickness,
                FrontBorderColour = frontPlate.BorderColour,
                FrontHasFlag = frontPlate.HasFlag,
                FrontFlagPosition = frontPlate.FlagPosition ?? "Both",
                FrontPlateTemplateId = frontPlate.Plate?.Id ?? 0,
                FrontDealerNameFontName = frontPlate.DealerNameFontName,
                FrontDealerNameFontSize = frontPlate.DealerNameFontSize,
                FrontDealerNameFontBold = frontPlate.DealerNameFontBold,
                FrontDealerNameFontItalic = frontPlate.DealerNameFontItalic,
                FrontDealerNameColour = frontPlate.DealerNameColour,
                FrontDealerYPosition = frontPlate.DealerYPosition,
                FrontPostCodeFontName = frontPlate.PostCodeFontName,
                FrontPostCodeFontSize = frontPlate.PostCodeFontSize,
                FrontPostCodeFontBold = frontPlate.PostCodeFontBold,
                FrontPostCodeFontItalic = frontPlate.PostCodeFontItalic,
                FrontPostCodeColour = frontPlate.PostCodeColour,
                FrontPostCodeYPosition = frontPlate.PostCodeYPosition,

                // Rear plate settings
                RearHasBorder = rearPlate.HasBorder,
                RearBorderThickness = rearPlate.BorderThickness,
                RearBorderColour = rearPlate.BorderColour,
                RearHasFlag = rearPlate.HasFlag,
                RearFlagPosition = rearPlate.FlagPosition ?? "Both",
                RearPlateTemplateId = rearPlate.Plate?.Id ?? 0,
                RearDealerNameFontName = rearPlate.DealerNameFontName,
                RearDealerNameFontSize = rearPlate.DealerNameFontSize,
                RearDealerNameFontBold = rearPlate.DealerNameFontBold,
                RearDealerNameFontItalic = rearPlate.DealerNameFontItalic,
                RearDealerNameColour = rearPlate.DealerNameColour,
                RearDealerYPosition = rearPlate.DealerYPosition,
                RearPostCodeFontName = rearPlate.PostCodeFontName,
                RearPostCodeFontSize = rearPlate.PostCodeFontSize,
                RearPostCodeFontBold = rearPlate.PostCodeFontBold,
                RearPostCodeFontItalic = rearPlate.PostCodeFontItalic,
                RearPostCodeColour = rearPlate.PostCodeColour,
                RearPostCodeYPosition = rearPlate.PostCodeYPosition,
            };
        }

        // Helper method to update an existing template from registration plates
        public static void UpdateFromRegistrationPlates(
            RegistrationPlateTemplate template,
            RegistrationPlate frontPlate,
            RegistrationPlate rearPlate,
            string templateName)
        {
            // Changes the given instance instead of creating one, so Id, Guid and CreatedDate are
            // kept; the assignments below match FromRegistrationPlates field for field.
            template.Name = templateName;

            // Common settings
            template.DealerName = frontPlate.DealerName;
            // Postcode and the two-line flag come from the front plate only; the rear plate's
            // values are ignored.
            template.Postcode = frontPlate.Postcode;
            template.PostCodeTwoLines = frontPlate.PostCodeTwoLines;

            // Front plate settings
            template.FrontHasBorder = frontPlate.HasBorder;
            template.FrontBorderThickness = frontPlate.BorderThickness;
            template.FrontBorderColour = frontPlate.BorderColour;
            template.FrontHasFlag = frontPlate.HasFlag;
            // A null plate FlagPosition is stored as "Both". For example, a plate with
            // FlagPosition null saves FrontFlagPosition = "Both", not the "Bottom" initializer
            // value.
            template.FrontFlagPosition = frontPlate.FlagPosition ?? "Both";
            // Stores 0 when no PlateTemplate is attached, instead of throwing.
            template.FrontPlateTemplateId = frontPlate.Plate?.Id ?? 0;
            template.FrontDealerNameFontName = frontPlate.DealerNameFontName;
            template.FrontDealerNameFontSize = frontPlate.DealerNameFontSize;
            template.FrontDealerNameFontBold = frontPlate.DealerNameFontBold;
            template.FrontDealerNameFontItalic = frontPlate.DealerNameFontItalic;
            template.FrontDealerNameColour = frontPlate.DealerNameColour;
            template.FrontDealerYPosition = frontPlate.DealerYPosition;
            template.FrontPostCodeFontName = frontPlate.PostCodeFontName;
            template.FrontPostCodeFontSize = frontPlate.PostCodeFontSize;
            template.FrontPostCodeFontBold = frontPlate.PostCodeFontBold;
            template.FrontPostCodeFontItalic = frontPlate.PostCodeFontItalic;
            template.FrontPostCodeColour = frontPlate.PostCodeColour;
            template.FrontPostCodeYPosition = frontPlate.PostCodeYPosition;

            // Rear plate settings
            template.RearHasBorder = rearPlate.HasBorder;
            // The rear fields follow the same mapping as the front ones, with the same "Both" and
            // 0 fallbacks.
            template.RearBorderThickness = rearPlate.BorderThickness;
            template.RearBorderColour = rearPlate.BorderColour;
            template.RearHasFlag = rearPlate.HasFlag;
            template.RearFlagPosition = rearPlate.FlagPosition ?? "Both";
            template.RearPlateTemplateId = rearPlate.Plate?.Id ?? 0;
            template.RearDealerNameFontName = rearPlate.DealerNameFontName;
            template.RearDealerNameFontSize = rearPlate.DealerNameFontSize;
            template.RearDealerNameFontBold = rearPlate.DealerNameFontBold;
            template.RearDealerNameFontItalic = rearPlate.DealerNameFontItalic;
            template.RearDealerNameColour = rearPlate.DealerNameColour;
            template.RearDealerYPosition = rearPlate.DealerYPosition;
            template.RearPostCodeFontName = rearPlate.PostCodeFontName;
            template.RearPostCodeFontSize = rearPlate.PostCodeFontSize;
            template.RearPostCodeFontBold = rearPlate.PostCodeFontBold;
            template.RearPostCodeFontItalic = rearPlate.PostCodeFontItalic;
            template.RearPostCodeColour = rearPlate.PostCodeColour;
            template.RearPostCodeYPosition = rearPlate.PostCodeYPosition;

            // Only the update path stamps LastUsed here; the create path relies on the value set
            // by the constructor.
            template.LastUsed = DateTime.Now;
        }

        // Helper method to apply template settings to both registration plates
        public void ApplyToRegistrationPlates(
            RegistrationPlate frontPlate,
            RegistrationPlate rearPlate,
            PlateTemplate frontPlateTemplate,
            PlateTemplate rearPlateTemplate)
        {
            // Apply common settings to both plates
            frontPlate.DealerName = this.DealerName;
            // Dealer name and postcode are copied without defaults, so a null in the template
            // becomes null on both plates.
            frontPlate.Postcode = this.Postcode;
            rearPlate.DealerName = this.DealerName;
            rearPlate.Postcode = this.Postcode;
            frontPlate.PostCodeTwoLines = this.PostCodeTwoLines;
            rearPlate.PostCodeTwoLines = this.PostCodeTwoLines;

            // Apply front-specific settings
            frontPlate.HasBorder = this.FrontHasBorder;
            // Ensure border thickness has a valid default value
            frontPlate.BorderThickness = this.FrontBorderThickness > 0 ? this.FrontBorderThickness : 2;

            // Ensure border colour has a valid default value
            frontPlate.BorderColour = !string.IsNullOrEmpty(this.FrontBorderColour) ? this.FrontBorderColour : "#000000";

            // The flag on/off setting is copied as stored; only the position gets a fallback.
            frontPlate.HasFlag = this.FrontHasFlag;
            // A null position falls back to "Both", but an empty string is kept, unlike the colour
            // and font-name fallbacks, which also catch empty strings.
            frontPlate.FlagPosition = this.FrontFlagPosition ?? "Both";
            // Ensure font properties have valid defaults
            frontPlate.DealerNameFontName = !string.IsNullOrEmpty(this.FrontDealerNameFontName) ? this.FrontDealerNameFontName : "Arial";
            // Worked case: a stored size of 0 or -3 gives the plate 14, while 16 or 9.5 is copied
            // as is.
            frontPlate.DealerNameFontSize = this.FrontDealerNameFontSize > 0 ? this.FrontDealerNameFontSize : 14;
            frontPlate.DealerNameFontBold = this.FrontDealerNameFontBold;
            frontPlate.DealerNameFontItalic = this.FrontDealerNameFontItalic;
            frontPlate.DealerNameColour = !string.IsNullOrEmpty(this.FrontDealerNameColour) ? this.FrontDealerNameColour : "#000000";
            // Y offsets are copied without a default or a range check.
            frontPlate.DealerYPosition = this.FrontDealerYPosition;
            frontPlate.PostCodeFontName = !string.IsNullOrEmpty(this.FrontPostCodeFontName) ? this.FrontPostCodeFontName : "Arial";
            frontPlate.PostCodeFontSize = this.FrontPostCodeFontSize > 0 ? this.FrontPostCodeFontSize : 14;
            frontPlate.PostCodeFontBold = this.FrontPostCodeFontBold;
            frontPlate.PostCodeFontItalic = this.FrontPostCodeFontItalic;
            frontPlate.PostCodeColour = !string.IsNullOrEmpty(this.FrontPostCodeColour) ? this.FrontPostCodeColour : "#000000";
            frontPlate.PostCodeYPosition = this.FrontPostCodeYPosition;
            // The plate's template object comes from the argument, not from FrontPlateTemplateId,
            // so whatever is passed, including null, is applied as given.
            frontPlate.Plate = frontPlateTemplate;

            // Apply rear-specific settings
            rearPlate.HasBorder = this.RearHasBorder;
            // Ensure border thickness has a valid default value
            rearPlate.BorderThickness = this.RearBorderThickness > 0 ? this.RearBorderThickness : 2;

            // Ensure border colour has a valid default value
            rearPlate.BorderColour = !string.IsNullOrEmpty(this.RearBorderColour) ? this.RearBorderColour : "#000000";

            rearPlate.HasFlag = this.RearHasFlag;
            rearPlate.FlagPosition = this.RearFlagPosition ?? "Both";
            // Ensure font properties have valid defaults
            rearPlate.DealerNameFontName = !string.IsNullOrEmpty(this.RearDealerNameFontName) ? this.RearDealerNameFontName : "Arial";
            // Same fallbacks as the front plate: a size of zero or below becomes 14, an empty font
            // name becomes Arial, and an empty colour becomes #000000.
            rearPlate.DealerNameFontSize = this.RearDealerNameFontSize > 0 ? this.RearDealerNameFontSize : 14;
            rearPlate.DealerNameFontBold = this.RearDealerNameFontBold;
            rearPlate.DealerNameFontItalic = this.RearDealerNameFontItalic;
            rearPlate.DealerNameColour = !string.IsNullOrEmpty(this.RearDealerNameColour) ? this.RearDealerNameColour : "#000000";
            rearPlate.DealerYPosition = this.RearDealerYPosition;
            rearPlate.PostCodeFontName = !string.IsNullOrEmpty(this.RearPostCodeFontName) ? this.RearPostCodeFontName : "Arial";
            rearPlate.PostCodeFontSize = this.RearPostCodeFontSize > 0 ? this.RearPostCodeFontSize : 14;
            rearPlate.PostCodeFontBold = this.RearPostCodeFontBold;
            rearPlate.PostCodeFontItalic = this.RearPostCodeFontItalic;
            rearPlate.PostCodeColour = !string.IsNullOrEmpty(this.RearPostCodeColour) ? this.RearPostCodeColour : "#000000";
            rearPlate.PostCodeYPosition = this.RearPostCodeYPosition;
            // The rear plate receives rearPlateTemplate, which may differ from the template passed
            // for the front.
            rearPlate.Plate = rearPlateTemplate;

            // Update last used timestamp
            this.LastUsed = DateTime.Now;
        }

        // Helper method to apply template settings to a registration plate (for backward compatibility)
        public void ApplyToRegistrationPlate(RegistrationPlate plate, PlateTemplate plateTemplate)
        {
            // Only the single-plate fields are read. The plate's border thickness and colour, bold
            // and italic flags, and text colours are left as they were.
            plate.HasBorder = this.HasBorder;
            plate.DealerName = this.DealerName;
            plate.DealerNameFontName = !string.IsNullOrEmpty(this.DealerNameFontName) ? this.DealerNameFontName : "Arial";
            // Same size fallback as the pair apply: a size of 0 or below gives 14.
            plate.DealerNameFontSize = this.DealerNameFontSize > 0 ? this.DealerNameFontSize : 14;
            plate.DealerYPosition = this.DealerYPosition;
            plate.PostCodeFontName = !string.IsNullOrEmpty(this.PostCodeFontName) ? this.PostCodeFontName : "Arial";
            plate.PostCodeFontSize = this.PostCodeFontSize > 0 ? this.PostCodeFontSize : 14;
            // Uses the single-plate Y offsets, not the front or rear ones.
            plate.PostCodeYPosition = this.PostCodeYPosition;
            plate.Postcode = this.Postcode;
            plate.PostCodeTwoLines = this.PostCodeTwoLines;
            plate.HasFlag = this.HasFlag;
            // No stored field feeds this value, so FrontFlagPosition and RearFlagPosition have no
            // effect on this path.
            plate.FlagPosition = "Both"; // Default for legacy templates
            // The template object comes from the argument; PlateTemplateId is not consulted.
            plate.Plate = plateTemplate;

            // Update last used timestamp
            this.LastUsed = DateTime.Now;
        }

        // Override ToString for better display in combo boxes
        public override string ToString()
        {
            // Summarises the name, Guid, and both plates' border and flag settings; CreatedDate
            // appears as year-month-day only, and Id is left out.
            return $"Template: {Name} ({Guid}), DealerName: {DealerName}, Front Border: {FrontHasBorder}, Rear Border: {RearHasBorder}, Front Flag: {FrontHasFlag} ({FrontFlagPosition}), Rear Flag: {RearHasFlag} ({RearFlagPosition}), Created: {CreatedDate:yyyy-MM-dd}";
        }
    }
}
