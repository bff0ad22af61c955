/*
 * Saves a data-export zip under a dated name that never replaces an existing file. It also finds
 * the user's Downloads folder and opens Explorer on a saved file. Save writes a ".part" side file
 * and moves it into place, stepping a number on each name clash. DownloadsFolder asks the shell
 * for the folder and falls back to the profile's Downloads, and ShowInExplorer reveals whatever
 * path Save returned.
 */
using System.Runtime.InteropServices;

namespace TaltaTia.Desktop.Services;

/// <summary>Names the export what it holds, uniquely. One export a day and every download piles up in Downloads — by the tenth you can't pick which is yours, so the file carries the date.</summary>
public static class DataExportFile
{
	/// <summary>Writes somewhere that exists and can't be confused with another export.</summary>
	public static string Save(string folder, byte[] zip, DateTime localDate)
	{
		Directory.CreateDirectory(folder);

		// The stem uses the local date as year-month-day. The first copy is "stem.zip", and later
		// ones become "stem (2).zip", "stem (3).zip", and so on.
		var stem = $"TaltaTia data {localDate:yyyy-MM-dd}";
		for (var n = 1; ; n++)
		{
			var path = Path.Combine(folder, n == 1 ? stem + ".zip" : $"{stem} ({n}).zip");
			if (File.Exists(path))
				continue;

			// Writing to a side file first means the final name only ever appears with complete
			// content.
			var partial = path + ".part";
			File.WriteAllBytes(partial, zip);
			try
			{
				// With overwrite false, a file created after the Exists check makes the move fail
				// instead of being replaced. The filter catches only that case.
				File.Move(partial, path, overwrite: false);
				return path;
			}
			catch (IOException) when (File.Exists(path))
			{
				// something else got there first — the next name up
				File.Delete(partial);
			}
		}
	}

	/// <summary>Where this user's Downloads actually is — read the same place Explorer and the browser read, not one the code assumes. It can be moved, and on a work machine it usually is.</summary>
	public static string DownloadsFolder()
	{
		if (OperatingSystem.IsWindows())
		{
			var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
			var hr = SHGetKnownFolderPath(ref downloads, 0, 0, out var ptr);
			// Success needs both a zero result and a non-zero pointer; the shell-allocated string
			// is freed in the finally whether or not it is used.
			if (hr == 0 && ptr != 0)
				try
				{
					var path = Marshal.PtrToStringUni(ptr);
					if (path is { Length: > 0 })
						return path;
				}
				finally
				{
					Marshal.FreeCoTaskMem(ptr);
				}
		}

		// Reached when the shell call fails, returns an empty string, or the platform isn't
		// Windows.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
	}

	/// <summary>Opens the folder with the file selected — the answer to "is it in the right place?" is looking, not remembering what we picked.</summary>
	public static void ShowInExplorer(string path)
	{
		if (!File.Exists(path))
			return;

		try
		{
			// ArgumentList passes the path as its own argument, so a path with spaces arrives
			// intact.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
			{
				ArgumentList = { "/select,", path },
				UseShellExecute = false,
			});
		}
		catch (System.ComponentModel.Win32Exception)
		{
			// no Explorer to speak of — the path is still on screen
		}
	}

	[DllImport("shell32.dll")]
	private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);
}
