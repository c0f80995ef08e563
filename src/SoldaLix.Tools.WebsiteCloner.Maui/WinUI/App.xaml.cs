using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace SoldaLix.Tools.WebsiteCloner.Maui.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Append your property mapping logic on top of an existing mapper
        WindowHandler.Mapper.AppendToMapping("FixedCompactWindow", static (handler, view) =>
        {
            // Walks from the WinUI window to its native handle, then its window id, then its
            // AppWindow to reach the presenter that controls resizing.
            var overlappedPresenter = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(handler.PlatformView))).Presenter as OverlappedPresenter;

            // Only an overlapped presenter has these switches; any other presenter kind leaves the
            // window unchanged.
            if (overlappedPresenter != null)
            {
                overlappedPresenter.IsResizable = false;
                overlappedPresenter.IsMaximizable = false;
            }
        });

        // The mapping is appended before this call so it is in place before any window handler is
        // created.
        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
