using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BRIREREL.Models;
using BRIREREL.Services;

namespace BRIREREL
{
    public partial class LoadTemplateDialog : Window
    {
        /// <summary>
        /// This is set only by a successful Load. It stays null on Cancel or when the window is
        /// closed.
        /// </summary>
        public RegistrationPlateTemplate? SelectedTemplate { get; private set; }
        private readonly DatabaseService _db = new DatabaseService();
        private List<RegistrationPlateTemplate>? _allTemplates;
        private List<PlateTemplate>? _allPlateTemplates;

        public LoadTemplateDialog()
        {
            InitializeComponent();
            InitializeConverters();
            SetSizeProportionalToScreen();
            LoadTemplates();
        }

        private void InitializeConverters()
        {
        }

        /// <summary>
        /// For example, a 1920×1080 primary screen gives a 1344×648 window. Smaller screens are
        /// clamped to MinWidth 600 and MinHeight 400.
        /// </summary>
        private void SetSizeProportionalToScreen()
        {
            // Set dialog size to 70% of screen width, 60% of screen height
            this.Width = SystemParameters.PrimaryScreenWidth * 0.7;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.6;
            
            // Ensure it doesn't go below the minimum sizes
            if (this.Width < this.MinWidth)
                this.Width = this.MinWidth;
            if (this.Height < this.MinHeight)
                this.Height = this.MinHeight;
        }

        /// <summary>
        /// The plate templates are loaded alongside the saved ones so that plate ids can be turned
        /// into names for the Plate column.
        /// </summary>
        private void LoadTemplates()
        {
            try
            {
                // Load both old templates and new plate templates for easy lookup
                _allTemplates = _db.GetAllRegistrationPlateTemplates();
                _allPlateTemplates = _db.GetAllPlateTemplates();
                
                // Create items with display properties
                var templateItems = _allTemplates.Select(t => new 
                {
                    Template = t, // Store the original template for selection
                    Name = t.Name,
                    PlateName = GetPlateDisplayName(t),
                    DealerName = t.DealerName,
                    Postcode = t.Postcode,
                    FrontBorder = GetFrontBorderDisplayText(t),
                    RearBorder = GetRearBorderDisplayText(t),
                    FrontFlag = GetFrontFlagDisplayText(t),
                    RearFlag = GetRearFlagDisplayText(t),
                    LastUsed = t.LastUsed // Store DateTime for proper sorting
                }).ToList();
                
                // Each load replaces the whole ItemsSource, so any previous selection is dropped.
                TemplateListBox.ItemsSource = templateItems;

                // If there are no templates, show a helpful message
                if (!_allTemplates.Any())
                {
                    // An empty result replaces the bound empty list with a visible message row.
                    ShowNoTemplatesMessage();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading templates: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetPlateDisplayName(RegistrationPlateTemplate template)
        {
            // Check if this is a new dual-plate template (has plate IDs)
            if (template.FrontPlateTemplateId != 0 || template.RearPlateTemplateId != 0)
            {
                // An id with no matching plate template shows as "None". For example, front id 3
                // named "Standard" plus an unknown rear id gives "F:Standard / R:None".
                var frontPlate = _allPlateTemplates?.FirstOrDefault(pt => pt.Id == template.FrontPlateTemplateId);
                var rearPlate = _allPlateTemplates?.FirstOrDefault(pt => pt.Id == template.RearPlateTemplateId);
                
                string frontName = frontPlate?.Name ?? "None";
                string rearName = rearPlate?.Name ?? "None";
                
                return $"F:{frontName} / R:{rearName}";
            }
            
            // Legacy template - show as legacy
            return "Legacy Template";
        }
        
        
        private object GetBorderDisplayText(RegistrationPlateTemplate template)
        {
            // Check if this is a new dual-plate template
            if (template.FrontPlateTemplateId != 0 || template.RearPlateTemplateId != 0)
            {
                // New dual-plate template - show borders for both F/R
                if (template.FrontHasBorder && template.RearHasBorder) return "Both";
                if (template.FrontHasBorder) return "Front Only";
                if (template.RearHasBorder) return "Rear Only";
                return "None";
            }
            
            // Legacy template - show legacy border status
            return template.HasBorder ? "Yes" : "No";
        }
        
        private string GetFrontBorderDisplayText(RegistrationPlateTemplate template)
        {
            // Check if this is a new dual-plate template
            if (template.FrontPlateTemplateId != 0 || template.RearPlateTemplateId != 0)
            {
                // New dual-plate template - show Front border status
                return template.FrontHasBorder ? "Yes" : "No";
            }
            
            // Legacy template - show legacy border status
            return template.HasBorder ? "Yes" : "No";
        }
        
        private string GetRearBorderDisplayText(RegistrationPlateTemplate template)
        {
            // Check if this is a new dual-plate template
            if (template.FrontPlateTemplateId != 0 || template.RearPlateTemplateId != 0)
            {
                // New dual-plate template - show Rear border status
                return template.RearHasBorder ? "Yes" : "No";
            }
            
            // Legacy template - show legacy border status
            return template.HasBorder ? "Yes" : "No";
        }
        
        private string GetFrontFlagDisplayText(RegistrationPlateTemplate template)
        {
            // Check if this is a new dual-plate template
            if (template.FrontPlateTemplateId != 0 || template.RearPlateTemplateId != 0)
            {
                // New dual-plate template - show Front flag status
                if (template.FrontHasFlag)
                {
                    // A null position is shown as "Both".
                    return $"Yes ({template.FrontFlagPosition ?? "Both"})";
                }
                return "No";
            }
            
            // Legacy template - show legacy flag status
            if (template.HasFlag)
            {
                // Legacy templates have a single flag setting, so it is always reported as
                // covering both positions.
                return $"Yes (Both)";
            }
            return "No";
        }
        
        private string GetRearFlagDisplayText(RegistrationPlateTemplate template)
        {
            // Check if this is a new dual-plate template
            if (template.FrontPlateTemplateId != 0 || template.RearPlateTemplateId != 0)
            {
                // New dual-plate template - show Rear flag status
                if (template.RearHasFlag)
                {
                    // A null position is shown as "Both".
                    return $"Yes ({template.RearFlagPosition ?? "Both"})";
                }
                return "No";
            }
            
            // Legacy template - show legacy flag status
            if (template.HasFlag)
            {
                return $"Yes (Both)";
            }
            return "No";
        }
        
        private void ShowNoTemplatesMessage()
        {
            // Create a message that leads with save option
            var messageGrid = new Grid();
            var messageText = new TextBlock
            {
                Text = "No templates saved yet. Create your first template using the Save button!",
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Brushes.Gray,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(20)
            };
            
            messageGrid.Children.Add(messageText);
            // The message Grid goes in through ItemsSource, as the template rows do, because WPF
            // refuses a later ItemsSource while Items holds directly added items. It is then the
            // only item in the list. It has no Template property holding a
            // RegistrationPlateTemplate, so selecting it leaves Load and Delete disabled.
            TemplateListBox.ItemsSource = new[] { messageGrid };
        }

        private void ApplyFilter(string filterText)
        {
            // The fields stay null if loading threw, so filtering does nothing until a load
            // succeeds.
            if (_allTemplates == null || _allPlateTemplates == null)
                return;

            // Null, empty or whitespace-only text shows every template unfiltered.
            if (string.IsNullOrWhiteSpace(filterText))
            {
                // Show all templates
                var allItems = _allTemplates.Select(t => new 
                {
                    Template = t, // Store the original template for selection
                    Name = t.Name,
                    PlateName = GetPlateDisplayName(t),
                    DealerName = t.DealerName,
                    Postcode = t.Postcode,
                    FrontBorder = GetFrontBorderDisplayText(t),
                    RearBorder = GetRearBorderDisplayText(t),
                    FrontFlag = GetFrontFlagDisplayText(t),
                    RearFlag = GetRearFlagDisplayText(t),
                    LastUsed = t.LastUsed // Store DateTime for proper sorting
                }).ToList();
                TemplateListBox.ItemsSource = allItems;
            }
            else
            {
                // Filter by name containing the search text (case-insensitive)
                var filteredTemplates = _allTemplates
                    .Where(t => t.Name.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                
                var filteredItems = filteredTemplates.Select(t => new 
                {
                    Template = t, // Store the original template for selection
                    Name = t.Name,
                    PlateName = GetPlateDisplayName(t),
                    DealerName = t.DealerName,
                    Postcode = t.Postcode,
                    FrontBorder = GetFrontBorderDisplayText(t),
                    RearBorder = GetRearBorderDisplayText(t),
                    FrontFlag = GetFrontFlagDisplayText(t),
                    RearFlag = GetRearFlagDisplayText(t),
                    LastUsed = t.LastUsed // Store DateTime for proper sorting
                }).ToList();
                
                TemplateListBox.ItemsSource = filteredItems;

                // Show message if no results
                if (!filteredItems.Any())
                {
                    var messageGrid = new Grid();
                    var messageText = new TextBlock
                    {
                        Text = $"No templates found matching '{filterText}'",
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = Brushes.Gray,
                        FontStyle = FontStyles.Italic,
                        Margin = new Thickness(20)
                    };
                    
                    messageGrid.Children.Add(messageText);
                    // The message goes in through ItemsSource, as in ShowNoTemplatesMessage.
                    TemplateListBox.ItemsSource = new[] { messageGrid };
                }
            }
        }

        private void TemplateListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rows are anonymous objects, so the wrapped template can only be read through
            // reflection on the "Template" property. Only such rows count as a selection; the
            // placeholder message row does not.
            bool hasSelection = TemplateListBox.SelectedItem != null && 
                               TemplateListBox.SelectedItem.GetType().GetProperty("Template")?.GetValue(TemplateListBox.SelectedItem) is RegistrationPlateTemplate;
            LoadButton.IsEnabled = hasSelection;
            DeleteButton.IsEnabled = hasSelection;
        }

        private void TemplateListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This mirrors the Load button's enabled state, so double-clicking the message row or
            // empty space does nothing.
            if (LoadButton.IsEnabled)
            {
                Load_Click(sender, e);
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ApplyFilter(textBox.Text);
            }
        }
        
        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (SearchTextBox != null)
            {
                SearchTextBox.Clear();
                ApplyFilter(string.Empty);
                SearchTextBox.Focus();
            }
        }
        
        private void Load_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = TemplateListBox.SelectedItem;
            if (selectedItem != null)
            {
                // The row is an anonymous type, so reflection is the only way to reach the
                // template it wraps.
                var templateProperty = selectedItem.GetType().GetProperty("Template");
                if (templateProperty?.GetValue(selectedItem) is RegistrationPlateTemplate template)
                {
                    SelectedTemplate = template;
                    // The last-used time is recorded before the dialog closes, so the next listing
                    // reflects this use.
                    _db.UpdateRegistrationPlateTemplateLastUsed(template.Id);
                    DialogResult = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. Every step after the await is inside
        /// the try or swallowed by the sync, so no exception escapes to the dispatcher.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = TemplateListBox.SelectedItem;
            if (selectedItem != null)
            {
                var templateProperty = selectedItem.GetType().GetProperty("Template");
                if (templateProperty?.GetValue(selectedItem) is RegistrationPlateTemplate template)
                {
                    var result = MessageBox.Show(
                        $"Are you sure you want to delete the template '{template.Name}'?\n\nThis action cannot be undone.",
                        "Confirm Delete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            var templateName = template.Name;
                            // Deletion happens before the list is reloaded, so the deleted row
                            // disappears from the refresh. The name was captured above so the
                            // confirmation can still show it.
                            _db.DeleteRegistrationPlateTemplate(template.Id);
                            
                            // Refresh the template list, keeping the search that is still shown
                            LoadTemplates();
                            if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
                                ApplyFilter(SearchTextBox.Text);
                            
                            // Show success message
                            MessageBox.Show(
                                $"Template '{templateName}' has been deleted.",
                                "Template Deleted",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            
                            // Sync all templates to API after deletion
                            await SyncAllTemplatesAfterDeletion();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error deleting template: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        private async Task SyncAllTemplatesAfterDeletion()
        {
            try
            {
                // Disposal of the service happens only after the awaited sync completes.
                using var apiService = new ApiService();
                
                var result = await apiService.SyncPlateTemplatesAsync();
                
                if (result.IsSuccess)
                {
                    var remainingCount = _db.CountRegistrationPlateTemplates();
                }
                else
                {
                    // Handle authentication errors silently
                    if (result.RequiresReauthentication)
                    {
                        // Authentication failures end the sync with no prompt to the user.
                        return;
                    }
                    
                    // Check if it's a network connectivity issue
                    IsNetworkError(result.ErrorMessage);
                }
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
                // Network is down - silently handle, will sync automatically when back online
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Network socket issue - silently handle, will sync automatically when back online
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // HTTP request failed - silently handle, will sync automatically when API is back
            }
            catch (TaskCanceledException)
            {
                // Request was cancelled/timed out - silently handle, will sync automatically when API is back
            }
            catch (Exception)
            {
                // Ignore any other unexpected errors
            }
        }
        
        /// <summary>
        /// Null or empty messages are never treated as network errors. Otherwise this is a
        /// case-insensitive substring match, so "DNS lookup failed" returns true.
        /// </summary>
        private bool IsNetworkError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return false;
                
            var networkErrorIndicators = new[]
            {
                "network error",
                "no internet",
                "connection failed", 
                "dns",
                "timeout",
                "unreachable",
                "connection refused",
                "network is unreachable",
                "name resolution failed",
                "connection timed out",
                "api url not configured"
            };
            
            return networkErrorIndicators.Any(indicator => 
                errorMessage.Contains(indicator, StringComparison.OrdinalIgnoreCase));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window also closes it. The button's IsCancel makes
            // Esc take this path too.
            DialogResult = false;
            Close();
        }

    }
    
    public class BoolToYesNoConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a bool, including null, is shown as "No".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool boolValue)
                return boolValue ? "Yes" : "No";
            return "No";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only "Yes", in any letter case, converts back to true. Every other string or value
            // gives false.
            if (value is string stringValue)
                return stringValue.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            return false;
        }
    }
}
