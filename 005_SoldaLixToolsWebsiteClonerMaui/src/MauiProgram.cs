using Microsoft.Maui.Hosting;
using SoldaLix.Tools.WebsiteCloner.Maui.Platforms.Windows;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		MauiAppBuilder builder = MauiApp.CreateBuilder()
			.UseMauiApp<App>();

		// TitleBarMenu has no rendering of its own; the Windows handler supplies the native view.
		builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<TitleBarMenu, WindowsTitleBarMenuHandler>());

		return builder.Build();
	}
}
