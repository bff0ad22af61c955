/*
 * STAND-IN server (see Program.cs).
 */
namespace TaltaTia.Server;

public static class AccountEndpoints
{
    public static void Map(WebApplication app)
    {
    }
}
