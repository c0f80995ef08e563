/*
 * Builds a native WinUI menu bar as the platform view behind the cross-platform TitleBarMenu view,
 * turning each menu entry into a call to one of the main page's click handlers. CreatePlatformView
 * reads the page from the virtual view, then assembles the File, Edit, View and Help menus through
 * CreateMenu and CreateMenuItem.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MenuBar = Microsoft.UI.Xaml.Controls.MenuBar;
using MenuBarItem = Microsoft.UI.Xaml.Controls.MenuBarItem;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;

namespace SoldaLix.Tools.WebsiteCloner.Maui.Platforms.Windows;

/// <summary>
/// Maui cross-platform title-bar menu implementation for Windows.
/// </summary>
internal sealed class WindowsTitleBarMenuHandler : ViewHandler<TitleBarMenu, MenuBar>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsTitleBarMenuHandler"/> class.
    /// </summary>
    public WindowsTitleBarMenuHandler()
        : base(Mapper, null)
    {
    }

    protected override MenuBar CreatePlatformView()
    {
        // Each menu item's delegate is bound to this page instance, so a later change to MainPage
        // does not rewire the existing items.
        var page = VirtualView.MainPage;

        var menuBar = new MenuBar
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        menuBar.Items.Add(CreateMenu("File",
            CreateMenuItem("Exit", page.OnExitClicked)));

        menuBar.Items.Add(CreateMenu("Edit",
            CreateMenuItem("Copy", page.OnCopyUrlClicked),
            CreateMenuItem("Paste", page.OnPasteUrlClicked)));

        menuBar.Items.Add(CreateMenu("View",
            CreateMenuItem("Open destination folder", page.OnOpenDestinationFolderClicked)));

        menuBar.Items.Add(CreateMenu("Help",
            CreateMenuItem("Check for updates", page.OnCheckForUpdatesClicked),
            CreateMenuItem("About", page.OnAboutClicked)));

        return menuBar;
    }

    private static MenuBarItem CreateMenu(string title, params MenuFlyoutItem[] items)
    {
        var menu = new MenuBarItem { Title = title };

        foreach (var item in items)
        {
            menu.Items.Add(item);
        }

        return menu;
    }

    private static MenuFlyoutItem CreateMenuItem(string text, EventHandler handler)
    {
        var item = new MenuFlyoutItem { Text = text };

        // Adapts WinUI's Click event to a plain EventHandler, passing the menu item as sender and
        // dropping the WinUI event arguments.
        item.Click += (_, _) => handler(item, EventArgs.Empty);

        return item;
    }

    /// <summary>
    /// Copies the base view mapper without adding entries, so only the common view properties reach
    /// the menu bar.
    /// </summary>
    private static readonly IPropertyMapper<TitleBarMenu, WindowsTitleBarMenuHandler> Mapper =
        new PropertyMapper<TitleBarMenu, WindowsTitleBarMenuHandler>(ViewHandler.ViewMapper);
}
