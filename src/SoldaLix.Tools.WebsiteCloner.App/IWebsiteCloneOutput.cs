namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Writes progress and status output.
/// </summary>
public interface IWebsiteCloneOutput
{
    /// <summary>
    /// Writes one line of output.
    /// </summary>
    /// <param name="value">The output value.</param>
    void WriteLine(string value);
}
