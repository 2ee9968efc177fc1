using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Headless;
using Microsoft.Maui.Dispatching;

namespace SafetyJSA.Tests.Library;

/// <summary>
/// MAUI bindings need a dispatcher on the thread that builds the views: each test runs on its own
/// headless UI thread. Tests that install a dispatcher share this collection so they never overlap.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class MauiUi
{
	public const string Name = "MAUI UI";

	public static void Run(Action test)
	{
		var dispatcher = new HeadlessDispatcher();
		DispatcherProvider.SetCurrent(dispatcher);
		DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
		dispatcher.Run(() => { test(); return Task.FromResult(0); });
	}

	/// <summary>The page a view model binds, holding the control as its content.</summary>
	public static T OnPage<T>(T control, object viewModel) where T : View
	{
		_ = new ContentPage { BindingContext = viewModel, Content = control };
		return control;
	}

	/// <summary>
	/// The named font sizes Android's platform service gives; plain net10.0 has none, and the controls
	/// ask for NamedSize.Large.
	/// </summary>
	class FontSizes : IFontNamedSizeService
	{
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
		{
			NamedSize.Micro => 10, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Caption => 12,
			NamedSize.Title => 24, NamedSize.Header => 96, NamedSize.Body or NamedSize.Subtitle => 16, _ => 14
		};
	}

	public static List<TView> Find<TView>(View root) => root.GetVisualTreeDescendants().OfType<TView>().ToList();
}
