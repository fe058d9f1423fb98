using System;
using System.Threading.Tasks;
using System.Windows;
using BRIREREL.Helpers;
using Velopack;

namespace BRIREREL.Services;

/// <summary>
/// Looks for a newer release on the Velopack feed named by UpdateSettings:FeedUrl in
/// appsettings.json and offers it. Velopack can update only an installed copy, so a run from
/// the build folder is reported as not installed.
/// </summary>
public static class AppUpdater
{
    private const string Caption = "Check for Updates";

    /// <summary>
    /// Started at start-up without being awaited, so it catches everything itself. The user hears
    /// from it only when a newer release exists.
    /// </summary>
    public static async Task CheckInBackgroundAsync(Window owner)
    {
        try
        {
            var manager = CreateManager();
            if (!manager.IsInstalled) return;
            var update = await manager.CheckForUpdatesAsync();
            if (update != null) await OfferAsync(manager, update, owner);
        }
        catch (Exception ex)
        {
            App.Log("Background update check failed", ex);
        }
    }

    /// <summary>Help ▸ Check for Updates: every outcome is reported.</summary>
    public static async Task CheckNowAsync(Window owner)
    {
        try
        {
            var manager = CreateManager();
            if (!manager.IsInstalled)
            {
                MessageBox.Show(owner, "Updates can only be installed into an installed copy of Smart Plate Printer.",
                    Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
                MessageBox.Show(owner, $"You have the latest version (v{manager.CurrentVersion}).",
                    Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                await OfferAsync(manager, update, owner);
        }
        catch (Exception ex)
        {
            App.Log("Update check failed", ex);
            MessageBox.Show(owner, "Could not check for updates.\n\n" + ex.Message,
                Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static UpdateManager CreateManager() =>
        new UpdateManager(App.Configuration["UpdateSettings:FeedUrl"] ?? "");

    /// <summary>
    /// Velopack ends the process without MainWindow.OnClosing, so unsaved sign work is offered for
    /// saving first. If the user cancels there, the downloaded release waits for the next check.
    /// </summary>
    private static async Task OfferAsync(UpdateManager manager, UpdateInfo update, Window owner)
    {
        var answer = MessageBox.Show(owner,
            $"Version {update.TargetFullRelease.Version} is available (you have v{manager.CurrentVersion}).\n\n" +
            "Download it and restart Smart Plate Printer now?",
            Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        await manager.DownloadUpdatesAsync(update);
        if (!ScreenSwitcher.ConfirmAppClose()) return;
        manager.ApplyUpdatesAndRestart(update);
    }
}
