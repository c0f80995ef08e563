namespace SoldaLix.Tools.WebsiteCloner.App;

/// <summary>
/// Represents a user-facing clone pipeline failure.
/// </summary>
/// <param name="message">The failure message.</param>
public sealed class WebsiteCloneException(string message) : Exception(message);
