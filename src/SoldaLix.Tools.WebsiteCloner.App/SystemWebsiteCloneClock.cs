/*
 * Gives the clone code the current local time, with its UTC offset.
 */
namespace SoldaLix.Tools.WebsiteCloner.App;

public sealed class SystemWebsiteCloneClock : IWebsiteCloneClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}
