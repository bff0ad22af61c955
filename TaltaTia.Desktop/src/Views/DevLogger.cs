/*
 * Developer trace lines: each one goes, with the local time, to the .NET trace listeners (a
 * debugger's output window, or any listener a developer adds). Nothing is shown to the player.
 */
namespace TaltaTia.Desktop.Views;

public static class DevLogger
{
    public static void Trace(string message) =>
        System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}", "TaltaTia");
}
