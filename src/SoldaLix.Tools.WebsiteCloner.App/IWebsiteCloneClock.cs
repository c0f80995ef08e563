namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Abstracts the current date and time.
/// </summary>
public interface IWebsiteCloneClock
{
    /// <summary>
    /// Gets the current date and time.
    /// </summary>
    DateTimeOffset Now { get; }
}
