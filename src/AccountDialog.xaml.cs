using System.Windows;
using BRIREREL.Helpers;
using BRIREREL.Services;

namespace BRIREREL
{
    /// <summary>
    /// Shows the signed-in account as start-up last stored it from the portal; nothing is fetched
    /// here.
    /// </summary>
    public partial class AccountDialog : Window
    {
        public AccountDialog()
        {
            InitializeComponent();
            LoadAccount();
        }

        private void LoadAccount()
        {
            var user = new DatabaseService().GetUserDetailsObject();
            if (user == null) return;

            NameText.Text = user.Name;
            EmailText.Text = user.Email;
            MachinesText.Text = $"{user.MachineCount} of {user.MachineLimit} in use";
            BsauPrefixText.Text = user.BsauPrefix;
            ShowroomText.Text = user.ShowroomEnabled ? "Enabled" : "Not enabled";
            LogoImage.Source = CompanyLogoHelper.LoadLogo();
        }
    }
}
