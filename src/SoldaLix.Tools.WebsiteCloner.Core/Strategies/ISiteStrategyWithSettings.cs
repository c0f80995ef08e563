namespace SoldaLix.Tools.WebsiteCloner.Core.Strategies;

/// <summary>
/// A site strategy that carries fixed crawl and download settings for the sites it detects.
/// </summary>
public interface ISiteStrategyWithSettings : ISiteStrategy
{
    SiteStrategySettings Settings { get; }
}
