namespace BRIREREL.Helpers;

/// <summary>
/// Swaps between the plate designer and the sign designer, and remembers the open windows.
/// Both windows stay alive for the whole session, so switching back and forth never loses
/// anything.
/// </summary>
public static class ScreenSwitcher
{
    /// <summary>
    /// Set once through Register. Until then, ShowShowroom and ShowPlates do nothing.
    /// </summary>
    private static MainWindow? _plates;
    private static ShowroomWindow? _showroom;
    private static bool _disclaimerAccepted;

    public static void Register(MainWindow plates) => _plates = plates;

    /// <summary>
    /// Only a visible window counts, so a showroom hidden behind the plate screen reads as not
    /// open.
    /// </summary>
    public static bool IsShowroomOpen => _showroom is { IsVisible: true };

    public static bool ShowroomAllowed(Services.DatabaseService db)
    {
        // Null means the user row could not be read — allow, so a DB hiccup does not lock the
        // only login method out. An explicit false (admin turned it off) blocks.
        var user = db.GetUserDetailsObject();
        return user?.ShowroomEnabled ?? true;
    }

    public static void ShowShowroom()
    {
        var plates = _plates;
        if (plates is null) return;

        // This is checked on every call, so an explicit false also blocks reopening a window that
        // already exists.
        if (!ShowroomAllowed(new Services.DatabaseService()))
        {
            System.Windows.MessageBox.Show(plates, "The sign designer is not available for your account.",
                "Signs", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Once per session. Acceptance is kept in memory only.
        if (!_disclaimerAccepted)
        {
            // A declined dialog leaves the flag false, so the notice is shown again on the next
            // attempt.
            if (!ConfirmDisclaimer(plates)) return;
            _disclaimerAccepted = true;
        }

        if (_showroom is null)
        {
            _showroom = new ShowroomWindow();
            // Clearing the field makes the next ShowShowroom build a fresh window instead of
            // reusing a closed one.
            _showroom.Closed += (_, _) => _showroom = null;
            Swap(plates, _showroom);
        }
        else
            Swap(plates, _showroom);
    }

    /// <summary>Returns false if the user backs out. Logged, best effort — a log failure must
    /// never stop the designer opening.</summary>
    private static bool ConfirmDisclaimer(System.Windows.Window owner)
    {
        // ShowDialog returns bool?, and only an explicit true counts as acceptance.
        var accepted = new SignsDisclaimerDialog { Owner = owner }.ShowDialog() == true;
        if (accepted)
        {
            try { new Services.DatabaseService().WriteLog("Signs legal disclaimer accepted", "Info", "Signs"); }
            catch (System.Exception) { /* logging is never fatal */ }
        }
        return accepted;
    }

    public static void ShowPlates()
    {
        var plates = _plates;
        if (plates is null) return;

        if (_showroom is { IsVisible: true } showroom)
        {
            // PrepareToHide has to run before Swap hides the window.
            showroom.PrepareToHide();
            Swap(showroom, plates);
            return;
        }

        plates.Show();
        plates.Activate();
    }

    /// <summary>
    /// True when the app may exit. If the sign editor has unsaved work, it is brought to the
    /// front along with its prompt, whichever window initiated the close.
    /// </summary>
    public static bool ConfirmAppClose()
    {
        var sign = _showroom;
        if (sign is not { HasUnsavedChanges: true }) return true;

        var visible = sign.IsVisible;
        // A hidden editor is shown so its prompt is visible. If the user cancels, it is hidden
        // again so the session looks as it did before.
        if (!visible) sign.Show();
        var allowed = sign.ConfirmExit();
        if (!allowed && !visible) sign.Hide();
        return allowed;
    }

    public static void CloseShowroom()
    {
        var showroom = _showroom;
        // The field is cleared before closing, so IsShowroomOpen and ShowShowroom never see a
        // window that is part-way through closing.
        _showroom = null;
        showroom?.CloseForExit();
    }

    private static void Swap(System.Windows.Window from, System.Windows.Window to)
    {
        // Carry geometry across so the user's monitor and size are preserved.
        if (from.WindowState == System.Windows.WindowState.Normal
            && to.WindowState == System.Windows.WindowState.Normal)
        {
            to.Left = from.Left;
            to.Top = from.Top;
            to.Width = from.Width;
            to.Height = from.Height;
        }

        // A minimised source would otherwise leave the target minimised too, so the target opens
        // maximised instead.
        to.WindowState = from.WindowState == System.Windows.WindowState.Minimized
            ? System.Windows.WindowState.Maximized
            : from.WindowState;
        // The target is shown before the source is hidden, so one of the two windows is always on
        // screen.
        to.Show();
        to.Activate();
        from.Hide();
    }
}
