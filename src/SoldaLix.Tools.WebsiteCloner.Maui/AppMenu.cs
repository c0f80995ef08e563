/*
 * Builds the page's menu bar: AttachTo creates four top-level menus with their items and wires
 * each item's Clicked event straight to a handler method on the given MainPage, using the two
 * private factory helpers.
 */
namespace SoldaLix.Tools.WebsiteCloner.Maui;

public static class AppMenu
{
    /// <summary>
    /// Holds the same top-level texts, in the same order, that AttachTo passes to CreateMenu;
    /// AttachTo does not read this array, so editing it does not change the menu.
    /// </summary>
    public static readonly string[] MenuLabels =
    [
        "File",
        "Edit",
        "View",
        "Help"
    ];

    public static readonly string[] MenuItemLabels =
    [
        "Exit",
        "Copy",
        "Paste",
        "Open destination folder",
        "Check for updates",
        "About"
    ];

    /// <summary>
    /// Each call appends four more menus without checking what MenuBarItems already holds, so
    /// calling it twice on one page duplicates the menu bar.
    /// </summary>
    public static void AttachTo(MainPage mainPage)
    {
        ArgumentNullException.ThrowIfNull(mainPage);

        mainPage.MenuBarItems.Add(CreateMenu("File",
            CreateMenuItem("Exit", mainPage.OnExitClicked)));
        mainPage.MenuBarItems.Add(CreateMenu("Edit",
            CreateMenuItem("Copy", mainPage.OnCopyUrlClicked),
            CreateMenuItem("Paste", mainPage.OnPasteUrlClicked)));
        mainPage.MenuBarItems.Add(CreateMenu("View",
            CreateMenuItem("Open destination folder", mainPage.OnOpenDestinationFolderClicked)));
        mainPage.MenuBarItems.Add(CreateMenu("Help",
            CreateMenuItem("Check for updates", mainPage.OnCheckForUpdatesClicked),
            CreateMenuItem("About", mainPage.OnAboutClicked)));
    }

    private static MenuBarItem CreateMenu(string text, params MenuFlyoutItem[] items)
    {
        var menu = new MenuBarItem
        {
            Text = text
        };

        foreach (var item in items)
        {
            menu.Add(item);
        }

        return menu;
    }

    private static MenuFlyoutItem CreateMenuItem(string text, EventHandler handler)
    {
        var item = new MenuFlyoutItem
        {
            Text = text
        };
        item.Clicked += handler;
        return item;
    }
}
