/*
 * Builds the about window and fills its version text once, from the running assembly's version as
 * formatted by AppVersion.Display.
 */
using System.Reflection;
using System.Windows;
using BRIREREL.Helpers;

namespace BRIREREL
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = AppVersion.Display(Assembly.GetExecutingAssembly().GetName().Version);
        }
    }
}
