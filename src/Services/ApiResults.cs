using System.Collections.Generic;
using BRIREREL.Models;

namespace BRIREREL.Services;

/// <summary>
/// Result of the full template sync (POST /api/plate-templates/sync)
/// </summary>
public class PlateTemplateSyncResult
{
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool RequiresReauthentication { get; set; }
    public string Message { get; set; } = string.Empty;
    public int CreatedCount { get; set; }
    public int SkippedCount { get; set; }
    public List<string> CreatedTemplates { get; set; } = new();
    /// <summary>
    /// The raw body of a 422 answer.
    /// </summary>
    public string ValidationErrors { get; set; } = string.Empty;
}

/// <summary>
/// Result of fetching the user's registration template pairs (GET /api/plate-templates)
/// </summary>
public class FetchTemplatesResult
{
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool RequiresReauthentication { get; set; }
    public List<RegistrationPlateTemplate> Templates { get; set; } = new();
}

/// <summary>
/// Result of fetching the physical plate catalogue (GET /api/fetchplates)
/// </summary>
public class FetchPhysicalPlatesResult
{
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool RequiresReauthentication { get; set; }
    public List<PlateTemplate> PlateTemplates { get; set; } = new();
}

/// <summary>
/// Result of reporting print jobs (POST /api/print-count)
/// </summary>
public class PrintCountSyncResult
{
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool RequiresReauthentication { get; set; }
    /// <summary>
    /// The account's print count the server answers with (amount_of_prints).
    /// </summary>
    public int SyncedCount { get; set; }
}
