/*
 * The install-folder calls that only the setup and the stub program make: ListAsync (the file
 * list a setup.json carries), InstallAsync, ChooseForLaunch and Uninstall.
 * Run: dotnet run --project examples/UpdatesExample [work folder]
 */
using System.Text.Json;
using TaltaTia.Updates;

var work = args.FirstOrDefault() ?? Directory.CreateTempSubdirectory("taltatia-setup-").FullName;
var setup = Path.Combine(work, "setup");
var root = Path.Combine(work, "Installs");

// A setup folder: the version it carries, a stub, and setup.json listing both with their hashes.
var version = Directory.CreateDirectory(Path.Combine(setup, LauncherLayout.FolderName("1.0.0"))).FullName;
File.WriteAllText(Path.Combine(version, LauncherLayout.AppExecutable), "launcher 1.0.0");
File.WriteAllText(Path.Combine(setup, LauncherLayout.StubName), "stub");
var stub = new LayoutFile(LauncherLayout.StubName, 4, await LauncherLayout.HashAsync(Path.Combine(setup, LauncherLayout.StubName)));
var info = new SetupInfo("1.0.0", await LauncherLayout.ListAsync(version), [stub]);
File.WriteAllText(Path.Combine(setup, LauncherLayout.SetupFile), JsonSerializer.Serialize(info));

Console.WriteLine("installed:  " + await LauncherLayout.InstallAsync(setup, root));
Console.WriteLine("stub runs:  " + LauncherLayout.ChooseForLaunch(root));
foreach (var file in LauncherLayout.Uninstall(root))
{
    Console.WriteLine("uninstall:  " + file);
    File.Delete(file);
}
