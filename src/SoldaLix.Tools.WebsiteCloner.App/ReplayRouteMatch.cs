/*
 * Pairs a replay route rule with the captured exchange behind it.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed record ReplayRouteMatch(
    ReplayRouteRule Route,
    CapturedHttpExchange Exchange);
