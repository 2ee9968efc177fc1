using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quararel.Xamarin.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatePicker : PrimaryControlBase
    {
        #region Private Fields

        private const string DateOnlyFormatString = "d"; // The 'd' format string used by DateTime.ToString() - see https://docs.microsoft.com/en-us/dotnet/standard/base-types/standard-date-and-time-format-strings?redirectedfrom=MSDN#ShortDate
        /// <summary>
        /// Fixed month/day/year order on a 12-hour clock. In .NET custom formats the '/' is
        /// replaced by the culture's date separator, and 'tt' by its AM/PM designator.
        /// </summary>
        private const string DateAndTimeFormatString = "MM/dd/yyyy hh:mm tt";

        #endregion Private Fields

        #region Bindable Properties Definitions

        /// <summary>
        /// The default is computed once, when the type is initialised, so every instance defaults
        /// to that same day rather than the day it was created.
        /// </summary>
        public static readonly BindableProperty DateProperty =
            BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(DatePicker), DateTime.Now.Date, BindingMode.TwoWay, null,
                DatePropertyChanged);

        public static readonly BindableProperty IncludeTimeProperty =
            BindableProperty.Create(nameof(IncludeTime), typeof(bool), typeof(DatePicker), false, BindingMode.TwoWay, null,
                IncludeTimePropertyChanged);

        /// <summary>
        /// Defaults to zero, i.e. midnight, when no Time is bound.
        /// </summary>
        public static readonly BindableProperty TimeProperty =
            BindableProperty.Create(nameof(Time), typeof(TimeSpan?), typeof(DatePicker), TimeSpan.FromSeconds(0), BindingMode.TwoWay, null,
                TimePropertyChanged);

        /// <summary>
        /// OneWayToSource: the control writes the formatted text out to a bound source and never
        /// reads it back. The setter is private.
        /// </summary>
        public static readonly BindableProperty DateAndTimeStringProperty =
            BindableProperty.Create(nameof(DateAndTimeString), typeof(string), typeof(DatePicker), string.Empty, BindingMode.OneWayToSource);

        public static readonly BindableProperty ShowClearButtonProperty =
            BindableProperty.Create(nameof(ShowClearButton), typeof(bool), typeof(DatePicker), false, BindingMode.OneWay);

        public static readonly BindableProperty AllowValueToBeClearedProperty =
            BindableProperty.Create(nameof(AllowValueToBeCleared), typeof(bool), typeof(DatePicker), true, BindingMode.OneWay, null,
                AllowValueToBeClearedPropertyChanged);

        #region Bindable Property Handlers

        private static void DatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            DatePicker control = (DatePicker)bindable;

            control.SetDateAndTimeString();
        }

        private static void IncludeTimePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            DatePicker control = (DatePicker)bindable;

            control.SetDateAndTimeString();
            // The icon style depends on whether a time is also picked.
            control.SetImageButtonStyle();
        }

        private static void TimePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            DatePicker control = (DatePicker)bindable;

            control.SetDateAndTimeString();
        }

        /// <summary>
        /// ShowClearButton is derived inside SetDateAndTimeString, so a change here has to re-run
        /// it.
        /// </summary>
        private static void AllowValueToBeClearedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            DatePicker control = (DatePicker)bindable;

            control.SetDateAndTimeString();
        }

        #endregion Bindable Property Handlers

        #endregion Bindable Properties Definitions

        #region Public Properties

        #region Public Bindable Properties

        /// <summary>
        /// Gets or sets the Date.
        /// </summary>
        /// <value>The Date.</value>
        public DateTime? Date { get => (DateTime?)GetValue(DateProperty); set => SetValue(DateProperty, value); }

        /// <summary>
        /// Gets or sets a value indicating whether include time.
        /// </summary>
        /// <value><c>true</c> if include time; otherwise, <c>false</c>.</value>
        public bool IncludeTime { get => (bool)GetValue(IncludeTimeProperty); set => SetValue(IncludeTimeProperty, value); }

        /// <summary>
        /// Gets or sets the Time.
        /// </summary>
        /// <value>The time.</value>
        public TimeSpan? Time { get => (TimeSpan?)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }

        /// <summary>
        /// Gets the date and time string.
        /// </summary>
        /// <value>The date and time string.</value>
        public string DateAndTimeString { get => (string)GetValue(DateAndTimeStringProperty); private set => SetValue(DateAndTimeStringProperty, value); }

        /// <summary>
        /// Gets a value indicating whether show clear button.
        /// </summary>
        /// <value><c>true</c> if show clear button; otherwise, <c>false</c>.</value>
        public bool ShowClearButton { get => (bool)GetValue(ShowClearButtonProperty); private set => SetValue(ShowClearButtonProperty, value); }

        /// <summary>
        /// Gets or sets a value indicating whether allow value to be cleared.
        /// </summary>
        /// <value><c>true</c> if allow value to be cleared; otherwise, <c>false</c>.</value>
        public bool AllowValueToBeCleared { get => (bool)GetValue(AllowValueToBeClearedProperty); set => SetValue(AllowValueToBeClearedProperty, value); }

        #endregion Public Bindable Properties

        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DatePicker"/> class.
        /// </summary>
        public DatePicker()
        {
            InitializeComponent();

            // Property-changed callbacks do not run for default values, so without this call the
            // text would stay empty while Date holds its default.
            SetDateAndTimeString();
        }

        #endregion Constructor

        #region Event Handlers

        #region Helper Methods

        /// <summary>
        /// Sets the date and time string.
        /// </summary>
        private void SetDateAndTimeString()
        {
            if (Date.HasValue)
            {
                // Any time-of-day carried by the bound Date is dropped here; the time shown comes
                // only from Time.
                DateTime dt = new DateTime(Date.Value.Year, Date.Value.Month, Date.Value.Day);
                string format = DateOnlyFormatString;

                // With IncludeTime on but Time null, the value still shows in the date-only
                // format.
                if (IncludeTime)
                {
                    if (Time.HasValue)
                    {
                        // For example, a day at midnight plus a Time of 14:30 gives 14:30 that
                        // day, shown as 02:30 PM.
                        dt += Time.Value;
                        format = DateAndTimeFormatString;
                    }
                }

                DateAndTimeString = dt.ToString(format);
                // The clear button needs both a value and permission, so it is hidden whenever
                // Date is null.
                ShowClearButton = AllowValueToBeCleared;
            }
            else
            {
                DateAndTimeString = string.Empty;
                ShowClearButton = false;
            }
        }

        /// <summary>
        /// Sets the image button style.
        /// </summary>
        private void SetImageButtonStyle()
        {
            // The date style is applied first so that switching IncludeTime back off restores it.
            IconImageButton.Style = (Style)Quararel.Xamarin.Resources.DefaultStyles.SharedInstance["DatePickerImageButtonStyle"];

            if (IncludeTime)
            {
                IconImageButton.Style = (Style)Quararel.Xamarin.Resources.DefaultStyles.SharedInstance["DateTimePickerImageButtonStyle"];
            }
        }

        #endregion Helper Methods

        #region SFDatePicker

        private void IconImageButton_Clicked(object sender, EventArgs e)
        {
            // Show date picker.
            ShowDatePicker();
        }

        /// <summary>
        /// Handles the CancelClicked event of the SFDatePicker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.XForms.Pickers.DateChangedEventArgs"/> instance containing the event data.</param>
        private void SFDatePicker_CancelClicked(object sender, Syncfusion.XForms.Pickers.DateChangedEventArgs e)
        {
            // Hide date picker.
            HideDatePicker();
        }

        /// <summary>
        /// Handles the OkClicked event of the SFDatePicker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.XForms.Pickers.DateChangedEventArgs"/> instance containing the event data.</param>
        private void SFDatePicker_OkClicked(object sender, Syncfusion.XForms.Pickers.DateChangedEventArgs e)
        {
            // Set date to the date selected if missing.
            if (!Date.HasValue)
            {
                // When Date already has a value, the selection reaches it only through the Date
                // binding declared in the XAML.
                Date = SFDatePicker.Date;
            }

            // Hide date picker.
            HideDatePicker();

            // The time dialog opens only after the date dialog has been closed, so the two are
            // never shown together.
            if (IncludeTime)
            {
                // Init time if missing.
                if (!Time.HasValue)
                {
                    // Seeds the time picker with the current time of day, e.g. 09:15 gives a
                    // TimeSpan of 09:15:00.
                    Time = DateTime.Now - DateTime.Now.Date;
                }

                // Show time picker.
                ShowTimePicker();
            }
        }

        #endregion SFDatePicker

        #region SFTimePicker

        /// <summary>
        /// Handles the CancelClicked event of the SFTimePicker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.XForms.Pickers.TimeChangedEventArgs"/> instance containing the event data.</param>
        private void SFTimePicker_CancelClicked(object sender, Syncfusion.XForms.Pickers.TimeChangedEventArgs e)
        {
            // Hide time picker.
            HideTimePicker();
        }

        /// <summary>
        /// Handles the OkClicked event of the SFTimePicker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.XForms.Pickers.TimeChangedEventArgs"/> instance containing the event data.</param>
        private void SFTimePicker_OkClicked(object sender, Syncfusion.XForms.Pickers.TimeChangedEventArgs e)
        {
            // Set to time to time selected
            if (!Time.HasValue)
            {
                // As with Date, an existing Time is updated only through the Time binding in the
                // XAML.
                Time = SFTimePicker.Time;
            }

            // Hide time picker.
            HideTimePicker();
        }

        #endregion SFTimePicker

        #region Shared

        private void ShowDatePicker()
        {
            SFDatePicker.IsOpen = true;
        }

        private void ShowTimePicker()
        {
            SFTimePicker.IsOpen = true;
        }

        private void HideDatePicker()
        {
            SFDatePicker.IsOpen = false;
        }

        private void HideTimePicker()
        {
            SFTimePicker.IsOpen = false;
        }

        private void ClearButton_Clicked(object sender, EventArgs e)
        {
            // Each assignment re-runs SetDateAndTimeString. Once Date is null the text is empty
            // and the clear button is hidden.
            Date = null;
            Time = null;
        }

        #endregion Shared

        #endregion Event Handlers
    }
}
