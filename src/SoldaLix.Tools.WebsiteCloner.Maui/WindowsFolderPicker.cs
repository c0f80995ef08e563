#if WINDOWS
using WinRT.Interop;

namespace SoldaLix.Tools.WebsiteCloner.Maui;

internal static class WindowsFolderPicker
{
    public static async Task<string?> PickAsync(Window? window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow)
        {
            throw new InvalidOperationException("The application window is not ready.");
        }

        Windows.Storage.Pickers.FolderPicker picker = new() { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads };
        picker.FileTypeFilter.Add("*");
        IntPtr hwnd = WindowNative.GetWindowHandle(platformWindow);
        InitializeWithWindow.Initialize(picker, hwnd);
        Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }
}
#else
namespace SoldaLix.Tools.WebsiteCloner.Maui;

internal static class WindowsFolderPicker
{
    public static Task<string?> PickAsync(Window? window) => Task.FromResult<string?>(null);
}
#endif
