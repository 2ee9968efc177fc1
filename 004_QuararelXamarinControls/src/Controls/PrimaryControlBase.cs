using Xamarin.Forms;

namespace Quararel.Xamarin.Controls
{
    /// <summary>
    /// Base and XAML root of the controls: holds the control's one grid, and carries the header text, whether the
    /// header shows, the placeholder colour and an error message that the grid binds to.
    /// </summary>
    public class PrimaryControlBase : StackLayout
    {
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(PrimaryControlBase), null,
            propertyChanged: (bindable, oldValue, newValue) => bindable.SetValue(IsHeaderVisiblePropertyKey, !string.IsNullOrWhiteSpace((string)newValue)));

        static readonly BindablePropertyKey IsHeaderVisiblePropertyKey = BindableProperty.CreateReadOnly(nameof(IsHeaderVisible), typeof(bool), typeof(PrimaryControlBase), false);

        public static readonly BindableProperty IsHeaderVisibleProperty = IsHeaderVisiblePropertyKey.BindableProperty;

        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(PrimaryControlBase), Color.Gray);

        public static readonly BindableProperty ErrorMessageProperty = BindableProperty.Create(nameof(ErrorMessage), typeof(string), typeof(PrimaryControlBase), null,
            propertyChanged: (bindable, oldValue, newValue) => bindable.SetValue(HasErrorPropertyKey, !string.IsNullOrEmpty((string)newValue)));

        static readonly BindablePropertyKey HasErrorPropertyKey = BindableProperty.CreateReadOnly(nameof(HasError), typeof(bool), typeof(PrimaryControlBase), false);

        public static readonly BindableProperty HasErrorProperty = HasErrorPropertyKey.BindableProperty;

        public string HeaderText { get => (string)GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }

        /// <summary>
        /// The header shows when there is header text.
        /// </summary>
        public bool IsHeaderVisible => (bool)GetValue(IsHeaderVisibleProperty);

        public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }

        /// <summary>
        /// What went wrong in the control's last action; empty once a new action starts.
        /// </summary>
        public string ErrorMessage { get => (string)GetValue(ErrorMessageProperty); protected set => SetValue(ErrorMessageProperty, value); }

        public bool HasError => (bool)GetValue(HasErrorProperty);

        /// <summary>
        /// Where a control refreshes what it builds from its values; the base has nothing to refresh.
        /// </summary>
        protected virtual void UpdateValues()
        {
        }
    }
}
