/*
 * Rotating advertisement banner. A repeating timer steps through ItemsSource in Position order and
 * shows each ad's image on an image button, sized to the screen width, and a click opens the ad's
 * action URL in the browser. The timer fires on a background thread, so the next ad is chosen
 * there and every view change is queued onto the main thread. _CurrentAd is the state shared by
 * the tick, the display update and the click handler. Setting IntervalSeconds rebuilds the timer,
 * and Dispose stops it.
 */
using System;
using System.Linq;
using System.Timers;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Quararel.Maui.Models;

namespace Quararel.Maui.Controls;

public partial class Advertisement : StackLayout, IDisposable
{
	System.Timers.Timer _IntervalTimer;

	AdvertisementItem _CurrentAd;

	public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable<AdvertisementItem>), typeof(Advertisement), new List<AdvertisementItem>(), BindingMode.OneWay);

	public IEnumerable<AdvertisementItem> ItemsSource
	{
		get => (IEnumerable<AdvertisementItem>)GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}

	public static readonly BindableProperty IntervalSecondsProperty = BindableProperty.Create(nameof(IntervalSeconds), typeof(int), typeof(Advertisement), 10, BindingMode.OneWay, propertyChanged: IntervalSecondsPropertyChanged);

	private static void IntervalSecondsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
		((Advertisement)bindable).ResetTimer();
	}

	public int IntervalSeconds
	{
		get => (int)GetValue(IntervalSecondsProperty);
		set => SetValue(IntervalSecondsProperty, value);
	}

	public Advertisement()
	{
		InitializeComponent();

		// No ad is shown until the first tick, one full interval after construction, and the first
		// timer uses the default of 10 seconds.
		ResetTimer();
	}

	private void ResetTimer()
	{
		if (_IntervalTimer != null)
		{
			_IntervalTimer.Stop();

			// The old timer is stopped, detached and disposed so that only one timer drives the
			// rotation.
			_IntervalTimer.Elapsed -= IntervalTimer_Elapsed;

			_IntervalTimer.Dispose();
		}

		// The interval is in milliseconds, so 10 seconds becomes 10000. IntervalSeconds must be
		// positive, because Timer rejects an interval of zero or less.
		_IntervalTimer = new System.Timers.Timer(IntervalSeconds * 1000) { AutoReset = true };

		_IntervalTimer.Elapsed += IntervalTimer_Elapsed;

		_IntervalTimer.Start();
	}

	private void IntervalTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		var timer = (System.Timers.Timer)sender;

		UpdateCurrentAd();

		UpdateDisplay();
	}

	private void UpdateCurrentAd()
	{
		if (ItemsSource == null || !ItemsSource.Any())
		{
			_CurrentAd = null;

			return;
		}

		var ads = ItemsSource.OrderBy(x => x.Position).ToArray();

		// Wraps to the first ad when none is shown yet or the current ad has the highest Position.
		if (_CurrentAd == null || _CurrentAd.Position >= ItemsSource.Max(x => x.Position))
		{
			_CurrentAd = ads.First();

			return;
		}


		// Moves to the next ad in Position order. If ItemsSource was replaced and no longer holds
		// the current ad, IndexOf returns -1 and this picks the first ad.
		_CurrentAd = ads.ElementAt(Array.IndexOf(ads, _CurrentAd) + 1);
	}

	private void UpdateDisplay()
	{
		if (string.IsNullOrWhiteSpace(_CurrentAd?.ImageUrl))
		{
			MainThread.BeginInvokeOnMainThread(() => { IsVisible = false; });
		}
		else
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// _CurrentAd can change between queuing this callback and running it, so it is
				// checked again here.
				if (string.IsNullOrWhiteSpace(_CurrentAd?.ImageUrl))
				{
					return;
				}

				IsVisible = true;

				SetRequestedHeightBasedOnScreenWidth();

				var imageUri = GetUriBasedOnScreenWidth(_CurrentAd.ImageUrl);

				AdImageButton.Source = ImageSource.FromUri(imageUri);
			});
		}
	}

	private void SetRequestedHeightBasedOnScreenWidth()
	{
		var screenWidth = GetScreenWidth();

		if (screenWidth >= 1024)
		{
			HeightRequest = 156;
		}
		else if (screenWidth >= 768)
		{
			HeightRequest = 119;
		}
		else if (screenWidth >= 360)
		{
			HeightRequest = 56;
		}
		else
		{
			HeightRequest = 50;
		}
	}

	private Uri GetUriBasedOnScreenWidth(string url)
	{
		string replaceWith = string.Empty;

		var screenWidth = GetScreenWidth();

		if (screenWidth >= 1024)
		{
			replaceWith = "1024";
		}
		else if (screenWidth >= 768)
		{
			replaceWith = "768";
		}
		else if (screenWidth >= 360)
		{
			replaceWith = "360";
		}
		else
		{
			replaceWith = "320";
		}

		// Replaces the XYZ placeholder in the URL with the width bucket, e.g. a width of 800 gives
		// "768".
		return new Uri(url.Replace("XYZ", replaceWith));
	}

	private double GetScreenWidth()
	{
		// Converts pixels to device-independent units, e.g. 1080 px at density 3 gives 360, which
		// selects height 56 and the "360" image.
		return DeviceDisplay.MainDisplayInfo.Width /
			DeviceDisplay.MainDisplayInfo.Density;
	}

	private async void AdImageButton_Clicked(object sender, EventArgs e)
	{
		if (string.IsNullOrWhiteSpace(_CurrentAd?.ActionUrl))
		{
			return;
		}

		await Browser.OpenAsync(new Uri(_CurrentAd.ActionUrl));
	}

	bool _IsDisposed;

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Makes a second Dispose call a no-op.
		if (_IsDisposed)
		{
			return;
		}

		if (disposing)
		{
			_IntervalTimer.Stop();
			_IntervalTimer.Dispose();
		}

		_IsDisposed = true;
	}
}
