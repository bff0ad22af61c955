/*
 * STAND-IN server (see Program.cs).
 */
namespace TaltaTia.Server;

public static class CommunityEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
