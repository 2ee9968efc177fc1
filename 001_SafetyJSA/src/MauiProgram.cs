namespace SafetyJSA;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder.UseMauiApp<App>();
#if ANDROID
		// App resolves the PDF printer through DependencyService.
		DependencyService.Register<Services.HtmlToPdf.IHtmlToPdfService, Platforms.Android.HtmlToPdfService>();
#endif
		return builder.Build();
	}
}
