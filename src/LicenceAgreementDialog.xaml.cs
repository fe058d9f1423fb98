/*
 * Shows licence agreement text read from a resource embedded in the executing assembly, and closes
 * when the button is clicked.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace BRIREREL
{
    public partial class LicenceAgreementDialog : Window
    {
        public LicenceAgreementDialog()
        {
            InitializeComponent();
            LoadLicenceText();
        }

        /// <summary>
        /// The resource name must match the embedded manifest name exactly; if it does not, the
        /// stream is null and LicenceText keeps its existing content.
        /// </summary>
        private void LoadLicenceText()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream("BRIREREL.Assets.LicenceAgreement.txt"))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        LicenceText.Text = reader.ReadToEnd();
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
