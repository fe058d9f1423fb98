/*
 * Orders templates for a dropdown: non-custom templates by SortOrder and then Id, followed by the
 * custom ones in their input order.
 */
using BRIREREL.Models;

namespace BRIREREL.Helpers;

public static class PlateTemplateOrdering
{
    public static List<PlateTemplate> OrderForDropdown(List<PlateTemplate> templates) =>
        templates
            .Where(t => !t.IsCustom)
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Id)
            .Concat(templates.Where(t => t.IsCustom))
            .ToList();
}
