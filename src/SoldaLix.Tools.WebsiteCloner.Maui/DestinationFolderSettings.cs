/*
 * Loads and saves the chosen destination folder in MAUI Preferences under one key, normalizing
 * every path to a fully qualified form and falling back to a folder under the user's Downloads
 * directory when nothing usable is stored.
 */
namespace SoldaLix.Tools.WebsiteCloner.Maui;

public sealed class DestinationFolderSettings
{
    private const string PreferenceKey = "destination_folder";

    public string Load()
    {
        // A stored value that is blank or fails normalization is ignored in favour of the default,
        // so Load always returns a path.
        var defaultPath = GetDefaultPath();
        return TryNormalize(
            Preferences.Default.Get(PreferenceKey, defaultPath),
            out var normalized)
            ? normalized
            : defaultPath;
    }

    public void Save(string path)
    {
        if (!TryNormalize(path, out var normalized))
        {
            throw new ArgumentException("A destination folder is required.", nameof(path));
        }

        Preferences.Default.Set(PreferenceKey, normalized);
    }

    public static string GetDefaultPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            "WebsiteCloner");
    }

    public static bool TryNormalize(string? path, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Trims, then resolves a relative path against the process's current directory, so "
            // docs " becomes that directory plus docs; any of the caught exceptions leaves the
            // output empty and returns false.
            normalizedPath = Path.GetFullPath(path.Trim());
            return Path.IsPathFullyQualified(normalizedPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            normalizedPath = string.Empty;
            return false;
        }
    }
}
