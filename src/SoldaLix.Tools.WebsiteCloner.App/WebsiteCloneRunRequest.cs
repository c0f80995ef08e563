/*
 * Asks for a clone from a start URL. Fast mode is off and the page limit is null unless set.
 */
namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record WebsiteCloneRunRequest(
    Uri StartUrl,
    bool FastMode = false,
    int? PageLimit = null);
