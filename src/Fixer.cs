/*
 * Uses Mono.Cecil to rewrite a plugin assembly's IL so that calls made against older game method
 * signatures target the current ones. PatchFile reads the plugin into memory. It loads the game
 * assembly, runs Apply and writes the result back only when NeedsPatch finds an old call or a
 * DunGen type scoped to Assembly-CSharp. Apply looks up the new methods in the game module and
 * rewrites each matching call site, adding any extra argument it needs. It then moves DunGen type
 * references to a DunGen assembly reference and returns log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace DiversityFix;

public static class Fixer
{
    static bool IsPcb(MethodReference m)
    {
        return m.DeclaringType.FullName == "GameNetcodeStuff.PlayerControllerB";
    }

    /// <summary>
    /// Matches on declaring type, name and parameter count only, so an overload with a different
    /// count is never treated as old.
    /// </summary>
    static bool IsOld(MethodReference m)
    {
        return IsPcb(m) && (
            (m.Name == "KillPlayer" && m.Parameters.Count == 5) ||
            (m.Name == "HasLineOfSightToPosition" && m.Parameters.Count == 4) ||
            (m.Name == "DropAllHeldItemsServerRpc" && m.Parameters.Count == 0))
           || (m.DeclaringType.FullName == "SpawnableEnemyWithRarity" && m.Name == ".ctor" && m.Parameters.Count == 0);
    }

    /// <summary>
    /// Depth-first walk that yields each type before its nested types, at any depth, because
    /// ModuleDefinition.Types holds only top-level types.
    /// </summary>
    static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> ts)
    {
        foreach (var t in ts)
        {
            yield return t;
            foreach (var n in AllTypes(t.NestedTypes)) yield return n;
        }
    }

    /// <summary>
    /// Apply re-scopes exactly the references this matches.
    /// </summary>
    static bool DunGenNeedsFix(ModuleDefinition mod) => mod.GetTypeReferences()
        .Any(t => t.Namespace == "DunGen" && t.Scope is AssemblyNameReference a && a.Name == "Assembly-CSharp");

    public static bool NeedsPatch(ModuleDefinition mod) => DunGenNeedsFix(mod) ||
                                                             mod.GetMemberReferences().OfType<MethodReference>().Any(IsOld);

    public static List<string> Apply(ModuleDefinition mod, ModuleDefinition game)
    {
        var log = new List<string>();
        var pcb = game.GetType("GameNetcodeStuff.PlayerControllerB");
        var rarity = game.GetType("SpawnableEnemyWithRarity");
        // Imports the first matching method into the plugin module so it can be an operand there.
        // Null when the type or method is absent; that rewrite is then skipped and the old call
        // stays.
        MethodReference? Find(TypeDefinition? t, Func<MethodDefinition, bool> f) =>
            t?.Methods.FirstOrDefault(f) is { } m ? mod.ImportReference(m) : null;
        var newKill = Find(pcb, m => m.Name == "KillPlayer" && m.Parameters.Count == 6);
        var newLos = Find(pcb, m => m.Name == "HasLineOfSightToPosition" && m.Parameters.Count == 5);
        var newDrop = Find(pcb, m => m.Name == "DropAllHeldItemsAndSyncNonexact" && m.Parameters.Count == 0);
        var newRarity = Find(rarity, m => m.IsConstructor && !m.IsStatic && m.Parameters.Count == 2);
        int kills = 0, los = 0, drops = 0, ctors = 0;
        // Snapshots the types before any body is edited.
        foreach (var type in AllTypes(mod.Types).ToList())
        foreach (var method in type.Methods.Where(m => m.HasBody))
        {
            var body = method.Body;
            // Bodies with no old call are neither re-encoded nor logged.
            if (!body.Instructions.Any(i => i.Operand is MethodReference a && IsOld(a))) continue;
            var il = body.GetILProcessor();
            // Expands short branches so the inserted instructions cannot push a target out of
            // short range; OptimizeMacros shrinks them again afterwards.
            body.SimplifyMacros();
            // Iterates a copy because InsertAfter grows the live collection.
            foreach (var ins in body.Instructions.ToList())
            {
                if (ins.Operand is not MethodReference op || !IsOld(op)) continue;
                if (op.Name == "KillPlayer" && newKill != null)
                {
                    // The old call instruction itself becomes the pushed extra argument, and the
                    // call is reissued after it, so branches targeting ins still land before the
                    // argument. Example: five KillPlayer arguments, then ldc.i4.0, then the
                    // six-parameter call with the original call or callvirt opcode.
                    var call = il.Create(ins.OpCode, newKill);
                    ins.OpCode = OpCodes.Ldc_I4_0;
                    ins.Operand = null;
                    il.InsertAfter(ins, call);
                    kills++;
                }
                else if (op.Name == "HasLineOfSightToPosition" && newLos != null)
                {
                    var call = il.Create(ins.OpCode, newLos);
                    // Same rewrite, with -1 pushed as the fifth argument.
                    ins.OpCode = OpCodes.Ldc_I4_M1;
                    ins.Operand = null;
                    il.InsertAfter(ins, call);
                    los++;
                }
                else if (op.Name == "DropAllHeldItemsServerRpc" && newDrop != null)
                {
                    // Both methods are parameterless, so only the operand changes and the opcode
                    // is kept.
                    ins.Operand = newDrop;
                    drops++;
                }
                else if (op.Name == ".ctor" && ins.OpCode == OpCodes.Newobj && newRarity != null)
                {
                    // The sequence becomes ldnull, ldc.i4.0, newobj, so the two-parameter
                    // constructor receives null and 0.
                    var id = il.Create(OpCodes.Ldc_I4_0);
                    var ctor = il.Create(OpCodes.Newobj, newRarity);
                    ins.OpCode = OpCodes.Ldnull;
                    ins.Operand = null;
                    il.InsertAfter(ins, id);
                    il.InsertAfter(id, ctor);
                    ctors++;
                }
            }

            // Adds headroom for the extra values pushed before each new call.
            body.MaxStackSize += 2;
            body.OptimizeMacros();
            log.Add($"patched {type.FullName}::{method.Name}");
        }

        int dunGenTypes = 0;
        if (DunGenNeedsFix(mod))
        {
            // Reuses an existing DunGen reference; otherwise adds one with an all-zero version.
            var r = mod.AssemblyReferences.FirstOrDefault(a => a.Name == "DunGen");
            if (r == null)
            {
                r = new AssemblyNameReference("DunGen", new Version(0, 0, 0, 0));
                mod.AssemblyReferences.Add(r);
            }

            // The same set DunGenNeedsFix matched, snapshotted before any scope is changed.
            foreach (var t in mod.GetTypeReferences().Where(t =>
                         t.Namespace == "DunGen" && t.Scope is AssemblyNameReference a && a.Name == "Assembly-CSharp")
                         .ToList())
            {
                t.Scope = r;
                dunGenTypes++;
            }
        }

        log.Add($"KillPlayer:{kills} HasLineOfSight:{los} DropAll:{drops} ctor:{ctors} DunGen types:{dunGenTypes}");
        return log;
    }

    public static List<string> PatchFile(string path, string assemblyCSharpPath, IEnumerable<string> searchDirs)
    {
        // Missing directories are skipped rather than added.
        var resolver = new DefaultAssemblyResolver();
        foreach (var d in searchDirs)
            if (Directory.Exists(d)) resolver.AddSearchDirectory(d);
        // The bytes are copied into memory, so no handle on the file stays open and it can be
        // overwritten later; the stream lives until the method returns, as deferred reading needs.
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        using var mod = ModuleDefinition.ReadModule(ms, new ReaderParameters
        {
            AssemblyResolver = resolver, ReadingMode = ReadingMode.Deferred, ReadSymbols = false
        });
        // Returns an empty list without loading the game assembly or writing anything.
        if (!NeedsPatch(mod)) return new List<string>();
        using var game = ModuleDefinition.ReadModule(assemblyCSharpPath,
            new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Deferred });
        var applied = Apply(mod, game);
        // Writes to a sibling temporary file first, so a failing Write leaves the original
        // untouched.
        var tmp = path + ".fixtmp";
        mod.Write(tmp);
        File.Copy(tmp, path, true);
        File.Delete(tmp);
        return applied;
    }
}
