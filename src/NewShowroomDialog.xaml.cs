using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRIREREL.Helpers;
using BRIREREL.Helpers.SignLibrary;
using BRIREREL.Models.Showroom;
using BRIREREL.Services;

namespace BRIREREL;

/// <summary>
/// Asks for the basics of a new page when it is made: a blank canvas of a chosen size, or a
/// sign from the library laid out on top of one.
///
/// Gathering the answer and building the page are kept on either side of each other:
/// <see cref="Result"/> and <see cref="ChosenSign"/> are all there is to it, and the
/// <see cref="SignLayout"/> the page is built from is in <c>Helpers/SignLibrary/</c> where a test
/// can reach it.
/// </summary>
public partial class NewShowroomDialog : Window
{
    private const double MinSizeMm = 10;
    private const double MaxSizeMm = 5000;
    private const double CardWidth = 200;  // a thumbnail's space; every card is the same width

    private readonly List<SignCard> _cards;
    private SignCategory? _category;
    private int _thumbnailRound;

    /// <summary>One size offered by the library, abstracted from a stored plate template so the
    /// same choice can be offered without one (a blank design has no database behind it).</summary>
    internal sealed class PlateChoice
    {
        public string Name { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }

        /// <summary>A stored template to resolve the plate by, rather than the numbers; null for
        /// the library's fixed sizes, where there is no row to match.</summary>
        public int? PlateTemplateId { get; }

        public PlateChoice(string name, double widthMm, double heightMm, int? plateTemplateId)
        {
            Name = name;
            WidthMm = widthMm;
            HeightMm = heightMm;
            PlateTemplateId = plateTemplateId;
        }

        /// <summary>
        /// The combo boxes have no item template, so this text is what they show.
        /// </summary>
        public override string ToString() =>
            $"{Name}  ({WidthMm:0} x {HeightMm:0} mm, {(SignLayout.IsOblong(WidthMm, HeightMm) ? "oblong" : "square")})";
    }

    /// <summary>One sign in the library list: the template plus its thumbnail and the height its
    /// card needs, which depend on the selected plate size.</summary>
    internal sealed class SignCard : INotifyPropertyChanged
    {
        private ImageSource? _thumbnail;
        private double _imageHeight = 60;

        public SignCard(SignTemplate sign) => Sign = sign;

        public SignTemplate Sign { get; }
        public string Name => Sign.Name;
        public double CardWidth => NewShowroomDialog.CardWidth;

        /// <summary>Which size and colour level the thumbnail was drawn for; it is drawn again
        /// when either changes.</summary>
        public string? ThumbnailKey { get; set; }

        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            set { _thumbnail = value; PropertyChanged?.Invoke(this, new(nameof(Thumbnail))); }
        }

        public double ImageHeight
        {
            get => _imageHeight;
            set
            {
                // The height is set on every refresh, so an unchanged value raises nothing and
                // causes no relayout.
                if (Math.Abs(_imageHeight - value) < 0.01) return;
                _imageHeight = value;
                PropertyChanged?.Invoke(this, new(nameof(ImageHeight)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>The page to add to the show room; null until <see cref="TryCreate"/> succeeds.</summary>
    public ShowroomDocument? Result { get; private set; }

    /// <summary>The sign the page was made from, or null for a blank design; reported so the app
    /// can say what was added.</summary>
    public SignTemplate? ChosenSign { get; private set; }

    public NewShowroomDialog()
    {
        InitializeComponent();

        _cards = SignCatalogue.All.Select(sign => new SignCard(sign)).ToList();
        LoadPlateSizes();
        ShowSigns();
    }

    private void LoadPlateSizes()
    {
        // The stored plate templates, in the order the dropdowns use.
        var templates = PlateTemplateOrdering.OrderForDropdown(new DatabaseService().GetAllPlateTemplates());
        // Custom templates get no id, so they are matched by their numbers rather than a stored
        // row.
        PlateSizeBox.ItemsSource = templates
            .Select(p => new PlateChoice(p.Name, p.WidthMm, p.HeightMm, p.IsCustom ? null : p.Id))
            .ToList();
        PlateSizeBox.SelectedIndex = templates.Count > 0 ? 0 : -1;

        // With no templates to pick from, enter the size rather than refusing to go ahead.
        if (templates.Count == 0)
        {
            ServerSizeRadio.IsEnabled = false;
            PlateSizeBox.IsEnabled = false;
            // This raises SizeMode_Changed, which enables the width and height boxes. With the
            // plate-size option disabled, there is no way back to it.
            CustomSizeRadio.IsChecked = true;
        }

        // Library sizes follow the same -- stored templates where there are any, the four fixed
        // sizes otherwise.
        var librarySizes = templates
            .Select(p => new PlateChoice(p.Name, p.WidthMm, p.HeightMm, p.IsCustom ? null : p.Id)).ToList();
        if (librarySizes.Count == 0)
            librarySizes.AddRange(new[]
            {
                new PlateChoice("Standard oblong", 520, 111, null),
                new PlateChoice("Large oblong", 533, 152, null),
                new PlateChoice("Square", 279, 203, null),
                new PlateChoice("Large square", 305, 305, null),
            });
        LibrarySizeBox.ItemsSource = librarySizes;
        // The list is never empty, so index 0 is always valid. Setting it raises
        // LibrarySize_SelectionChanged, so the list is already filled here. The constructor's
        // ShowSigns then starts a newer round, and the drawings queued here are dropped.
        LibrarySizeBox.SelectedIndex = 0;
    }

    private PlateChoice? LibrarySize => LibrarySizeBox.SelectedItem as PlateChoice;
    private SignColours Colours => SignMonoRadio.IsChecked == true
        ? SignColours.BlackAndWhite : SignColours.Colour;

    // ---- The library ------------------------------------------------------

    private void ShowSigns()
    {
        // Checked and TextChanged handlers can run while InitializeComponent is still building the
        // window, before _cards is assigned or the later named controls exist. Without this guard
        // they would throw.
        if (_cards == null || SignList == null || SearchBox == null) return;

        var selected = SignList.SelectedItem;
        var chosen = _cards
            .Where(c => (_category == null || c.Sign.Category == _category) && c.Sign.Matches(SearchBox.Text))
            .ToList();
        // A new ItemsSource drops the selection, which is why it is restored below.
        SignList.ItemsSource = chosen;

        // Keep the highlighted sign while narrowing the list.
        if (selected != null && chosen.Contains<object>(selected)) SignList.SelectedItem = selected;
        NoSignsText.Visibility = chosen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        RefreshThumbnails(chosen);
    }

    /// <summary>Draws each thumbnail from the page the sign would start as, so what is seen is
    /// what the first page looks like.</summary>
    private void RefreshThumbnails(IEnumerable<SignCard> cards)
    {
        var size = LibrarySize;
        if (size == null) return;

        // Every card's image shares one height, after the plate's proportions within limits, so
        // a very long or very tall plate still gives a usable card.
        int round = ++_thumbnailRound;
        var colours = Colours;
        // The height follows the plate's proportions, clamped to 0.15–1.4. For 520 x 111 that is
        // 200 * 0.213 = about 43. A plate ten times taller than wide is capped at 280.
        double renderHeight = CardWidth * Math.Clamp(size.HeightMm / size.WidthMm, 0.15, 1.4);
        // 300 divided by the width in inches. 520 mm is 20.5 in, which gives about 14.7 dpi and
        // roughly 300 dots across. The result is kept between 10 and 200.
        double dpi = Math.Clamp(300 / (size.WidthMm / 25.4), 10, 200);

        foreach (var card in cards)
        {
            card.ImageHeight = renderHeight;

            var key = $"{size.WidthMm}x{size.HeightMm}|{colours}";
            // Cards already drawn for this key are skipped, but their height was still updated
            // above.
            if (card.ThumbnailKey == key) continue; // already drawn for this size and colours
            // The old image and its key are cleared so a card never shows one drawn for another
            // size or colour while it waits, and is drawn again if this round is overtaken.
            card.Thumbnail = null;
            card.ThumbnailKey = null;

            // Background priority lets typing and layout go ahead of the drawing. Each card is
            // queued as its own item.
            Dispatcher.InvokeAsync(() =>
            {
                if (round != _thumbnailRound) return; // the size or search changed; a newer round is drawing
                try
                {
                    var document = SignLayout.Build(card.Sign, size.WidthMm, size.HeightMm, colours);
                    card.Thumbnail = ShowroomRenderer.RenderToBitmap(document, dpi);
                    // The key is recorded only after a successful drawing, so a failed thumbnail
                    // is tried again on the next refresh.
                    card.ThumbnailKey = key;
                }
                catch (Exception)
                {
                    // A thumbnail is only a preview; one that fails is left blank.
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void LibrarySize_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowSigns();

    private void SignColours_Changed(object sender, RoutedEventArgs e) => ShowSigns();

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ShowSigns();

    private void Category_Changed(object sender, RoutedEventArgs e)
    {
        // The "All" button has no Tag, so the category becomes null and every category is shown.
        _category = sender is RadioButton { Tag: string tag } && Enum.TryParse<SignCategory>(tag, out var category)
            ? category : null;
        ShowSigns();
    }

    private void SignList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ErrorText.Text = "";

    /// <summary>Double-clicking a sign creates the page -- the same thing as picking it and then
    /// clicking Create.</summary>
    private void SignList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double-click on an item counts. A double-click on the scrollbar or on empty space
        // creates nothing.
        if (e.OriginalSource is DependencyObject src
            && ItemsControl.ContainerFromElement(SignList, src) is ListBoxItem
            && TryCreate())
        {
            DialogResult = true;
        }
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // This runs for the same reason as the guard in ShowSigns: the XAML's IsChecked="True"
        // raises Checked before the panels are created.
        if (LibraryPanel == null || BlankPanel == null) return;
        bool library = LibraryModeRadio.IsChecked == true;
        LibraryPanel.Visibility = library ? Visibility.Visible : Visibility.Collapsed;
        BlankPanel.Visibility = library ? Visibility.Collapsed : Visibility.Visible;
        ErrorText.Text = "";
    }

    private void SizeMode_Changed(object sender, RoutedEventArgs e)
    {
        if (PlateSizeBox == null || WidthBox == null || HeightBox == null) return;
        bool custom = CustomSizeRadio.IsChecked == true;
        PlateSizeBox.IsEnabled = !custom && PlateSizeBox.Items.Count > 0;
        WidthBox.IsEnabled = custom;
        HeightBox.IsEnabled = custom;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (TryCreate()) DialogResult = true;
    }

    /// <summary>Validates what was entered and builds <see cref="Result"/>; shows what is wrong
    /// instead of closing when something is, so the dialog never closes on bad input.</summary>
    internal bool TryCreate()
    {
        if (LibraryModeRadio.IsChecked == true)
        {
            if (SignList.SelectedItem is not SignCard card)
            {
                ErrorText.Text = "Choose a sign (or switch to Blank design).";
                return false;
            }
            if (LibrarySize is not { } size)
            {
                ErrorText.Text = "Choose a plate size.";
                return false;
            }

            ChosenSign = card.Sign;
            Result = SignLayout.Build(card.Sign, size.WidthMm, size.HeightMm, Colours, size.PlateTemplateId);
            return true;
        }

        // A blank or whitespace name falls back to "Untitled design".
        var name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Untitled design" : NameBox.Text.Trim();
        double width, height;
        int? plateTemplateId = null;

        if (CustomSizeRadio.IsChecked == true)
        {
            if (!TryParseSize(WidthBox.Text, out width) || !TryParseSize(HeightBox.Text, out height))
            {
                ErrorText.Text = $"Enter a width and height between {MinSizeMm:0} and {MaxSizeMm:0} mm.";
                return false;
            }
        }
        else
        {
            if (PlateSizeBox.SelectedItem is not PlateChoice choice)
            {
                ErrorText.Text = "Choose a plate size.";
                return false;
            }
            width = choice.WidthMm;
            height = choice.HeightMm;
            plateTemplateId = choice.PlateTemplateId;
        }

        Result = new ShowroomDocument
        {
            Name = name,
            WidthMm = width,
            HeightMm = height,
            PlateTemplateId = plateTemplateId
        };
        return true;
    }

    /// <summary>Scripted use by tests: choose a sign from the library, its size and (optionally)
    /// its colour level, as a user would before clicking Create.</summary>
    internal void ChooseSign(string signId, int sizeIndex = 0, bool blackAndWhite = false)
    {
        LibraryModeRadio.IsChecked = true;
        LibrarySizeBox.SelectedIndex = sizeIndex;
        (blackAndWhite ? SignMonoRadio : SignColourRadio).IsChecked = true;
        SearchBox.Text = "";
        // The search is cleared first so the list holds every card before one is selected. First
        // throws if no sign has this id.
        SignList.SelectedItem = _cards.First(c => c.Sign.Id == signId);
    }

    private static bool TryParseSize(string text, out double value)
    {
        // The current culture is tried first, then the invariant one, so both "12,5" and "12.5"
        // are read where the local separator is a comma.
        bool ok = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        // NumberStyles.Float accepts NaN and infinity symbols, so finiteness is checked too. Both
        // limits are inclusive.
        return ok && double.IsFinite(value) && value >= MinSizeMm && value <= MaxSizeMm;
    }
}
