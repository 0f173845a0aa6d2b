/*
 * Builds an old-style add-on in memory with Mono.Cecil and checks that the patcher rewrites it
 * against the stub game assembly. Each test reads the add-on back from bytes, runs Fixer.Apply,
 * Fixer.NeedsPatch, Fixer.PatchFile or DiversityFixPatcher.Initialize, and compares each type's
 * single Run method, flattened by Il, with NewIl. Every test instance creates its own temporary
 * directory and deletes it in Dispose. The Initialize test also sets the static Paths and
 * redirects Console.Out to read the log.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace DiversityFix.Tests;

public class FixerTests : IDisposable
{
    /// <summary>
    /// The stub Assembly-CSharp's file on disk, from which Fixer reads the current signatures.
    /// </summary>
    static readonly string GamePath = typeof(GameNetcodeStuff.PlayerControllerB).Assembly.Location;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The old add-on: a type and its nested type each call the game's older methods and hold a
    /// DunGen type still scoped to Assembly-CSharp.
    /// </summary>
    static byte[] OldAddOn(AssemblyNameReference? dunGen = null)
    {
        var mod = ModuleDefinition.CreateModule("Diversity Remastered", ModuleKind.Dll);
        var game = new AssemblyNameReference("Assembly-CSharp", new Version(0, 0, 0, 0));
        mod.AssemblyReferences.Add(game);
        // A given DunGen reference is added before any type uses it, so the reuse test can check
        // that Apply finds it rather than adding a second one.
        if (dunGen != null) mod.AssemblyReferences.Add(dunGen);
        var ts = mod.TypeSystem;
        var pcb = new TypeReference("GameNetcodeStuff", "PlayerControllerB", mod, game);
        // Builds an instance method reference from a name, return type and parameter types only,
        // with no definition behind it.
        MethodReference M(TypeReference t, string name, TypeReference ret, params TypeReference[] ps)
        {
            var m = new MethodReference(name, ret, t) { HasThis = true };
            foreach (var p in ps) m.Parameters.Add(new ParameterDefinition(p));
            return m;
        }

        // Old signatures: KillPlayer has five parameters and HasLineOfSightToPosition four, where
        // the stub has six and five, and the stub has no DropAllHeldItemsServerRpc.
        var calls = new[]
        {
            M(pcb, "KillPlayer", ts.Void, ts.Single, ts.Boolean, ts.Int32, ts.Int32, ts.Single),
            M(pcb, "HasLineOfSightToPosition", ts.Boolean, ts.Single, ts.Single, ts.Int32, ts.Single),
            M(pcb, "DropAllHeldItemsServerRpc", ts.Void),
        };
        // A parameterless constructor, where the stub's takes an object and an int.
        var ctor = M(new TypeReference("", "SpawnableEnemyWithRarity", mod, game), ".ctor", ts.Void);
        var type = new TypeDefinition("Old", "AddOn", TypeAttributes.Public, ts.Object);
        type.NestedTypes.Add(new TypeDefinition("", "Inner", TypeAttributes.NestedPublic, ts.Object));
        mod.Types.Add(type);
        // The outer and nested types get the same field and body, which is why the log counts 2 of
        // each call kind.
        foreach (var t in new[] { type, type.NestedTypes[0] })
        {
            t.Fields.Add(new FieldDefinition("door", FieldAttributes.Public,
                new TypeReference("DunGen", "Door", mod, game)));
            var run = new MethodDefinition("Run", MethodAttributes.Public | MethodAttributes.Static, ts.Void);
            var il = run.Body.GetILProcessor();
            foreach (var c in calls)
            {
                il.Emit(OpCodes.Callvirt, c);
                // Pops the bool so the stack stays balanced, since the written body must still be
                // valid IL.
                if (c.ReturnType != ts.Void) il.Emit(OpCodes.Pop);
            }

            il.Emit(OpCodes.Newobj, ctor);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            t.Methods.Add(run);
        }

        return Write(mod);
    }

    static byte[] Write(ModuleDefinition mod)
    {
        var ms = new MemoryStream();
        mod.Write(ms);
        return ms.ToArray();
    }

    static ModuleDefinition Read(byte[] dll) => ModuleDefinition.ReadModule(new MemoryStream(dll));

    /// <summary>
    /// Single throws unless the type has exactly one method. A method operand prints as
    /// name/parameter count, anything else as the opcode name, so a call to the six-parameter
    /// KillPlayer reads KillPlayer/6.
    /// </summary>
    static string Il(TypeDefinition t) => string.Join(" ", t.Methods.Single().Body.Instructions.Select(i =>
        i.Operand is MethodReference m ? $"{m.Name}/{m.Parameters.Count}" : i.OpCode.Name));

    /// <summary>
    /// Before each widened call a value is pushed for each added argument: ldc.i4.0 for KillPlayer,
    /// ldc.i4.m1 for HasLineOfSightToPosition, and ldnull plus ldc.i4.0 for the constructor.
    /// </summary>
    const string NewIl = "ldc.i4.0 KillPlayer/6 ldc.i4.m1 HasLineOfSightToPosition/5 pop " +
                         "DropAllHeldItemsAndSyncNonexact/0 ldnull ldc.i4.0 .ctor/2 pop ret";

    [Fact]
    public void Initialize_patches_every_copy_and_logs_the_one_that_fails()
    {
        Paths.ManagedPath = Directory.CreateDirectory(Path.Combine(dir, "Game_Data", "Managed")).FullName;
        Paths.BepInExAssemblyDirectory = Path.Combine(dir, "BepInEx", "core");
        Paths.PluginPath = Path.Combine(dir, "BepInEx", "plugins");
        File.Copy(GamePath, Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
        var copies = new[] { "a", "b", "c" }
            .Select(s => Path.Combine(Paths.PluginPath, s, "Diversity Remastered.dll")).ToArray();
        foreach (var c in copies)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(c)!);
            File.WriteAllBytes(c, OldAddOn());
        }

        // Overwriting copy b with text makes it unreadable, so this checks that one copy's failure
        // is logged and the other two are still patched.
        File.WriteAllText(copies[1], "not a DLL");
        var stdout = Console.Out;
        var output = new StringWriter();
        // ManualLogSource writes through Console, so the redirect captures every log line.
        Console.SetOut(output);
        DiversityFixPatcher.Initialize();
        Console.SetOut(stdout);

        Assert.Contains("[Error  :DiversityFix] Could not patch " + copies[1], output.ToString());
        foreach (var c in new[] { copies[0], copies[2] })
        {
            Assert.Contains("[Message:DiversityFix] Diversity patched for current game version: " + c,
                output.ToString());
            Assert.Equal(NewIl, Il(Read(File.ReadAllBytes(c)).GetType("Old.AddOn")));
        }
    }

    [Fact]
    public void PatchFile_rewrites_the_file_and_leaves_one_that_needs_nothing_as_it_was()
    {
        var path = Path.Combine(dir, "Diversity Remastered.dll");
        var old = OldAddOn();
        File.WriteAllBytes(path, old);

        // A non-empty log means the file was patched. A second run returns an empty log and leaves
        // the bytes identical.
        Assert.NotEmpty(Fixer.PatchFile(path, GamePath, new[] { dir }));
        var patched = File.ReadAllBytes(path);
        Assert.NotEqual(old, patched);
        // The temporary file used while writing must not remain afterwards.
        Assert.False(File.Exists(path + ".fixtmp"));

        Assert.Empty(Fixer.PatchFile(path, GamePath, new[] { dir }));
        Assert.Equal(patched, File.ReadAllBytes(path));
    }

    [Fact]
    public void Apply_rewrites_the_old_calls_and_moves_DunGen_types()
    {
        var mod = Read(OldAddOn());
        var log = Fixer.Apply(mod, ModuleDefinition.ReadModule(GamePath));

        Assert.Equal(NewIl, Il(mod.GetType("Old.AddOn")));
        // The Door type is re-scoped from Assembly-CSharp to an assembly reference named DunGen.
        Assert.Equal("DunGen", mod.GetTypeReferences().Single(t => t.Namespace == "DunGen").Scope.Name);
        // Each count is 2 for the outer and nested Run; the Door fields of both types share one
        // type reference in the module read back.
        Assert.Equal("KillPlayer:2 HasLineOfSight:2 DropAll:2 ctor:2 DunGen types:1", log.Last());
    }

    [Fact]
    public void NeedsPatch_holds_until_the_module_is_applied()
    {
        var mod = Read(OldAddOn());
        Assert.True(Fixer.NeedsPatch(mod));

        Fixer.Apply(mod, ModuleDefinition.ReadModule(GamePath));
        // Writing and reading back makes NeedsPatch see the module as it would be stored on disk.
        Assert.False(Fixer.NeedsPatch(Read(Write(mod))));
    }

    [Fact]
    public void Apply_leaves_a_call_out_when_the_game_lacks_the_new_method()
    {
        var mod = Read(OldAddOn());
        // An empty module stands in for the game: no new method matches, so every call stays as it
        // was and every count is 0, yet the DunGen type is still moved.
        var log = Fixer.Apply(mod, ModuleDefinition.CreateModule("Assembly-CSharp", ModuleKind.Dll));

        Assert.Equal("KillPlayer/5 HasLineOfSightToPosition/4 pop DropAllHeldItemsServerRpc/0 .ctor/0 pop ret",
            Il(mod.GetType("Old.AddOn")));
        Assert.Equal("KillPlayer:0 HasLineOfSight:0 DropAll:0 ctor:0 DunGen types:1", log.Last());
    }

    [Fact]
    public void Apply_reuses_the_DunGen_reference_the_module_has()
    {
        var mod = Read(OldAddOn(new AssemblyNameReference("DunGen", new Version(1, 0, 0, 0))));
        Fixer.Apply(mod, ModuleDefinition.ReadModule(GamePath));

        var dunGen = Assert.Single(mod.AssemblyReferences, a => a.Name == "DunGen");
        // Same, not just equal: the moved type must point at the existing reference object.
        Assert.Same(dunGen, mod.GetTypeReferences().Single(t => t.Namespace == "DunGen").Scope);
    }

    [Fact]
    public void Apply_patches_a_method_of_a_nested_type()
    {
        var mod = Read(OldAddOn());
        var log = Fixer.Apply(mod, ModuleDefinition.ReadModule(GamePath));

        Assert.Equal(NewIl, Il(mod.GetType("Old.AddOn").NestedTypes.Single()));
        // A nested type's full name uses a slash between outer and inner.
        Assert.Contains("patched Old.AddOn/Inner::Run", log);
    }
}
