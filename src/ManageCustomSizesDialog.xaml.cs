/*
 * Lists custom plate templates from DatabaseService and lets the user create, edit and delete them
 * through one shared form. The form has two modes, chosen by _editingId. EditCustomSize_Click
 * fills the form and sets the id. CreateCustomSize_Click then either updates that template or
 * saves a new one. ResetForm clears the id and restores create mode. After each successful change
 * the list is reloaded and CustomSizesChanged is raised, so subscribers can react to the new set
 * of templates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRIREREL.Services;
using BRIREREL.Models;

namespace BRIREREL
{
    public partial class ManageCustomSizesDialog : Window
    {
        /// <summary>
        /// Each dialog instance creates its own DatabaseService, and every list refresh and lookup
        /// goes through it.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService();
        /// <summary>
        /// Null means the form creates a new template; a value is the Id of the template being
        /// edited. EditCustomSize_Click sets it, and ResetForm clears it.
        /// </summary>
        private int? _editingId = null;

        /// <summary>
        /// Raised only after a successful create, update or delete, never after a cancel, a
        /// validation failure or an exception.
        /// </summary>
        public event EventHandler? CustomSizesChanged;

        public ManageCustomSizesDialog()
        {
            InitializeComponent();
            LoadCustomSizes();
        }

        /// <summary>
        /// Rebinds the list to a fresh query on each call. When there are zero custom templates,
        /// the empty-state text is shown and the list is collapsed; otherwise the reverse. It runs
        /// once on construction and again after each change.
        /// </summary>
        private void LoadCustomSizes()
        {
            var customTemplates = _db.GetCustomPlateTemplates();
            CustomSizesList.ItemsSource = customTemplates;
            NoCustomSizesText.Visibility = customTemplates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CustomSizesList.Visibility = customTemplates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CreateCustomSize_Click(object sender, RoutedEventArgs e)
        {
            // Validate inputs
            if (string.IsNullOrWhiteSpace(NameInput.Text))
            {
                MessageBox.Show("Please enter a name for the custom size.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameInput.Focus();
                return;
            }

            // A width that fails to parse as an int and a width that is zero or negative are
            // rejected alike. For example, "12.5" fails TryParse and "0" fails the range check.
            if (!int.TryParse(WidthInput.Text, out int width) || width <= 0)
            {
                MessageBox.Show("Please enter a valid width in millimeters.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                WidthInput.Focus();
                return;
            }

            if (!int.TryParse(HeightInput.Text, out int height) || height <= 0)
            {
                MessageBox.Show("Please enter a valid height in millimeters.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                HeightInput.Focus();
                return;
            }

            // With no selection the line count stays 1. Otherwise the selected item's text is
            // parsed as the count, so these combo items are expected to hold digits.
            int numberOfLines = 1;
            if (NumberOfLinesInput.SelectedItem is ComboBoxItem selectedItem)
            {
                numberOfLines = int.Parse(selectedItem.Content.ToString() ?? "1");
            }

            string fontName = "Standard";
            if (FontStyleInput.SelectedItem is ComboBoxItem fontItem)
            {
                fontName = fontItem.Content.ToString() ?? "Standard";
            }

            // An empty or blank offset box means 0. Any other text must parse to an int of 0 or
            // more: "" gives 0, "5" gives 5, and "-3" is rejected.
            int bsauOffset = 0;
            if (!string.IsNullOrWhiteSpace(BSAUOffsetInput.Text))
            {
                if (!int.TryParse(BSAUOffsetInput.Text, out bsauOffset) || bsauOffset < 0)
                {
                    MessageBox.Show("Please enter a valid BSAU offset (0 or greater).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BSAUOffsetInput.Focus();
                    return;
                }
            }

            // Create the template
            var template = new PlateTemplate
            {
                Name = NameInput.Text.Trim(),
                WidthMm = width,
                HeightMm = height,
                NumberOfLines = numberOfLines,
                FontName = fontName,
                BSAUOffset = bsauOffset,
                IsCustom = true
            };

            try
            {
                // The mode comes only from _editingId, so the same button and validation serve
                // both creating and editing.
                if (_editingId.HasValue)
                {
                    // Update existing
                    template.Id = _editingId.Value;
                    bool updated = _db.UpdateCustomPlateTemplate(template);
                    if (updated)
                    {
                        MessageBox.Show($"Custom size '{template.Name}' updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // Returning here skips ResetForm, so the form stays in edit mode with the
                        // user's values still in it.
                        MessageBox.Show("Could not update the template. It may no longer exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Create new
                    _db.SaveCustomPlateTemplate(template);
                    MessageBox.Show($"Custom size '{template.Name}' created successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // ResetForm runs before the reload so that _editingId is null and the next click
                // creates a new template.
                ResetForm();
                LoadCustomSizes();
                CustomSizesChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // _editingId is still set here because ResetForm was not reached, so the message
                // names the mode that failed.
                string action = _editingId.HasValue ? "updating" : "creating";
                MessageBox.Show($"Error {action} custom size: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteCustomSize_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries the template Id in its Tag. A sender that is not a Button,
            // or a Tag that is not an int, is ignored without a message.
            if (sender is Button button && button.Tag is int templateId)
            {
                // Reads all custom templates again to get the name for the confirmation. The
                // result is null if the template is gone from the database.
                var template = _db.GetCustomPlateTemplates().Find(t => t.Id == templateId);
                if (template == null)
                {
                    MessageBox.Show("Template not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var result = MessageBox.Show(
                    $"Are you sure you want to delete the custom size '{template.Name}'?\n\nThis action cannot be undone.",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // A false result means nothing was deleted, and then the list is not
                        // reloaded and no event is raised.
                        bool deleted = _db.DeleteCustomPlateTemplate(templateId);
                        if (deleted)
                        {
                            MessageBox.Show($"Custom size '{template.Name}' deleted.", "Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
                            LoadCustomSizes();
                            CustomSizesChanged?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            MessageBox.Show("Could not delete the template. It may not be a custom template.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error deleting custom size: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the form to create mode: it clears the inputs, selects the first item in each
        /// combo, sets the offset to "0" and undoes every visual change made by
        /// EditCustomSize_Click.
        /// </summary>
        private void ResetForm()
        {
            _editingId = null;
            NameInput.Text = "";
            WidthInput.Text = "";
            HeightInput.Text = "";
            NumberOfLinesInput.SelectedIndex = 0;
            FontStyleInput.SelectedIndex = 0;
            BSAUOffsetInput.Text = "0";

            // Restore create mode
            CreateButton.Content = "Create Custom Size";
            CancelEditButton.Visibility = Visibility.Collapsed;
            FormSectionHeader.Text = "CREATE NEW CUSTOM SIZE";
            EditingLabel.Visibility = Visibility.Collapsed;
            // The border brush is parsed from a hex string each time; the edit-mode color is set
            // in EditCustomSize_Click.
            FormBorder.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#E2E8F0")!;
        }

        private void EditCustomSize_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same Tag convention as the delete handler, so only a Button with an int Tag
            // goes on to the lookup.
            if (sender is not Button button || button.Tag is not int templateId) return;
            var template = _db.GetCustomPlateTemplates().Find(t => t.Id == templateId);
            if (template == null)
            {
                MessageBox.Show("Template not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Populate the form with the existing values
            _editingId = templateId;
            NameInput.Text = template.Name;
            WidthInput.Text = template.WidthMm.ToString();
            HeightInput.Text = template.HeightMm.ToString();
            BSAUOffsetInput.Text = template.BSAUOffset.ToString();

            // Select the right number of lines
            foreach (ComboBoxItem item in NumberOfLinesInput.Items)
            {
                // Items are matched by their text. If no item matches the stored count, the combo
                // keeps its earlier selection.
                if (item.Content?.ToString() == template.NumberOfLines.ToString())
                {
                    NumberOfLinesInput.SelectedItem = item;
                    break;
                }
            }

            // Select the right font
            foreach (ComboBoxItem item in FontStyleInput.Items)
            {
                // The font is matched by exact text. A stored name with no matching item leaves
                // the previous selection in place.
                if (item.Content?.ToString() == template.FontName)
                {
                    FontStyleInput.SelectedItem = item;
                    break;
                }
            }

            // Switch form to edit mode
            CreateButton.Content = "Save Changes";
            CancelEditButton.Visibility = Visibility.Visible;
            FormSectionHeader.Text = "EDIT CUSTOM SIZE";
            EditingLabel.Text = $"Editing: {template.Name}";
            EditingLabel.Visibility = Visibility.Visible;
            FormBorder.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B")!;

            // Focus the name input
            NameInput.Focus();
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            ResetForm();
        }

        /// <summary>
        /// Blocks any typed text that is not all digits, so minus signs and decimal points cannot
        /// be entered through typing.
        /// </summary>
        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
