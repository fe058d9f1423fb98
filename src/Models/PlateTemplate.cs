/*
 * Plain data record for a plate template, with no logic of its own; LiteDB stores each instance as
 * one document keyed by the integer Id, and every other property becomes an ordinary field.
 */
using System;
using LiteDB;

namespace BRIREREL.Models
{
    /// <summary>Represents a plate template (size, lines, font).
    /// Stored in the "plate_templates" LiteDB collection.</summary>
    public class PlateTemplate
    {
        /// <summary>Integer primary key.</summary>
        [BsonId]
        public int    Id            { get; set; }
        public string Name          { get; set; }
        public int    WidthMm       { get; set; }
        public int    HeightMm      { get; set; }
        public int    NumberOfLines { get; set; }
        public string FontName      { get; set; }
        public int    BSAUOffset    { get; set; }
        public int    SortOrder     { get; set; }

        /// <summary>
        /// Nullable, so these three stay null when never set.
        /// </summary>
        public int? UserId    { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        public bool    IsCustom   { get; set; }
        public string? OwnerEmail { get; set; }
    }
}
