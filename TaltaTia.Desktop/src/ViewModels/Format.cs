/*
 * Formats byte counts in 1024 steps, so 1_500_000 gives 1.4 MB.
 */
namespace TaltaTia.Desktop.ViewModels;

public static class Format
{
    public static string Bytes(long b) =>
        b >= 1_073_741_824 ? $"{b / 1_073_741_824.0:0.0} GB" :
        b >= 1_048_576 ? $"{b / 1_048_576.0:0.0} MB" :
        b >= 1024 ? $"{b / 1024.0:0} KB" : $"{b} B";
}
