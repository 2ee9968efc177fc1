/*
 * Provides a header view for an expander with a title, an optional checkbox and a checkbox colour,
 * all exposed as bindable properties. Its tab height is kept twice: the bindable TabHeight
 * receives values from bindings, and its change callback copies each int into the plain
 * TabHeightRequest property, which raises PropertyChanged itself. The constructor resolves a
 * shared IVariables service and picks the default checkbox colour from it before loading the
 * markup.
 */
using System.Diagnostics.CodeAnalysis;

using CommunityToolkit.Maui.Views;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

using Splat;

using Quararel.Maui.Models.Enums;

using SQLite;

using CheckboxColor = Quararel.Maui.Models.Enums.CheckboxColor;

namespace SafetyJSA.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ExpanderHeader : ContentView {

    #region Variables

    /// <summary>
    /// Resolved once in the constructor from Splat's current locator and read only there.
    /// </summary>
    private readonly IVariables _Variables;

    #endregion

    #region Bind Properties

    #region TabHeightRequest

    /// <summary>
    /// Stays 45 until TabHeight changes; the property raises PropertyChanged under its own name so
    /// anything bound to TabHeightRequest refreshes.
    /// </summary>
    int _TabHeightRequest = 45;

    public int TabHeightRequest {
        get => _TabHeightRequest;
        set {
            _TabHeightRequest = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region TabHeight

    public int TabHeight {
        get => (int)GetValue(TabHeightProperty);
        set => SetValue(TabHeightProperty, value);
    }

    /// <summary>
    /// The change callback runs only when the stored value changes, so TabHeightRequest keeps 45
    /// until TabHeight is first set to a different value.
    /// </summary>
    public static readonly BindableProperty TabHeightProperty = BindableProperty.Create(nameof(TabHeight), typeof(int), typeof(ExpanderHeader), null, BindingMode.OneWay, null, TabHeightPropertyChanged);

    static void TabHeightPropertyChanged(BindableObject bindable, object oldValue, object newValue) {

        // Values that are not boxed ints are ignored, leaving TabHeightRequest at its previous
        // value.
        if (newValue is null || newValue is not int)
            return;

        ExpanderHeader header = (ExpanderHeader)bindable;

        header.SetElementSize((int)newValue);
    }

    #endregion

    #region TitleText

    public string? TitleText {
        get => (string?)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(ExpanderHeader));

    #endregion

    #region IsCheckboxShown

    public bool IsCheckboxShown {
        get => (bool)GetValue(IsCheckboxShownProperty);
        set => SetValue(IsCheckboxShownProperty, value);
    }

    public static readonly BindableProperty IsCheckboxShownProperty = BindableProperty.Create(nameof(IsCheckboxShown), typeof(bool), typeof(ExpanderHeader));

    #endregion

    #region IsChecked

    public bool IsChecked {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ExpanderHeader), null, BindingMode.OneWay);

    #endregion

    #region CheckboxColor

    public CheckboxColor CheckboxColor {
        get => (CheckboxColor)GetValue(CheckboxColorProperty);
        set => SetValue(CheckboxColorProperty, value);
    }

    public static readonly BindableProperty CheckboxColorProperty = BindableProperty.Create(nameof(CheckboxColor), typeof(CheckboxColor), typeof(ExpanderHeader), null, BindingMode.OneWay);

    #endregion

    #endregion

    #region Constructor

    public ExpanderHeader() {
        this._Variables = Locator.Current.GetService<IVariables>();

        // A true flag on the resolved service selects Secondary, otherwise Default; because this
        // runs before InitializeComponent, a CheckboxColor set in markup is applied afterwards and
        // wins.
        this.CheckboxColor = this._Variables.IsValvoToEHS
                                 ? Quararel.Maui.Models.Enums.CheckboxColor.Secondary
                                 : Quararel.Maui.Models.Enums.CheckboxColor.Default;

        this.InitializeComponent();
    }

    #endregion

    #region Methods

    /// <summary>
    /// For example, binding TabHeight to 60 lands here and replaces the default 45 in
    /// TabHeightRequest.
    /// </summary>
    private void SetElementSize(int requestHeight) {

        this.TabHeightRequest = requestHeight;
    }

    #endregion
}
