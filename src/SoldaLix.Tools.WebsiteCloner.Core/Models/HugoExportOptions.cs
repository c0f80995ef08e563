namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// Represents Hugo export options.
/// </summary>
/// <param name="BaseUrl">The base URL. The default is <c>http://localhost:1313/</c>.</param>
/// <param name="SiteTitle">The site title. The default is <c>Cloned Site</c>.</param>
/// <param name="DefaultLanguageCode">The default language code. The default is <c>en-us</c>.</param>
/// <param name="AssetPrefix">The value for asset prefix. The default is <c>/assets/</c>.</param>
/// <param name="FrontMatterFormat">The front matter format. The default is <c>toml</c>.</param>
/// <param name="Draft">A value indicating whether draft. The default is <see langword="false"/>.</param>
public sealed record HugoExportOptions
{

    /// <summary>
    /// Gets the base URL.
    /// </summary>
    /// <value>The current <see cref="BaseUrl"/> value. The default value is <c>"http://localhost:1313/"</c>.</value>
    public string BaseUrl { get; init; } = "http://localhost:1313/";

    /// <summary>
    /// Gets the site title.
    /// </summary>
    /// <value>The current <see cref="SiteTitle"/> value. The default value is <c>"Cloned Site"</c>.</value>
    public string SiteTitle { get; init; } = "Cloned Site";

    /// <summary>
    /// Gets the default language code.
    /// </summary>
    /// <value>The current <see cref="DefaultLanguageCode"/> value. The default value is <c>"en-us"</c>.</value>
    public string DefaultLanguageCode { get; init; } = "en-us";

    /// <summary>
    /// Gets the value for asset prefix.
    /// </summary>
    /// <value>The current <see cref="AssetPrefix"/> value. The default value is <c>"/assets/"</c>.</value>
    public string AssetPrefix { get; init; } = "/assets/";

    /// <summary>
    /// Gets the front matter format.
    /// </summary>
    /// <value>The current <see cref="FrontMatterFormat"/> value. The default value is <c>"toml"</c>.</value>
    public string FrontMatterFormat { get; init; } = "toml";

    /// <summary>
    /// Gets a value indicating whether draft.
    /// </summary>
    /// <value>The current <see cref="Draft"/> value. The default value is <see langword="false"/>.</value>
    public bool Draft { get; init; }
}
