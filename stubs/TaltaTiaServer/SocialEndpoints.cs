/*
 * STAND-IN server (see Program.cs).
 */
namespace TaltaTia.Server;

public static class SocialEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
