// Does the mod loader's part at game start: lays its paths out beside the game's executable, as
// BepInEx does, then calls the patcher.
using System.IO;
using BepInEx;
using DiversityFix;

if (args.Length != 1)
{
    System.Console.Error.WriteLine("usage: dotnet run --project example -- <path to the game's executable>");
    return 1;
}

var exe = Path.GetFullPath(args[0]);
var dir = Path.GetDirectoryName(exe)!;
Paths.ManagedPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + "_Data", "Managed");
Paths.BepInExAssemblyDirectory = Path.Combine(dir, "BepInEx", "core");
Paths.PluginPath = Path.Combine(dir, "BepInEx", "plugins");
DiversityFixPatcher.Initialize();
return 0;
