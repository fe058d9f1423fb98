using System;
using System.Windows;

namespace BRIREREL
{
    /// <summary>
    /// The start-up window. App hides it while the sign-in prompt is up and shows it again
    /// afterwards, so it is only closed once start-up has finished or been abandoned. It is not
    /// topmost, because App shows owner-less message boxes while it is visible.
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// App calls this from worker threads as well as from the UI thread; the text block may
        /// only be touched on its own thread, so other threads hand the text to the dispatcher.
        /// </summary>
        public void UpdateStatus(string status)
        {
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateStatus(status)));
                return;
            }
            StatusText.Text = status;
        }
    }
}
