/*
 * Modal text prompt. Ask builds the dialog under its owner, shows it, and returns Answer only when
 * OK has set DialogResult to true; any other close returns null. Multiline mode makes Enter add a
 * new line.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRIREREL
{
    /// <summary>Single-line or multiline question box. Ask returns null when cancelled.</summary>
    public partial class PromptDialog : Window
    {
        /// <summary>
        /// Ok_Click keeps a multiline answer exactly as typed but trims a single-line one.
        /// </summary>
        private readonly bool _multiline;

        public string Answer { get; private set; }

        private PromptDialog(string title, string label, string initial, int maxLength,
            bool multiline, string hint)
        {
            InitializeComponent();
            Title = title;
            LabelText.Text = label;
            InputBox.Text = initial;
            InputBox.MaxLength = maxLength;
            HintText.Text = hint ?? "";
            // With no hint, the hint row is collapsed and takes no space.
            HintText.Visibility = string.IsNullOrEmpty(hint)
                ? Visibility.Collapsed : Visibility.Visible;
            _multiline = multiline;
            if (multiline)
            {
                InputBox.AcceptsReturn = true;
                InputBox.TextWrapping = TextWrapping.Wrap;
                InputBox.MinHeight = 80;
                InputBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // Enter must add a line in a multiline box, so OK stops being the default button.
                OkButton.IsDefault = false;
            }
            // Focus and select-all wait until the window has loaded, so typing replaces the
            // initial text.
            Loaded += (s, e) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        /// <summary>Asks the user a question; null when cancelled.</summary>
        public static string Ask(Window owner, string title, string label,
            string initial = "", int maxLength = 120, bool multiline = false, string hint = null)
        {
            var dlg = new PromptDialog(title, label, initial, maxLength, multiline, hint)
            {
                Owner = owner
            };
            return dlg.ShowDialog() == true ? dlg.Answer : null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string value = _multiline ? InputBox.Text : InputBox.Text.Trim();
            // Blank or whitespace-only input is ignored: the dialog stays open and Answer stays
            // null.
            if (string.IsNullOrWhiteSpace(value)) return;
            Answer = value;
            DialogResult = true;
        }
    }
}
