/*
 * Asks for the bottom line gap in whole millimetres through a text box and accepts only 0 to 10 on
 * Save. The result is exposed as SelectedGapMm when DialogResult is true; on Cancel it keeps the
 * caller's value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BRIREREL
{
    public partial class BottomLineGapDialog : Window
    {
        public int SelectedGapMm { get; private set; }

        public const int DefaultGapMm = 4;

        public BottomLineGapDialog(int currentGapMm)
        {
            InitializeComponent();
            SelectedGapMm = currentGapMm;
            GapInput.Text = currentGapMm.ToString();
        }

        private void GapInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must parse as an integer, so digits pass while a lone minus sign or
            // a letter is stopped before it reaches the box.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            // Only the text changes here; SelectedGapMm is set later, once Save validates the
            // text.
            GapInput.Text = DefaultGapMm.ToString();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The range check is inclusive, so "10" is accepted while "11" shows the warning and
            // keeps the dialog open with SelectedGapMm unchanged.
            if (int.TryParse(GapInput.Text.Trim(), out int value) && value >= 0 && value <= 10)
            {
                SelectedGapMm = value;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please enter a value between 0 and 10.", "Invalid Value",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
