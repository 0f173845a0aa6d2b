/*
 * Searches every folder under the BepInEx plugin path for the target plugin DLL and passes each
 * copy to Fixer.PatchFile. The game's Assembly-CSharp.dll supplies the current method signatures,
 * and the managed, BepInEx core and plugin folders serve as resolver search paths. An empty result
 * means already compatible; otherwise each applied change is logged. A failure on one file is
 * logged, and the search goes on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace DiversityFix;

/// Loaded by the BepInEx preloader at game startup. Patches the plugin DLL
/// in place when it still targets an older game version.
public static class DiversityFixPatcher
{
    /// <summary>
    /// Empty, so the preloader hands no assembly to Patch and all the work happens in Initialize.
    /// </summary>
    public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

    public static void Patch(AssemblyDefinition assembly)
    {
    }

    public static void Initialize()
    {
        var log = BepInEx.Logging.Logger.CreateLogSource("DiversityFix");
        try
        {
            var gameAssemblyCSharp = Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll");
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "Diversity Remastered.dll",
                         SearchOption.AllDirectories))
            {
                try
                {
                    var applied = Fixer.PatchFile(path, gameAssemblyCSharp,
                        new[]
                        {
                            Paths.ManagedPath,
                            Paths.BepInExAssemblyDirectory,
                            Path.GetDirectoryName(path)!,
                        });
                    if (applied.Count == 0)
                        log.LogInfo("Diversity already compatible: " + path);
                    else
                    {
                        log.LogMessage("Diversity patched for current game version: " + path);
                        foreach (var l in applied) log.LogInfo(l);
                    }
                }
                catch (Exception e)
                {
                    log.LogError("Could not patch " + path + ": " + e);
                }
            }
        }
        catch (Exception e)
        {
            log.LogError(e);
        }
    }
}
