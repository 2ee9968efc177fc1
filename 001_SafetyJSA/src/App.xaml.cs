/*
 * Starts the app by registering its services in the Splat locator as lazy singletons, choosing a
 * data source from the online status, and loading a style set sized to the screen before the shell
 * is built. InitializeDi must run first, because SetupDataProvider and the ad provider factory
 * resolve services from the locator. When the REST service reports an unauthorized request, it
 * runs UnauthorizedRequestCommand, which logs the user out, shows an alert and routes to the login
 * page.
 */
using Splat;

namespace SafetyJSA;

public partial class App : Application
{
	/// <summary>
	/// Limits are in device-independent units, compared against pixel size divided by display
	/// density.
	/// </summary>
	private const int _SmallWidthResolution = 460;
	private const int _SmallHeightResolution = 768;

	public App()
	{
		InitializeDi();

		Quararel.Maui.Platform.Init();

		SetupDataProvider();

		LoadStyles();

		InitializeComponent();

		MainPage = new AppShell();

		VersionTracking.Track();
	}

	/// <summary>
	/// Each read builds a new Command. RestService keeps the instance it received at registration.
	/// A null message falls back to the default session-expired text.
	/// </summary>
	public System.Windows.Input.ICommand UnauthorizedRequestCommand =>
		new Command<string>(x =>
		{
			if (x == null) x = "Your session has expired. Please log back in.";

			HandleUnauthorizedRequest(x);
		});

	private async void HandleUnauthorizedRequest(string message)
	{
		// Logout runs before the alert, so the session is already cleared while the dialog is
		// showing.
		Locator.Current.GetService<IVariables>().Logout();
		await Locator.Current.GetService<Quararel.Maui.Services.IDialogService>().DisplayAlert("Unauthorized", message, "OK");
		await Locator.Current.GetService<Services.IRoutingService>().NavigateTo("///login");
	}

	void LoadStyles()
	{
		ResourceDictionary styles = DevicesStyleGeneral.SharedInstance;
		// The small dictionary replaces the general one rather than being merged with it.
		if (IsASmallDevice())
		{
			styles = DevicesStyleSmall.SharedInstance;
		}
		Resources.Add(styles);
	}

	void InitializeDi()
	{
		Locator.CurrentMutable.RegisterLazySingleton<IVariables>(() => new Variables());

		Locator.CurrentMutable.RegisterLazySingleton<Services.IRestService>(() =>
			new Services.RestService(null, UnauthorizedRequestCommand));

		Locator.CurrentMutable.RegisterLazySingleton<Services.IRoutingService>(() => new Services.ShellRoutingService());

		Locator.CurrentMutable.RegisterLazySingleton<Services.IIdentityService>(() =>
			new Services.IdentityService(null, null, null));

		Locator.CurrentMutable.RegisterLazySingleton<Quararel.Maui.Services.IDialogService>(() => new Quararel.Maui.Services.DialogService());

		Locator.CurrentMutable.RegisterLazySingleton<Services.IFileManager>(() => new Services.FileManager());

		Locator.CurrentMutable.RegisterLazySingleton<Services.HtmlToPdf.IHtmlToPdfService>(() => DependencyService.Get<Services.HtmlToPdf.IHtmlToPdfService>());

		Locator.CurrentMutable.RegisterLazySingleton<Quararel.Maui.Models.IAdvertisementProvider>(() =>
		{
			// Runs on first resolve, so the REST service is created here if nothing has resolved
			// it yet.
			var headerParms = Locator.Current
				.GetService<Services.IRestService>().CreateServiceParameters();
			var vars = Locator.Current.GetService<IVariables>();

			var providerUrl = Services.RestService.GetAdsUrl;
			return new Quararel.Maui.Models.WebServiceAdvertisementProvider(providerUrl, headerParms);
		});

		Locator.CurrentMutable.RegisterLazySingleton<Services.IMenuItemDatabase>(() =>
		{
			var path = GetDatabaseFilePath();
			return new Services.SqliteDatabase(path);
		});

		Locator.CurrentMutable.RegisterLazySingleton<Services.IDataProviderObservable>(() =>
			new Services.DataProviderObservable());

		Locator.CurrentMutable.RegisterLazySingleton<Quararel.Maui.Logging.ISentryLogger>(() => new Quararel.Maui.Logging.SentryLogger());
	}

	public static void SetupDataProvider()
	{
		var dataProvider = Locator.Current.GetService<Services.IDataProviderObservable>();
		var vars = Locator.Current.GetService<IVariables>();

		// The provider is swapped only if the current one is not already of the matching type, so
		// repeated calls keep the existing instance. Any status other than exactly "online" takes
		// the SQLite branch.
		if (vars.OnlineStatus == "online" &&
			dataProvider.CurrentDataProvider is not Services.RestService)
		{
			var restService = Locator.Current.GetService<Services.IRestService>();
			dataProvider.SetNewProvider(restService);
		}
		else if(vars.OnlineStatus != "online" && dataProvider.CurrentDataProvider is not Services.SqliteDatabase)
		{
			// Creates a new SqliteDatabase rather than reusing the registered IMenuItemDatabase
			// singleton.
			dataProvider.SetNewProvider(new Services.SqliteDatabase(GetDatabaseFilePath()));
		}
	}

	public static string GetDatabaseFilePath()
	{
		return Locator.Current
			.GetService<Services.IFileManager>()
			.GetDatabaseFilePath();
	}

	public static bool IsASmallDevice()
	{
		DisplayInfo mainDisplayInfo = DeviceDisplay.MainDisplayInfo;

		var width = (int)mainDisplayInfo.Width;
		var height = (int)mainDisplayInfo.Height;
		var density = mainDisplayInfo.Density;
		// Example: 1080x2340 pixels at density 3 gives 360x780; the height is over 768, so the
		// device is not small.
		var screenWidth = width / density;
		var screenHeight = height / density;

		// A device is small only when the width is at most 460 and the height is at most 768.
		return !(screenWidth > _SmallWidthResolution || screenHeight > _SmallHeightResolution);
	}

	protected override void OnStart()
	{
	}

	protected override void OnSleep()
	{
	}

	protected override void OnResume()
	{
	}
}
