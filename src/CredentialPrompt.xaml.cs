/*
 * Shows a draggable login window whose username and password are read live from its controls and
 * checked by a callback supplied by the caller. Failures set LoginError, which raises
 * PropertyChanged so the bound XAML can show the message, since DataContext is the window itself.
 * SetError lets the caller push its own message through the same path. DialogResult becomes true
 * only when the callback returns true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace BRIREREL
{
    public partial class CredentialPrompt : Window, INotifyPropertyChanged
    {
        public string Username => UsernameBox.Text;
        public string Password => PasswordBox.Password;
        private string _loginError;
        public string LoginError
        {
            get => _loginError;
            // Every set raises PropertyChanged, even when the text is unchanged.
            set { _loginError = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Receives the username first, then the password. When this is left null, every login
        /// attempt with both fields filled reports authentication failure, because a null result
        /// never equals true.
        /// </summary>
        public Func<string, string, bool>? AuthenticateCallback { get; set; }

        public CredentialPrompt()
        {
            InitializeComponent();
            DataContext = this;
            MouseLeftButtonDown += CredentialPrompt_MouseLeftButtonDown;
        }

        private void CredentialPrompt_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove may only be called while the left button is held down, hence the state
            // check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Basic validation
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
            {
                LoginError = "Please enter both username and password.";
                return;
            }

            // Call auth callback if set
            if (AuthenticateCallback?.Invoke(Username, Password) == true)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                LoginError = "Authentication failed. Please try again.";
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system's default handler open the address. A failure to
                // launch it is shown in a message box instead of propagating.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://portal.plateportal.example/forgot-password",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open the reset password page: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public void SetError(string message)
        {
            LoginError = message;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
