/*
 * Plain data record of one printer's layout adjustments for one plate template, with no logic;
 * LiteDB keys each document by its own ObjectId.
 */
using LiteDB;

namespace BRIREREL.Models
{
    /// <summary>Per-printer plate layout settings. Offsets, margins and scaling tweak.
    /// Stored in the "printer_plate_settings" LiteDB collection.</summary>
    public class PrinterPlateSettings
    {
        [BsonId]
        public ObjectId Id { get; set; }

        /// <summary>
        /// Typed to match Printer.Id (ObjectId) and PlateTemplate.Id (int), the two keys this row
        /// pairs.
        /// </summary>
        public ObjectId PrinterId       { get; set; }
        public int      PlateTemplateId { get; set; }

        public float OffsetXmm     { get; set; }
        public float OffsetYmm     { get; set; }
        public float MarginTopMm   { get; set; }
        public float MarginBottomMm{ get; set; }
        public float MarginLeftMm  { get; set; }
        public float MarginRightMm { get; set; }

        public float widthScaleMm { get; set; }
        public float heightScaleMm{ get; set; }
        public bool isMirrored{ get; set; }
    }
}
