using Microsoft.Maui.Hosting;
#if WINDOWS
using SoldaLix.Tools.WebsiteCloner.Maui.Platforms.Windows;
#endif

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		MauiAppBuilder builder = MauiApp.CreateBuilder()
			.UseMauiApp<App>();

#if WINDOWS
		// TitleBarMenu has no rendering of its own; the Windows handler supplies the native view.
		builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<TitleBarMenu, WindowsTitleBarMenuHandler>());
#endif

		return builder.Build();
	}
}
