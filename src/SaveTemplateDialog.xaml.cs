/*
 * Collects either a new template name or an existing registration plate template to overwrite, and
 * hands the choice back through TemplateName, SelectedExistingTemplate and DialogResult. The
 * constructor loads the saved templates into the combo box. After that, the radio-button, combo
 * and text-box handlers all pass through UpdateSelectedTemplateDetails, which rewrites the details
 * text and, in overwrite mode, records the matched template. Save_Click validates according to the
 * current mode, asks for confirmation before any overwrite, then sets the result properties and
 * closes. Enter and Escape in the name box reuse the Save and Cancel handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRIREREL.Models;
using BRIREREL.Services;

namespace BRIREREL
{
    public partial class SaveTemplateDialog : Window
    {
        private readonly DatabaseService _db = new DatabaseService();
        /// <summary>
        /// Stays null if the database call in LoadExistingTemplates throws, which is why the
        /// lookups below either test it or use null-conditional access.
        /// </summary>
        private List<RegistrationPlateTemplate> _existingTemplates;

        /// <summary>
        /// Set only by Save_Click on a confirmed save: the trimmed typed name in create mode, or
        /// the existing template's stored name when overwriting.
        /// </summary>
        public string TemplateName { get; private set; }
        /// <summary>
        /// Can be non-null after a create-mode save as well, when the typed name equals an existing
        /// template and the user agrees to overwrite it.
        /// </summary>
        public RegistrationPlateTemplate SelectedExistingTemplate { get; private set; }
        /// <summary>
        /// Reads the radio button live, so it reports the current UI state; it is false when the
        /// button is null.
        /// </summary>
        public bool IsOverwriteMode => OverwriteExistingRadioButton?.IsChecked == true;

        public SaveTemplateDialog()
        {
            // Templates are loaded before UpdateUI so the combo already has its items, and focus
            // and select-all come last so the user can type over the name straight away.
            InitializeComponent();
            SetSizeProportionalToScreen();
            LoadExistingTemplates();
            UpdateUI();
            TemplateNameTextBox?.Focus();
            TemplateNameTextBox?.SelectAll();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so templates are loaded before the
        /// suggested name is written, then refreshes the details to match that name.
        /// </summary>
        public SaveTemplateDialog(string suggestedName) : this()
        {
            if (TemplateNameTextBox != null)
                TemplateNameTextBox.Text = suggestedName;

            UpdateSelectedTemplateDetails();
        }

        /// <summary>
        /// Uses the primary screen only; for example, 1920 x 1080 gives 768 x 540 before the
        /// minimum-size clamp below.
        /// </summary>
        private void SetSizeProportionalToScreen()
        {
            // Make dialog roughly 40% wide and 50% high of the primary screen.
            this.Width = SystemParameters.PrimaryScreenWidth * 0.4;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.5;

            // Enforce the minimum size - for smaller resolutions
            if (this.Width < this.MinWidth) this.Width = this.MinWidth;
            if (this.Height < this.MinHeight) this.Height = this.MinHeight;
        }

        /// <summary>
        /// A load failure is reported in a message box instead of being thrown, so the dialog still
        /// opens with an empty combo.
        /// </summary>
        private void LoadExistingTemplates()
        {
            try
            {
                _existingTemplates = _db.GetAllRegistrationPlateTemplates();

                if (ExistingTemplatesComboBox != null)
                {
                    // Bind the combo to the saved templates
                    ExistingTemplatesComboBox.ItemsSource = _existingTemplates;

                    // Select the first template
                    if (_existingTemplates.Any())
                        ExistingTemplatesComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading existing templates: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The details text depends on the mode as well as the layout, so a mode switch refreshes
        /// both.
        /// </summary>
        private void SaveMode_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUI();
            UpdateSelectedTemplateDetails();
        }

        /// <summary>
        /// Only toggles section visibility and the button caption; SelectedExistingTemplate is left
        /// for UpdateSelectedTemplateDetails to maintain.
        /// </summary>
        private void UpdateUI()
        {
            if (CreateNewRadioButton?.IsChecked == true)
            {
                // Show the template name text box
                if (NewTemplateSection != null)
                    NewTemplateSection.Visibility = Visibility.Visible;

                // Hide the existing template selection
                if (ExistingTemplateSection != null)
                    ExistingTemplateSection.Visibility = Visibility.Collapsed;

                // Change the button text for saving a new template
                if (SaveButton != null)
                    SaveButton.Content = "Save New";
            }
            else
            {
                // Hide the template name text box
                if (NewTemplateSection != null)
                    NewTemplateSection.Visibility = Visibility.Collapsed;

                // Show the existing template selection
                if (ExistingTemplateSection != null)
                    ExistingTemplateSection.Visibility = Visibility.Visible;

                // Change the button text for overwriting
                if (SaveButton != null)
                    SaveButton.Content = "Overwrite";
            }
        }

        private void ExistingTemplatesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedTemplateDetails();
        }

        /// <summary>
        /// In create mode this only writes the details text. In overwrite mode it resolves the
        /// target from the combo's selection or its typed text, then shows that template's fields
        /// or a hint. It returns without doing anything when the details block does not exist, and
        /// in that case SelectedExistingTemplate is not updated either.
        /// </summary>
        private void UpdateSelectedTemplateDetails()
        {
            if (SelectedTemplateDetails == null)
                return;

            if (CreateNewRadioButton?.IsChecked == true)
            {
                var name = TemplateNameTextBox?.Text?.Trim();
                if(string.IsNullOrWhiteSpace(name))
                {
                    SelectedTemplateDetails.Text = "Enter a template name above.";
                }
                else
                {
                    SelectedTemplateDetails.Text = $"Creating new template: '{name}'";
                }
            }
            else
            {
                var typedInComboName = ExistingTemplatesComboBox?.Text?.Trim();
                var selected = ExistingTemplatesComboBox?.SelectedItem as RegistrationPlateTemplate;

                // If the user has started typing a name that matches a template, surface that as the choice
                if (selected==null && !string.IsNullOrWhiteSpace(typedInComboName) && _existingTemplates!=null)
                {
                    // Case-insensitive prefix match where list order decides: typing "sh" with
                    // "Showroom A" listed before "Shop" picks "Showroom A".
                    var match = _existingTemplates.FirstOrDefault(t =>
                        t.Name.StartsWith(typedInComboName, StringComparison.OrdinalIgnoreCase));

                    if(match != null)
                    {
                        // Setting SelectedItem can raise SelectionChanged and re-enter this
                        // method; the nested pass finds a selection and so skips this lookup.
                        ExistingTemplatesComboBox.SelectedItem = match;
                        selected = match;
                        // Show the full name of the matched template
                        ExistingTemplatesComboBox.Text = match.Name;
                    }
                }

                if (selected != null)
                {
                    SelectedTemplateDetails.Text =
                        $"Overwriting: '{selected.Name}'\n" +
                        $"Dealer: {selected.DealerName ?? "None"}\n" +
                        $"Postcode: {selected.Postcode ?? "None"}\n" +
                        $"Border: {(selected.HasBorder ? "Yes" : "No")}\n" +
                        $"Last used: {selected.LastUsed:yyyy-MM-dd HH:mm}";

                    // Copies the chosen name into the new-name box, so switching back to create
                    // mode starts from that name.
                    if (TemplateNameTextBox != null)
                    {
                        TemplateNameTextBox.Text = selected.Name;
                    }

                    // Remember the item we are going to overwrite - Save_Click uses this directly so
                    // it does not have to rely on SelectedItem still being set at the time it is read
                    SelectedExistingTemplate = selected;
                }
                else
                {
                    // Without a match the stored target is cleared below, so Save_Click falls back
                    // to the combo's SelectedItem.
                    if(string.IsNullOrWhiteSpace(typedInComboName))
                    {
                        SelectedTemplateDetails.Text = "Select a template to overwrite.";
                    }
                    else
                    {
                        SelectedTemplateDetails.Text = $"No template found matching '{typedInComboName}'.";
                    }
                    SelectedExistingTemplate = null;
                }
            }
        }

        /// <summary>
        /// Validates and confirms according to the mode, and only on success sets the result
        /// properties and closes with DialogResult true; every early return leaves the dialog open.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (CreateNewRadioButton?.IsChecked == true)
            {
                // Creating a new template
                var templateName = TemplateNameTextBox?.Text?.Trim();

                // Validate the template name
                if (string.IsNullOrWhiteSpace(templateName))
                {
                    MessageBox.Show("Please enter a template name.", "Invalid Name",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (TemplateNameTextBox != null)
                        TemplateNameTextBox.Focus();
                    return;
                }

                // The limit is checked after trimming, so 50 characters with surrounding spaces
                // pass, while 51 real characters are rejected.
                if (templateName.Length > 50)
                {
                    MessageBox.Show("Template name must be 50 characters or less.", "Name Too Long",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (TemplateNameTextBox != null)
                        TemplateNameTextBox.Focus();
                    return;
                }

                // A pick left from overwrite mode must not turn this new pair into an overwrite.
                SelectedExistingTemplate = null;

                // Check if a template with this name already exists
                var nameExists = _existingTemplates?.Any(t =>
                    t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase)) == true;

                // A name that already exists, compared without regard to case, turns the create
                // into an overwrite only after the user answers Yes.
                if (nameExists)
                {
                    var overwriteConfirm = MessageBox.Show(
                        $"A template named '{templateName}' already exists. Do you want to overwrite it?",
                        "Template Exists", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (overwriteConfirm == MessageBoxResult.No)
                    {
                        if (TemplateNameTextBox != null)
                        {
                            TemplateNameTextBox.Focus();
                            TemplateNameTextBox.SelectAll();
                        }
                        return;
                    }

                    // Find the existing template to overwrite
                    SelectedExistingTemplate = _existingTemplates.First(t =>
                        t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                }

                TemplateName = templateName;
            }
            else
            {
                // Overwriting an existing template - prefer the item found by the last lookup
                var selectedTemplate = SelectedExistingTemplate ?? ExistingTemplatesComboBox?.SelectedItem as RegistrationPlateTemplate;
                // Null here means no typed-name match and no combo selection.
                if (selectedTemplate == null)
                {
                    MessageBox.Show("Please select a template to overwrite.", "No Template Selected",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var confirmOverwrite = MessageBox.Show(
                    $"Are you sure you want to overwrite the template '{selectedTemplate.Name}'?\n\nThis action cannot be undone.",
                    "Confirm Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (confirmOverwrite == MessageBoxResult.No)
                    return;

                // Stored again because the value may have come from the combo's SelectedItem
                // rather than from the last lookup.
                SelectedExistingTemplate = selectedTemplate;
                TemplateName = selectedTemplate.Name;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Enter and Escape act only while the name box has focus, and they run exactly the same
        /// paths as the buttons.
        /// </summary>
        private void TemplateNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Save_Click(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, e);
            }
        }

        /// <summary>
        /// Keeps the create-mode details line in step with every keystroke.
        /// </summary>
        private void TemplateNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedTemplateDetails();
        }
    }
}
