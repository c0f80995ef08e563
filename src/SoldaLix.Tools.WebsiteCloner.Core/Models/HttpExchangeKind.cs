namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

/// <summary>
/// What a captured request was for, as the browser reported it; the name is written to the traffic
/// manifest. GraphQl/Graphql and WebSocket/WebSocketUpgrade are one kind each under two spellings.
/// </summary>
public enum HttpExchangeKind
{
    Unknown,
    Other,
    Document,
    Navigation,
    Stylesheet,
    Xhr,
    Fetch,
    Api,
    Json,
    GraphQl,
    Graphql = GraphQl,
    WebSocket,
    WebSocketUpgrade = WebSocket,
    EventStream,
    Beacon
}
