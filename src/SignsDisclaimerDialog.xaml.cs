using System.Windows;

namespace BRIREREL
{
    /// <summary>
    /// The notice shown before the sign designer opens. Only Accept gives true; Decline
    /// (IsCancel) or closing the window gives false.
    /// </summary>
    public partial class SignsDisclaimerDialog : Window
    {
        public SignsDisclaimerDialog()
        {
            InitializeComponent();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
