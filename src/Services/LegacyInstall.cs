using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BRIREREL.Services;

/// <summary>
/// Removes the Inno Setup install that 1.9 replaces. Velopack installs under
/// %LocalAppData%\BRIREREL, while Inno installed to C:\Program Files\BRIREREL - so on a
/// machine that already has Plates installed, both copies would exist and
/// updates could not reach the one the user launches.
///
/// The Inno data itself - logo, settings, backups, .spd designs - lives in
/// %AppData%\BRIREREL and is left alone; 1.9 reads exactly the same files from there.
/// </summary>
public static class LegacyInstall
{
    /// <summary>
    /// The Inno install's AppId. Inno records its uninstall entry under
    /// "Software\Microsoft\Windows\CurrentVersion\Uninstall\{AppId}_is1".
    /// AppId here is "{{B1742F55-E68D-43B9-8368-F00A05154E71}" - the doubled
    /// brace in the script is Inno's escape for a literal '{' in AppId.
    /// </summary>
    public const string InnoAppId = "{B1742F55-E68D-43B9-8368-F00A05154E71}";

    /// <summary>
    /// Both spellings are tried in order. In the first, the "}}" after the hole is an escaped
    /// brace, so the key ends "}}_is1"; the second ends "}_is1".
    /// </summary>
    public static readonly string[] UninstallKeys =
    {
        @$"Software\Microsoft\Windows\CurrentVersion\Uninstall\{InnoAppId}}}_is1",
        @$"Software\Microsoft\Windows\CurrentVersion\Uninstall\{InnoAppId}_is1",
    };

    /// <summary>Run Inno's own uninstaller silently. Best-effort - a failure is
    /// logged and ignored, because the new install does not depend on it
    /// actually having run.</summary>
    public static void Remove()
    {
        try
        {
            string? uninstaller = null;
            // HKCU holds a per-user install and HKLM a per-machine one under Program Files. A key
            // missing from both leaves k null, so the path is null and the next key is tried; the
            // first key with a usable UninstallString wins.
            foreach (string key in UninstallKeys)
            {
                using RegistryKey? k = Registry.CurrentUser.OpenSubKey(key) ?? Registry.LocalMachine.OpenSubKey(key);
                uninstaller = UninstallerPath(k?.GetValue("UninstallString") as string);
                if (uninstaller != null) break;
            }

            // The registry entry can outlive its files, so a path that no longer exists counts as
            // no install.
            if (uninstaller == null || !File.Exists(uninstaller))
            {
                Log("No Inno Setup install found.");
                return;
            }

            Log($"Removing the Inno Setup install: {uninstaller}");
            using Process? p = Process.Start(new ProcessStartInfo(uninstaller,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
            { UseShellExecute = false, CreateNoWindow = true });
            // Wait, but never forever - an installer must not be able to hang
            // the app's startup.
            if (p != null && !p.WaitForExit(20_000))
                Log("The Inno uninstaller is still running after 20 seconds; leaving it to finish.");
            else
                Log($"Inno uninstaller finished (exit code {p?.ExitCode}).");

            // Runs after the wait, whichever way it ended.
            RestoreDesktopShortcut();
        }
        catch (Exception ex) { Log($"Could not remove the Inno Setup install: {ex.Message}"); }
    }

    /// <summary>Re-create the desktop shortcut from the copy in the Programs
    /// folder when the desktop one is missing.</summary>
    private static void RestoreDesktopShortcut()
    {
        try
        {
            string desktop = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.DesktopDirectory), "Brararia Plates.lnk");
            string programs = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Programs), "Brararia Plates.lnk");
            if (!File.Exists(desktop) && File.Exists(programs))
            {
                File.Copy(programs, desktop);
                Log("Put the desktop shortcut back.");
            }
        }
        catch (Exception ex) { Log($"Could not put the desktop shortcut back: {ex.Message}"); }
    }

    /// <summary>
    /// Pull the program path out of an UninstallString, which may or may not
    /// be quoted. Handles both forms.
    /// </summary>
    public static string? UninstallerPath(string? uninstallString)
    {
        // Null or blank gives null, so the caller moves on to the next key.
        if (string.IsNullOrWhiteSpace(uninstallString)) return null;
        string s = uninstallString.Trim();
        if (s.StartsWith('"'))
        {
            int close = s.IndexOf('"', 1);
            return close > 1 ? s.Substring(1, close - 1) : null;
        }
        int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? s.Substring(0, exe + 4) : s;
    }

    private static void Log(string message)
    {
        // Logging must never throw, because Remove's catch block calls Log as well.
        try
        {
            string dir = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData), "BRIREREL");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "install.log"),
                $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{System.Environment.NewLine}");
        }
        catch { }
    }
}
