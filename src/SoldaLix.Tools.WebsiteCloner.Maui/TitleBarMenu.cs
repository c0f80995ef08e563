/*
 * Declares a fixed 260 by 32 view that only holds its main page and draws nothing itself.
 */
namespace SoldaLix.Tools.WebsiteCloner.Maui;

internal sealed class TitleBarMenu : View
{
    public TitleBarMenu(MainPage mainPage)
    {
        MainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        HeightRequest = 32d;
        WidthRequest = 260d;
    }

    internal MainPage MainPage { get; }
}
