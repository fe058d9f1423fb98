using System.Windows;
using System.Windows.Controls;
using BRIREREL.Services;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// Merchant-defined top-bar buttons, stored in UserDetails.JsonData under
    /// "CustomButtons". Each entry opens its URL in the default browser, so the
    /// main windows carry the merchant's own links (Facebook, website...) up top.
    /// </summary>
    public static class MerchantButtons
    {
        /// <summary>
        /// Clears the panel and adds one button per CustomButtons entry that
        /// has both a label and a URL. Parse errors are swallowed so a corrupt
        /// JsonData doesn't blow up window construction.
        /// </summary>
        public static void Fill(Panel panel, Style style, DatabaseService db)
        {
            // The panel is cleared before the try, so a failed load leaves no stale buttons
            // behind.
            panel.Children.Clear();
            try
            {
                var json = db.GetUserDetails();
                // With no stored details there are no buttons, and the panel stays empty.
                if (string.IsNullOrEmpty(json)) return;

                var details = new Models.UserDetails { JsonData = json };
                var buttons = details.CustomButtons;
                if (buttons == null) return;

                foreach (var definition in buttons)
                {
                    // An entry is skipped if either its label or its URL is blank.
                    if (string.IsNullOrWhiteSpace(definition.Label) ||
                        string.IsNullOrWhiteSpace(definition.Url)) continue;

                    var button = new Button
                    {
                        Content = definition.Label,
                        Tag = definition.Url,
                        Height = 32,
                        Padding = new Thickness(14, 0, 14, 0),
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 0, 8, 0),
                        Style = style,
                        ToolTip = definition.Url
                    };
                    // The foreach variable is fresh on each pass, so each handler opens its own
                    // entry's URL.
                    button.Click += (s, _) => Open(definition.Url);
                    panel.Children.Add(button);
                }
            }
            catch
            {
            }
        }

        private static void Open(string url)
        {
            try
            {
                // UseShellExecute hands the string to the shell, which opens it with the default
                // handler. In .NET the default is false, which would treat the URL as an
                // executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                // A failure is reported to the user instead of escaping the click handler.
                MessageBox.Show("Could not open the link: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
