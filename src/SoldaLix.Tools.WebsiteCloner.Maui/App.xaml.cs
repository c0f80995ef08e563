using Microsoft.Maui.Controls;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

/// <summary>
/// MAUI application definition for the Website Cloner shell.
///
/// MainPage is wrapped in a <see cref="NavigationPage"/>
/// with <c>HasNavigationBar = false</c>. The chrome window is locked to
/// 480 × 490 DIPs (<c>CompactWindowWidth</c> / <c>CompactWindowHeight</c>).
/// </summary>
public partial class App : Microsoft.Maui.Controls.Application
{
    /// <summary>
    /// Used as both the window and title-bar title, so changing it changes both.
    /// </summary>
    public const string WindowTitle = "";

    public const double CompactWindowWidth = 480;

    public const double CompactWindowHeight = 490;

    public App()
    {
        // Loads the App.xaml resources, so the shared colours and styles exist before any page is
        // built.
        InitializeComponent();
    }

    /// <summary>
    /// Builds the single app window, pinned to the compact size and hosting a custom title bar
    /// whose menu gets the same MainPage instance.
    /// </summary>
    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState activationState)
    {
        MainPage mainPage = new MainPage();
#if !WINDOWS
        // Without the Windows title-bar handler, the same menus come as the page's menu bar.
        AppMenu.AttachTo(mainPage);
#endif
        NavigationPage navigationPage = new NavigationPage(mainPage);
        // Hides the navigation bar on the root page so the custom title bar is the only chrome
        // above the content.
        NavigationPage.SetHasNavigationBar(mainPage, false);

        Microsoft.Maui.Controls.Window window = new Microsoft.Maui.Controls.Window(navigationPage)
        {
            Title = WindowTitle,
            Width = CompactWindowWidth,
            Height = CompactWindowHeight,

            // Minimum and maximum both pin the window to the compact size
            // so the user can neither shrink nor enlarge it.
            MinimumWidth = CompactWindowWidth,
            MinimumHeight = CompactWindowHeight,
            MaximumWidth = CompactWindowWidth,
            MaximumHeight = CompactWindowHeight,
            TitleBar = new TitleBar
            {
                Title = WindowTitle,
                HeightRequest = 32,
                MinimumHeightRequest = 32,
                LeadingContent = new TitleBarMenu(mainPage),
            },
        };

        return window;
    }

}
