/*
 * Patches game methods with Harmony so that every place the lock melter appears (prefab templates,
 * spawned items, first-person and pickup setup, the melter placed on weak locks and an optional
 * drop-preview ghost from another plugin) is passed to Swap. Swap finds the stock melter meshes
 * under a GameObject and puts the Art model and materials on their filters and renderers. Art is
 * created lazily on the first match and shared by all hooks. Failures are caught per hook and per
 * path, and the logged set keeps each info, warning and error message to one output.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ArtLook = QingxiaoLockMelter.Art.Look;

namespace QingxiaoLockMelter;

[BepInPlugin(Id, "Qingxiao Lock Melter", "1.0.0")]
[BepInDependency(DropId, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    const string Id = "SelroTra.QingxiaoLockMelter", DropId = "SelroTra.DropItemEverywhere";
    /// <summary>
    /// The Lod1 mesh is the pickup model and gets the upright orientation in Art.Fitted. The other
    /// name is the held model.
    /// </summary>
    internal const uint ItemId = 116; const string PickupMesh = "g_LockMelter_Lod1", HeldMesh = "g_LockMelter";
    static readonly HashSet<string> logged = new();
    static readonly ItemMode[] Modes = { ItemMode.FirstPerson, ItemMode.ThirdPerson, ItemMode.Pickup, ItemMode.StoryPickup };
    static ManualLogSource log; static Art art;
    public override void Load()
    {
        log = Log; var h = new Harmony(Id);
        // Each hook resolves and patches on its own, so a method that is missing only logs an
        // error and leaves the other hooks in place.
        TryHook(h, () => AccessTools.DeclaredMethod(typeof(ItemSpawnManager), nameof(ItemSpawnManager.SetupItemPrefabs)), null, nameof(Templates));
        // Templates are swapped again just before a melter spawns, and the spawned item itself
        // afterwards.
        TryHook(h, () => AccessTools.DeclaredMethod(typeof(ItemSpawnManager), nameof(ItemSpawnManager.SpawnItem), new[] { typeof(uint), typeof(ItemMode), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(Player.pItemData), typeof(Transform) }), nameof(BeforeSpawn), nameof(AfterSpawn));
        TryHook(h, () => AccessTools.DeclaredMethod(typeof(LockMelterFirstPerson), nameof(LockMelterFirstPerson.Setup), new[] { typeof(GameData.ItemDataBlock) }), null, nameof(FpSetup));
        TryHook(h, () => AccessTools.DeclaredMethod(typeof(ConsumablePickup_Core), nameof(ConsumablePickup_Core.Setup), new[] { typeof(GameData.ItemDataBlock) }), null, nameof(PickupSetup));
        TryHook(h, () => AccessTools.DeclaredMethod(typeof(LevelGeneration.LG_WeakLock), nameof(LevelGeneration.LG_WeakLock.Setup), new[] { typeof(LevelGeneration.iLG_WeakLockHolder), typeof(LevelGeneration.eWeakLockType) }), nameof(BeforeLock));
        // The postfix on the lock melter sequence's MoveNext sees the melter object each time the
        // sequence advances.
        TryHook(h, () => AccessTools.DeclaredMethod(typeof(LevelGeneration.LG_WeakLock._LockMelterSequence_d__32), nameof(LevelGeneration.LG_WeakLock._LockMelterSequence_d__32.MoveNext)), null, nameof(Applied));
        try
        {
            // Soft dependency: the ghost bridge is installed only if that plugin is loaded, and
            // its method is found by reflection.
            if (IL2CPPChainloader.Instance.Plugins.TryGetValue(DropId, out var info))
            {
                var previewType = info.Instance.GetType().Assembly.GetType("SelroTra.DropItemEverywhere.DropPreview");
                var raw = previewType == null ? null : AccessTools.DeclaredMethod(previewType, "ApplyGhostLook", new[] { typeof(GameObject) });
                if (raw?.IsStatic == true && raw.ReturnType == typeof(void)) Hook(h, raw, nameof(Ghost), nameof(GhostQueue));
                else log.LogWarning("QLM_GHOST unsupported ApplyGhostLook signature; pickup template still applies.");
            }
        }
        catch (Exception e) { log.LogWarning("QLM_GHOST bridge not installed: " + e.Message); }
    }
    private static void TryHook(Harmony harmony, Func<MethodInfo> resolve, string pre = null, string post = null)
    {
        try { Hook(harmony, resolve(), pre, post); }
        catch (Exception e) { log.LogError($"QLM_HOOK_FAILED {pre ?? post}: {e}"); }
    }
    private static void Hook(Harmony h, MethodInfo method, string pre = null, string post = null)
    {
        // A null resolve becomes an exception that TryHook logs with the patch name.
        if (method == null) throw new MissingMethodException(pre ?? post);
        // Priority.First places these prefixes before prefixes at Harmony's default priority.
        h.Patch(method, prefix: PatchMethod(pre, Priority.First), postfix: PatchMethod(post), finalizer: null, transpiler: null);
        log.LogInfo($"QLM_HOOK {method.DeclaringType?.Name}.{method.Name} pre={pre != null} post={post != null}");
    }
    static void Templates() { foreach (var m in Modes) TryTemplates(m); }
    static void TryTemplates(ItemMode mode)
    {
        try
        {
            var all = ItemSpawnManager.m_loadedPrefabsPerItemMode;
            // Returns quietly while the prefab table for this mode is not yet loaded. The mode's
            // byte value is the index.
            if (all == null || (byte)mode >= all.Length || all[(byte)mode] == null) return;
            var list = ItemSpawnManager.GetItemPrefabs(ItemId, mode);
            if (list == null) return;
            for (int i = 0; i < list.Count; i++) Swap(list[i], LookFor(mode), "template-" + mode);
        }
        catch (Exception e) { Warn("templates-" + mode, e); }
    }
    static void BeforeSpawn(uint __0, ItemMode __1) { if (__0 == ItemId) TryTemplates(__1); }
    static void AfterSpawn(uint __0, ItemMode __1, Item __result) { if (__0 == ItemId && __result != null) Swap(__result.gameObject, LookFor(__1), "spawn-" + __1); }
    static void FpSetup(LockMelterFirstPerson __instance, GameData.ItemDataBlock __0) { if (__0 != null && __0.persistentID == ItemId) Swap(__instance.gameObject, ArtLook.FirstPerson, "fp-setup"); }
    static void PickupSetup(ConsumablePickup_Core __instance, GameData.ItemDataBlock __0) { if (__0 != null && __0.persistentID == ItemId) Swap(__instance.gameObject, ArtLook.Pickup, "pickup-setup"); }
    static void BeforeLock(LevelGeneration.LG_WeakLock __instance) { try { var o = __instance.m_lockMelterPrefab; if (o != null) Swap(o, ArtLook.Applied, "lock-template"); } catch (Exception e) { Warn("lock-template", e); } }
    static void Applied(LevelGeneration.LG_WeakLock._LockMelterSequence_d__32 __instance, bool __result)
    {
        // A false result means the sequence has finished, so the swap runs only while it is still
        // running.
        if (!__result) return;
        try { var o = __instance._lockMelter_5__2; if (o != null) Swap(o, ArtLook.Applied, "lock-sequence"); }
        catch (Exception e) { Warn("lock-sequence", e); }
    }
    /// <summary>
    /// Prefix on ApplyGhostLook. For melter pickups it swaps to the Ghost look first, then records
    /// the renderer of a swapped mesh and its material. The postfix can then tell whether
    /// ApplyGhostLook replaced that material.
    /// </summary>
    static void Ghost(GameObject __0, out (MeshRenderer Renderer, Material Material) __state)
    {
        __state = default;
        if (__0 == null) return;
        try { if (__0.name is not ("Consumable_LockMelter_Pickup" or "Consumable_LockMelter_Pickup(Clone)")) return; Swap(__0, ArtLook.Ghost, "drop-ghost"); foreach (var f in __0.GetComponentsInChildren<MeshFilter>(true)) { var m = f == null ? null : f.sharedMesh; if (m != null && m.name.StartsWith(Art.Prefix, StringComparison.Ordinal)) { var r = f.GetComponent<MeshRenderer>(); if (r != null) { __state = (r, r.sharedMaterial); break; } } } }
        catch (Exception e) { Warn("drop-ghost", e); }
    }
    static void GhostQueue((MeshRenderer Renderer, Material Material) __state)
    {
        // If ApplyGhostLook put a new Transparent/Diffuse material on the renderer, renderQueue -1
        // makes it use the shader's own queue.
        try { var material = __state.Renderer == null ? null : __state.Renderer.sharedMaterial; if (material != null && material != __state.Material && material.shader == Shader.Find("Transparent/Diffuse")) material.renderQueue = -1; }
        catch (Exception e) { Warn("drop-ghost-queue", e); }
    }
    /// <summary>
    /// Pickup and StoryPickup share the pickup look. Any mode other than FirstPerson and the two
    /// pickups gets ThirdPerson.
    /// </summary>
    static ArtLook LookFor(ItemMode m) => m == ItemMode.FirstPerson ? ArtLook.FirstPerson : (m == ItemMode.Pickup || m == ItemMode.StoryPickup ? ArtLook.Pickup : ArtLook.ThirdPerson);
    internal static void Swap(GameObject root, ArtLook look, string path)
    {
        if (root == null) return;
        try
        {
            int swapped = 0, inherited = 0;
            foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null) continue; var mesh = f.sharedMesh; if (mesh == null) continue;
                string name = mesh.name;
                // A mesh with the prefix was already swapped, e.g. on an instance cloned from a
                // swapped template. It is counted but not touched again.
                if (name.StartsWith(Art.Prefix, StringComparison.Ordinal)) { inherited++; continue; }
                if (name != PickupMesh && name != HeldMesh) continue;
                var r = f.GetComponent<MeshRenderer>(); if (r == null) continue;
                art ??= new Art();
                var originals = r.sharedMaterials;
                // Exactly one stock material is required, since one replacement is built from it.
                if (originals == null || originals.Length != 1) throw new InvalidOperationException("Expected the stock melter's single material on " + f.name);
                var newMesh = art.Fitted(mesh, name == PickupMesh);
                var material = art.For(originals[0], look);
                r.sharedMaterial = material;
                // The material is assigned first. If the mesh assignment throws, the original
                // materials are restored, so a renderer is not left with the new material on the
                // stock mesh.
                try { f.sharedMesh = newMesh; } catch { r.sharedMaterials = originals; throw; }
                swapped++;
            }
            // Success is logged once per path. A root with no match is warned about once per path
            // and root name.
            if (swapped + inherited > 0 && logged.Add(path)) log.LogInfo($"QLM_SWAP path={path} root={root.name} replaced={swapped} inherited={inherited}");
            else if (swapped + inherited == 0 && logged.Add("unmatched-" + path + ":" + root.name)) log.LogWarning($"QLM_UNMATCHED path={path} root={root.name}");
        }
        catch (Exception e) { Warn(path, e); }
    }
    /// <summary>
    /// Only the first error for each path is logged.
    /// </summary>
    static void Warn(string path, Exception e) { if (logged.Add("error-" + path)) log.LogError($"QLM_ERROR path={path} {e}"); }
    /// <summary>
    /// Default priority Last applies to postfixes. Hook passes First for prefixes.
    /// </summary>
    internal static HarmonyMethod PatchMethod(string name, int priority = Priority.Last) => name == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Plugin), name)) { priority = priority };
}
