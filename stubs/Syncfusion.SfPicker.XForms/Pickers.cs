// Stand-in for Syncfusion.SfPicker.XForms (Syncfusion.XForms.Pickers): SfDatePicker and SfTimePicker with the members
// 004's DatePicker calls. In Dialog mode IsOpen shows the dialog; the user scrolls to a value (Date / Time) and presses
// OK or Cancel. With no screen here, PressOk and PressCancel are what the dialog's two footer buttons do.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Pickers
{
    public enum PickerMode { Default, Dialog }

    /// <summary>
    /// Only one pattern exists here, where Syncfusion's DateFormat offers many; TimeFormat below
    /// likewise has just one.
    /// </summary>
    public enum DateFormat { dd_MMM_yyyy }

    public enum TimeFormat { H_mm_ss }

    public class DateChangedEventArgs : EventArgs { }

    public class TimeChangedEventArgs : EventArgs { }

    /// <summary>What both pickers share: the dialog, its header and footer, and its size.</summary>
    public abstract class PickerDialog : View
    {
        public static readonly BindableProperty PickerModeProperty = BindableProperty.Create(nameof(PickerMode), typeof(PickerMode), typeof(PickerDialog), PickerMode.Default);
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(PickerDialog), string.Empty);
        public static readonly BindableProperty ShowFooterProperty = BindableProperty.Create(nameof(ShowFooter), typeof(bool), typeof(PickerDialog), false);
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(PickerDialog), false, BindingMode.TwoWay);
        public static readonly BindableProperty PickerHeightProperty = BindableProperty.Create(nameof(PickerHeight), typeof(double), typeof(PickerDialog), 400d);
        public static readonly BindableProperty PickerWidthProperty = BindableProperty.Create(nameof(PickerWidth), typeof(double), typeof(PickerDialog), 300d);

        public PickerMode PickerMode { get => (PickerMode)GetValue(PickerModeProperty); set => SetValue(PickerModeProperty, value); }
        public string HeaderText { get => (string)GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }
        public bool ShowFooter { get => (bool)GetValue(ShowFooterProperty); set => SetValue(ShowFooterProperty, value); }
        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public double PickerHeight { get => (double)GetValue(PickerHeightProperty); set => SetValue(PickerHeightProperty, value); }
        public double PickerWidth { get => (double)GetValue(PickerWidthProperty); set => SetValue(PickerWidthProperty, value); }

        /// <summary>The dialog's OK button: raises OkButtonClicked while the dialog is open.</summary>
        public void PressOk() { if (IsOpen) RaiseOk(); }

        /// <summary>The dialog's Cancel button: raises CancelButtonClicked while the dialog is open.</summary>
        public void PressCancel() { if (IsOpen) RaiseCancel(); }

        protected abstract void RaiseOk();
        protected abstract void RaiseCancel();
    }

    public class SfDatePicker : PickerDialog
    {
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(SfDatePicker), DateTime.Now.Date, BindingMode.TwoWay);
        public static readonly BindableProperty MinimumDateProperty = BindableProperty.Create(nameof(MinimumDate), typeof(DateTime), typeof(SfDatePicker), new DateTime(1900, 1, 1));
        public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(DateFormat), typeof(SfDatePicker), DateFormat.dd_MMM_yyyy);

        public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }
        public DateTime MinimumDate { get => (DateTime)GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
        public DateFormat Format { get => (DateFormat)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }

        public event EventHandler<DateChangedEventArgs> OkButtonClicked;
        public event EventHandler<DateChangedEventArgs> CancelButtonClicked;

        protected override void RaiseOk() => OkButtonClicked?.Invoke(this, new DateChangedEventArgs());
        protected override void RaiseCancel() => CancelButtonClicked?.Invoke(this, new DateChangedEventArgs());
    }

    public class SfTimePicker : PickerDialog
    {
        public static readonly BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan), typeof(SfTimePicker), DateTime.Now.TimeOfDay, BindingMode.TwoWay);
        public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(TimeFormat), typeof(SfTimePicker), TimeFormat.H_mm_ss);

        public TimeSpan Time { get => (TimeSpan)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }
        public TimeFormat Format { get => (TimeFormat)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }

        public event EventHandler<TimeChangedEventArgs> OkButtonClicked;
        public event EventHandler<TimeChangedEventArgs> CancelButtonClicked;

        protected override void RaiseOk() => OkButtonClicked?.Invoke(this, new TimeChangedEventArgs());
        protected override void RaiseCancel() => CancelButtonClicked?.Invoke(this, new TimeChangedEventArgs());
    }
}
