/*
 * Pairs a recorded request with its response, an identifier and capture time.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record CapturedHttpExchange(
    string Id,
    DateTimeOffset CapturedAtUtc,
    CapturedHttpRequest Request,
    CapturedHttpResponse Response);
