using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Models;

namespace Quararel.Maui.Pages;

/// <summary>
/// Lists the documents of <see cref="SafetyDocProvider"/>, narrows them with a search box and opens
/// the one tapped. The list is fetched the first time the page appears.
/// </summary>
public class SafetyDocsPage : ContentPage
{
    readonly SearchBar _SearchBar;
    readonly CollectionView _DocsView;
    readonly ActivityIndicator _Busy;
    readonly Label _Message;
    List<SafetyDocItem> _Docs;

    public WebServiceSafetyDocItemProvider SafetyDocProvider { get; set; }

    public View ShellTitleView
    {
        get => Shell.GetTitleView(this);
        set => Shell.SetTitleView(this, value);
    }

    public string PlaceholderText
    {
        get => _SearchBar.Placeholder;
        set => _SearchBar.Placeholder = value;
    }

    public SafetyDocsPage()
    {
        _SearchBar = new SearchBar();
        _SearchBar.TextChanged += (s, e) => ShowMatchingDocs();

        _DocsView = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new DataTemplate(() =>
            {
                var title = new Label { Padding = new Thickness(10), FontSize = 18, TextColor = Colors.Black };
                title.SetBinding(Label.TextProperty, nameof(SafetyDocItem.Title));
                return title;
            })
        };
        _DocsView.SelectionChanged += DocsView_SelectionChanged;

        _Busy = new ActivityIndicator();
        _Message = new Label { Padding = new Thickness(10), IsVisible = false };

        var layout = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) } };
        layout.Add(_SearchBar, 0, 0);
        layout.Add(_Message, 0, 1);
        layout.Add(_DocsView, 0, 2);
        layout.Add(_Busy, 0, 2);
        Content = layout;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_Docs != null || SafetyDocProvider == null)
            return;

        _Busy.IsRunning = true;
        try
        {
            _Docs = await SafetyDocProvider.GetAll();
            ShowMatchingDocs();
        }
        catch (Exception ex)
        {
            // Left unloaded, so the next appearance tries again.
            _Message.Text = ex.Message;
            _Message.IsVisible = true;
        }
        finally
        {
            _Busy.IsRunning = false;
        }
    }

    /// <summary>
    /// A document matches when its title holds every word of the search text, in any case and
    /// order; empty search text shows all.
    /// </summary>
    void ShowMatchingDocs()
    {
        if (_Docs == null)
            return;

        var words = (_SearchBar.Text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _DocsView.ItemsSource = _Docs
            .Where(doc => words.All(word => doc.Title?.Contains(word, StringComparison.OrdinalIgnoreCase) == true))
            .ToList();
        _Message.IsVisible = false;
    }

    async void DocsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not SafetyDocItem doc)
            return;

        // Cleared so tapping the same document again opens it again.
        _DocsView.SelectedItem = null;

        if (Uri.TryCreate(doc.Url, UriKind.Absolute, out var uri))
            await Launcher.OpenAsync(uri);
    }
}
