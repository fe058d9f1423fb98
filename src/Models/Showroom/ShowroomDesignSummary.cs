/*
 * Holds a design's listing data along with display text: size to at most one decimal, e.g. 210 x
 * 297.55 shows as "210 x 297.6 mm", and the update time in local short date-time form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BRIREREL.Models.Showroom
{
    public record ShowroomDesignSummary(string Guid, string Name, double WidthMm, double HeightMm, DateTime UpdatedAt)
    {
        public string SizeText => $"{WidthMm:0.#} x {HeightMm:0.#} mm";
        public string UpdatedText => UpdatedAt.ToLocalTime().ToString("g");
    }
}
