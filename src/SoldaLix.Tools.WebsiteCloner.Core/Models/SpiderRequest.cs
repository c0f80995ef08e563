/*
 * Bundles a crawl's start URL with its project and crawler options.
 */
using System;
using SoldaLix.Tools.WebsiteCloner.Core.Projects;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record SpiderRequest(
    Uri StartUrl,
    SiteProject Project,
    CrawlerOptions Options);
