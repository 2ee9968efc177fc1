/*
 * A reusable text-input control whose text is held in two separate two-way bindable values, Text
 * and EditorInput, alongside bindable settings for keyboard, length limit, return handling,
 * spelling and prediction. A change to either text value recomputes ShowClearButton from
 * AllowValueToBeCleared and that new text, so the flag tracks whichever value changed last. Focus
 * and unfocus handlers on the inner input controls re-raise the control's own Focused and
 * Unfocused events with the TextBox as sender. The clear-button handler empties both text values,
 * and each change drives ShowClearButton back to false.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Quararel.Maui.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextBox : PrimaryControlBase
    {
        #region IsMultiline

        public static readonly BindableProperty IsMultilineProperty =
            BindableProperty.Create(nameof(IsMultiline),
                typeof(bool),
                typeof(TextBox),
                default(bool),
                BindingMode.OneWay,
                null);

        /// <summary>
        /// Raised from the focus handlers below, so subscribers see this TextBox as sender instead
        /// of the inner input control.
        /// </summary>
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;
        public bool IsMultiline
        {
            get => (bool)GetValue(IsMultilineProperty);
            set => SetValue(IsMultilineProperty, value);
        }

        #endregion

        #region Text
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text),
                typeof(string),
                typeof(TextBox),
                string.Empty,
                BindingMode.TwoWay,
                propertyChanged: OnTextPropertyChanged);

        /// <summary>
        /// Recomputes ShowClearButton whenever Text changes. A null new value fails the string
        /// pattern, so the flag keeps its previous state. Example: with AllowValueToBeCleared true,
        /// "abc" sets it true and "  " sets it false.
        /// </summary>
        private static void OnTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TextBox textBox)
            {
                if (newValue is string stringValue)
                {
                    textBox.ShowClearButton = (textBox.AllowValueToBeCleared && !string.IsNullOrWhiteSpace(stringValue));
                }
            }
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            // Values longer than MaxLength are cut to their first MaxLength characters. For
            // example, with MaxLength 5, "abcdefg" is stored as "abcde". Null has length 0 here
            // and is stored as null. The cut applies only when assigning through this property,
            // not when a value goes straight to TextProperty through SetValue or a binding.
            set
            {
                if ((value?.Length ?? 0) > MaxLength)
                {
                    SetValue(TextProperty, value.Substring(0, MaxLength));
                    return;
                }
                SetValue(TextProperty, value);
            }
        }
        #endregion

        #region EditorInput

        public static readonly BindableProperty EditorInputProperty =
            BindableProperty.Create(nameof(EditorInput),
                typeof(string),
                typeof(TextBox),
                string.Empty,
                BindingMode.TwoWay,
                propertyChanged: OnEditorInputPropertyChanged);

        /// <summary>
        /// Uses the same rule as the Text callback and writes the same ShowClearButton flag. If
        /// Text is "abc" and EditorInput then becomes "", the flag ends up false.
        /// </summary>
        private static void OnEditorInputPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TextBox textBox)
            {
                if (newValue is string stringValue)
                {
                    textBox.ShowClearButton = (textBox.AllowValueToBeCleared && !string.IsNullOrWhiteSpace(stringValue));
                }
            }
        }

        public string EditorInput
        {
            get => (string)GetValue(EditorInputProperty);
            // Truncates to MaxLength the same way the Text setter does, and only when assigned
            // through this property.
            set
            {
                if ((value?.Length ?? 0) > MaxLength)
                {
                    SetValue(EditorInputProperty, value.Substring(0, MaxLength));
                    return;
                }
                SetValue(EditorInputProperty, value);
            }
        }
        #endregion

        #region KeyboardLayout

        public static readonly BindableProperty KeyboardLayoutProperty =
        BindableProperty.Create(nameof(KeyboardLayout),
            typeof(Keyboard),
            typeof(TextBox));

        public Keyboard KeyboardLayout
        {
            get => (Keyboard)GetValue(KeyboardLayoutProperty);
            set => SetValue(KeyboardLayoutProperty, value);
        }

        #endregion

        #region MaxLength

        /// <summary>
        /// The default is int.MaxValue, so no string length exceeds it and the setters pass text
        /// unchanged until a smaller limit is set. A later, smaller limit does not shorten text
        /// that is already stored.
        /// </summary>
        public static readonly BindableProperty MaxLengthProperty =
            BindableProperty.Create(nameof(MaxLength),
                typeof(int),
                typeof(TextBox),
                int.MaxValue,
                BindingMode.OneWay);


        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }
        #endregion

        #region ReturnType

        public static readonly BindableProperty ReturnTypeProperty =
            BindableProperty.Create(nameof(ReturnType),
                typeof(ReturnType),
                typeof(TextBox),
                ReturnType.Default,
                BindingMode.OneWay);

        public ReturnType ReturnType
        {
            get => (ReturnType)GetValue(ReturnTypeProperty);
            set => SetValue(ReturnTypeProperty, value);
        }
        #endregion

        #region ReturnCommand

        /// <summary>
        /// Typed as IAsyncRelayCommand from CommunityToolkit.Mvvm, so a binding must supply an
        /// async command rather than a plain ICommand.
        /// </summary>
        public static readonly BindableProperty ReturnCommandProperty =
            BindableProperty.Create(nameof(ReturnCommand),
                typeof(IAsyncRelayCommand),
                typeof(TextBox));

        public IAsyncRelayCommand ReturnCommand
        {
            get => (IAsyncRelayCommand)GetValue(ReturnCommandProperty);
            set => SetValue(ReturnCommandProperty, value);
        }
        #endregion

        #region IsSpellCheckEnabled

        /// <summary>
        /// Defaults to true, like IsTextPredictionEnabled, so spelling checks stay on unless turned
        /// off.
        /// </summary>
        public static readonly BindableProperty IsSpellCheckEnabledProperty =
            BindableProperty.Create(nameof(IsSpellCheckEnabled),
                typeof(bool),
                typeof(TextBox),
                true,
                BindingMode.OneWay);

        public bool IsSpellCheckEnabled
        {
            get => (bool)GetValue(IsSpellCheckEnabledProperty);
            set => SetValue(IsSpellCheckEnabledProperty, value);
        }
        #endregion

        #region IsTextPredictionEnabled

        public static readonly BindableProperty IsTextPredictionEnabledProperty =
            BindableProperty.Create(nameof(IsTextPredictionEnabled),
                typeof(bool),
                typeof(TextBox),
                true,
                BindingMode.OneWay);

        public bool IsTextPredictionEnabled
        {
            get => (bool)GetValue(IsTextPredictionEnabledProperty);
            set => SetValue(IsTextPredictionEnabledProperty, value);
        }
        #endregion

        #region ShowClearButton

        public static readonly BindableProperty ShowClearButtonProperty =
            BindableProperty.Create(nameof(ShowClearButton),
                typeof(bool),
                typeof(TextBox),
                false,
                BindingMode.OneWay);

        /// <summary>
        /// The setter is private, so only the Text and EditorInput change callbacks update this
        /// flag. Changing AllowValueToBeCleared alone does not recompute it until one of those
        /// values changes again.
        /// </summary>
        public bool ShowClearButton
        {
            get => (bool)GetValue(ShowClearButtonProperty);
            private set => SetValue(ShowClearButtonProperty, value);
        }
        #endregion

        #region AllowValueToBeCleared

        /// <summary>
        /// Defaults to false, which keeps ShowClearButton false for any text until this is set to
        /// true.
        /// </summary>
        public static readonly BindableProperty AllowValueToBeClearedProperty =
            BindableProperty.Create(nameof(AllowValueToBeCleared),
                typeof(bool),
                typeof(TextBox),
                false,
                BindingMode.OneWay);

        public bool AllowValueToBeCleared
        {
            get => (bool)GetValue(AllowValueToBeClearedProperty);
            set => SetValue(AllowValueToBeClearedProperty, value);
        }
        #endregion

        #region IsDisabled

        /// <summary>
        /// Defaults to false and binds two-way, with no change callback in this class.
        /// </summary>
        public static readonly BindableProperty IsDisabledProperty =
            BindableProperty.Create(nameof(IsDisabled),
                typeof(bool),
                typeof(TextBox),
                false,
                BindingMode.TwoWay,
                propertyChanged: null);

        public bool IsDisabled
        {
            get => (bool)GetValue(IsDisabledProperty);
            set => SetValue(IsDisabledProperty, value);
        }
        #endregion

        public TextBox()
        {
            // Loads the XAML-defined content, compiled because of the XamlCompilation attribute on
            // the class. This wires the focus and clear-button handlers below.
            InitializeComponent();
        }

        private void ValueEntry_Focused(object sender, FocusEventArgs e)
        {
            Focused?.Invoke(this, e);
        }

        private void ValueEntry_Unfocused(object sender, FocusEventArgs e)
        {
            Unfocused?.Invoke(this, e);
        }

        private void ValueEditor_Focused(object sender, FocusEventArgs e)
        {
            Focused?.Invoke(this, e);
        }

        private void ValueEditor_Unfocused(object sender, FocusEventArgs e)
        {
            Unfocused?.Invoke(this, e);
        }

        /// <summary>
        /// Resets both text values, whichever one the control is showing. Each assignment goes
        /// through its setter and change callback. Since string.Empty counts as
        /// whitespace-or-empty, ShowClearButton ends false after the second assignment.
        /// </summary>
        private void ClearButton_Clicked(object sender, EventArgs e)
        {
            Text = string.Empty;
            EditorInput = string.Empty;
        }
    }
}
