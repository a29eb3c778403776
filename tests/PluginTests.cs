/*
 * Exercises every place the plug-in swaps the melter's model: template setup, spawning,
 * first-person and pickup setup, the weak lock and its melt sequence, and the add-on's ghost
 * preview. The tests check the resulting mesh and material names, bounds and material settings.
 * Each test builds fresh objects from Stock, so tests share only the loaded plug-in with its
 * caches, ItemSpawnManager's tables and the captured console log. Load replaces the asset table
 * and reruns template setup. Model reads the first mesh under a root with its renderer's first
 * material, and that pair is what most assertions compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Example;
using GameData;
using LevelGeneration;
using QingxiaoLockMelter;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Drives the plug-in as the loader and the game do. It is loaded once for the run, because Harmony
/// patches are process-wide, and its log is kept for the tests that read it. Each log check uses a
/// path or root name no other test gives, since the plug-in logs each only once.
/// </summary>
public sealed class PluginTests
{
    /// <summary>
    /// Console output goes here before the plug-in loads, so the hook lines written during Load are
    /// also captured.
    /// </summary>
    static readonly StringWriter log = new();
    /// <summary>
    /// Every Setup call in these tests passes this block with persistent ID 116, the melter's ID in
    /// Program as well.
    /// </summary>
    static readonly ItemDataBlock melter = new() { persistentID = 116 };
    static PluginTests()
    {
        Console.SetOut(log);
        // The add-on is placed in the chainloader's table under its GUID before the plug-in loads,
        // as in Program; the ghost-preview hook is among the hooks the first test expects in the
        // log.
        IL2CPPChainloader.Instance.Plugins["SelroTra.DropItemEverywhere"] = new PluginInfo { Instance = new SelroTra.DropItemEverywhere.Plugin() };
        new Plugin().Load();
    }

    [Fact]
    public void Load_HooksEveryPlaceAndTheGhostBridge()
    {
        // Each listed hook must have its own QLM_HOOK line, and the next assertion rejects any
        // QLM_HOOK_FAILED line at all.
        foreach (var hook in new[] { "ItemSpawnManager.SetupItemPrefabs", "ItemSpawnManager.SpawnItem", "LockMelterFirstPerson.Setup", "ConsumablePickup_Core.Setup", "LG_WeakLock.Setup", "_LockMelterSequence_d__32.MoveNext", "DropPreview.ApplyGhostLook" })
            Assert.Contains("QLM_HOOK " + hook, log.ToString());
        Assert.DoesNotContain("QLM_HOOK_FAILED", log.ToString());
    }

    [Fact]
    public void Templates_CarryTheFigureInEachModesLook()
    {
        var pickup = Stock.Pickup();
        // Only the pickup table is loaded; the other modes are skipped rather than failing.
        Load((116, ItemMode.Pickup, pickup));
        var (mesh, material) = Model(pickup);
        Assert.Equal("QingxiaoLockMelter/g_LockMelter_Lod1", mesh.name);
        // A width equal to Stock.Long.x to four decimal places shows the new mesh was fitted to
        // the stock model's size.
        Assert.Equal(Stock.Long.x, mesh.bounds.size.x, 4);
        Assert.Equal("QingxiaoLockMelter/Pickup", material.name);
        Assert.Equal((2048, 1024), (material.mainTexture.width, material.mainTexture.height));
        // 2450 is RenderQueue.AlphaTest, the cutout queue.
        Assert.Equal(2450, material.renderQueue);
        Assert.DoesNotContain("path=templates-", log.ToString());
        var looks = new[] { (ItemMode.FirstPerson, Stock.FirstPerson(), "FirstPerson"), (ItemMode.ThirdPerson, Stock.ThirdPerson(), "ThirdPerson"), (ItemMode.StoryPickup, Stock.Pickup(), "Pickup") };
        // The second load covers the remaining modes; StoryPickup is expected to take the Pickup
        // look, not a look of its own.
        Load(looks.Select(l => (116u, l.Item1, l.Item2)).ToArray());
        foreach (var (_, prefab, look) in looks) Assert.Equal("QingxiaoLockMelter/" + look, Model(prefab).Material.name);
    }

    [Fact]
    public void SpawnItem_SwapsTheTemplateAndCountsTheSpawnedItemsInheritedMesh()
    {
        // This other item's pickup carries a mesh named like the melter's; the last two assertions
        // expect it unchanged both as a template and once spawned, so a matching mesh name alone
        // doesn't trigger a swap.
        var other = Stock.Prefab<ConsumablePickup_Core>("Consumable_Other_Pickup", "g_LockMelter_Lod1", Stock.Long);
        Load((117, ItemMode.Pickup, other));
        // A template listed after setup is swapped by the spawn itself.
        var template = Stock.ThirdPerson();
        // The table is indexed by the mode cast to byte and keyed by persistent ID. It is written
        // after Load, so SetupItemPrefabs never saw this template.
        ItemSpawnManager.m_loadedPrefabsPerItemMode[(byte)ItemMode.ThirdPerson] = new() { [116] = new() { template } };
        var spawned = ItemSpawnManager.SpawnItem(116, ItemMode.ThirdPerson, default, default, false, default, null).gameObject;
        Assert.Equal("QingxiaoLockMelter/ThirdPerson", Model(template).Material.name);
        // The clone shares the template's mesh, so the spawn log reports replaced=0 inherited=1
        // for the clone.
        Assert.Same(Model(template).Mesh, Model(spawned).Mesh);
        Assert.Contains("path=spawn-ThirdPerson root=LockMelter_ThirdPerson(Clone) replaced=0 inherited=1", log.ToString());
        var otherSpawned = ItemSpawnManager.SpawnItem(117, ItemMode.Pickup, default, default, false, default, null).gameObject;
        Assert.Equal("g_LockMelter_Lod1", Model(otherSpawned).Mesh.name);
        Assert.Equal("g_LockMelter_Lod1", Model(other).Mesh.name);
    }

    [Fact]
    public void FirstPersonSetup_SwapsWithTheFirstPersonLook()
    {
        var held = Stock.FirstPerson();
        held.GetComponent<LockMelterFirstPerson>().Setup(melter);
        Assert.Equal(("QingxiaoLockMelter/g_LockMelter", "QingxiaoLockMelter/FirstPerson"), (Model(held).Mesh.name, Model(held).Material.name));
    }

    [Fact]
    public void PickupSetup_SwapsWithThePickupLook()
    {
        var (mesh, material) = SetUpPickup();
        Assert.Equal(("QingxiaoLockMelter/g_LockMelter_Lod1", "QingxiaoLockMelter/Pickup"), (mesh.name, material.name));
    }

    [Fact]
    public void WeakLock_SwapsItsPrefabAndThePlacedMelterWhileTheMeltRuns()
    {
        var weakLock = new GameObject("WeakLock").AddComponent<LG_WeakLock>();
        weakLock.m_lockMelterPrefab = Stock.Applied();
        weakLock.Setup(null, eWeakLockType.Melter);
        Assert.Equal("QingxiaoLockMelter/Applied", Model(weakLock.m_lockMelterPrefab).Material.name);
        // A stock prefab the setup hasn't seen shows the sequence's own swap.
        weakLock.m_lockMelterPrefab = Stock.Applied();
        var melt = new LG_WeakLock._LockMelterSequence_d__32 { __4__this = weakLock };
        Assert.True(melt.MoveNext());
        Assert.Equal("QingxiaoLockMelter/Applied", Model(melt._lockMelter_5__2).Material.name);
        Assert.False(melt.MoveNext());
        // A stock melter set after the sequence has ended stays stock on a further MoveNext, so
        // the swap happens only while the sequence runs.
        melt._lockMelter_5__2 = Stock.Applied();
        Assert.False(melt.MoveNext());
        Assert.Equal("g_LockMelter", Model(melt._lockMelter_5__2).Mesh.name);
    }

    [Fact]
    public void GhostPreview_SwapsFirstAndResetsTheQueueOfTheAddOnsCopy()
    {
        var pickup = Stock.Pickup();
        SelroTra.DropItemEverywhere.DropPreview.ApplyGhostLook(pickup);
        var (mesh, material) = Model(pickup);
        Assert.Equal(("QingxiaoLockMelter/g_LockMelter_Lod1", "QingxiaoLockMelter/Ghost", "Transparent/Diffuse", -1), (mesh.name, material.name, material.shader.name, material.renderQueue));
    }

    [Fact]
    public void Fitting_ScalesToTheStockHeightOnTheStockCentre()
    {
        var centre = new Vector3(.5f, -1, 2);
        var pickup = Stock.Pickup();
        var held = Stock.FirstPerson();
        // A centre away from the origin, with Long for the pickup and Tall for the held model,
        // checks that the fitted mesh keeps the stock centre and matches the stock size along x
        // and z respectively.
        Model(pickup).Mesh.bounds = new Bounds(centre, Stock.Long);
        Model(held).Mesh.bounds = new Bounds(centre, Stock.Tall);
        pickup.GetComponent<ConsumablePickup_Core>().Setup(melter);
        held.GetComponent<LockMelterFirstPerson>().Setup(melter);
        var (fittedPickup, fittedHeld) = (Model(pickup).Mesh.bounds, Model(held).Mesh.bounds);
        Assert.Equal(Stock.Long.x, fittedPickup.size.x, 4);
        Assert.Equal(Stock.Tall.z, fittedHeld.size.z, 4);
        Assert.Equal((centre.ToString(), centre.ToString()), (fittedPickup.center.ToString(), fittedHeld.center.ToString()));
    }

    [Fact]
    public void Swap_RefusesABadStockHeightOrTwoMaterials_LoggingOncePerPathAndRetrying()
    {
        var weakLock = new GameObject("WeakLock").AddComponent<LG_WeakLock>();
        // A stock size of 0.06 by 0.08 by 0.5 is refused. The second Setup must not log again, so
        // exactly one lock-template error appears.
        weakLock.m_lockMelterPrefab = Stock.Prefab<MonoBehaviour>("LockMelter_Tall", "g_LockMelter", new Vector3(.06f, .08f, .5f));
        weakLock.Setup(null, eWeakLockType.Melter);
        weakLock.Setup(null, eWeakLockType.Melter);
        Assert.Equal("g_LockMelter", Model(weakLock.m_lockMelterPrefab).Mesh.name);
        Assert.Single(Regex.Matches(log.ToString(), "QLM_ERROR path=lock-template "));
        // A usable prefab on the same path is swapped afterwards, so a refusal isn't remembered.
        weakLock.m_lockMelterPrefab = Stock.Applied();
        weakLock.Setup(null, eWeakLockType.Melter);
        Assert.Equal("QingxiaoLockMelter/g_LockMelter", Model(weakLock.m_lockMelterPrefab).Mesh.name);
        var pickup = Stock.Pickup();
        var renderer = pickup.GetComponentsInChildren<MeshRenderer>(true)[0];
        // A renderer with two materials is refused too: the mesh name and the material count stay
        // as they were.
        renderer.sharedMaterials = new[] { renderer.sharedMaterial, Stock.Material(false) };
        pickup.GetComponent<ConsumablePickup_Core>().Setup(melter);
        Assert.Equal(("g_LockMelter_Lod1", 2), (Model(pickup).Mesh.name, renderer.sharedMaterials.Length));
    }

    [Fact]
    public void Materials_AreCutoutCopiesKeptApartByFpsSettings()
    {
        var world = Stock.ThirdPerson();
        // It has the same mode and look as world but is built with Stock.Prefab's last argument
        // true; its material is expected to be a separate copy with ENABLE_FPS_RENDERING on.
        var firstPerson = Stock.Prefab<Item>("LockMelter_ThirdPerson", "g_LockMelter", Stock.Tall, true);
        Load((116, ItemMode.ThirdPerson, world), (116, ItemMode.ThirdPerson, firstPerson));
        var (material, fpsMaterial) = (Model(world).Material, Model(firstPerson).Material);
        Assert.NotSame(material, fpsMaterial);
        Assert.True(fpsMaterial.IsKeywordEnabled("ENABLE_FPS_RENDERING"));
        // The cutout setup checked here is the full-size texture, the TransparentCutout tag, the
        // AlphaTest queue and a white tint; then _ALPHATEST_ON and no normal map.
        Assert.Equal((2048, "TransparentCutout", 2450, Color.white), (material.mainTexture.width, material.GetTag("RenderType", false), material.renderQueue, material.GetColor("_Color")));
        Assert.True(material.IsKeywordEnabled("_ALPHATEST_ON"));
        Assert.Null(material.GetTexture("_BumpMap"));
    }

    [Fact]
    public void Caches_AreReusedAndRebuiltOnceDestroyed()
    {
        var (first, second) = (SetUpPickup(), SetUpPickup());
        // Tuple equality goes through Object.Equals, which compares references, so both setups
        // must return the same cached mesh and material.
        Assert.Equal(first, second);
        UnityEngine.Object.Destroy(first.Mesh);
        UnityEngine.Object.Destroy(first.Material);
        // The destroyed objects now compare equal to null, so the plug-in must build new ones
        // instead of reusing them.
        var rebuilt = SetUpPickup();
        Assert.True(rebuilt.Mesh != null && rebuilt.Material != null);
    }

    [Fact]
    public void Swap_LogsARootWithoutTheMelterMeshOnce()
    {
        // Two roots with the same name and no melter mesh produce a single QLM_UNMATCHED line.
        for (int i = 0; i < 2; i++) Stock.Prefab<ConsumablePickup_Core>("Consumable_Unmatched", "g_GlowStick", Stock.Long).GetComponent<ConsumablePickup_Core>().Setup(melter);
        Assert.Single(Regex.Matches(log.ToString(), "QLM_UNMATCHED path=pickup-setup root=Consumable_Unmatched"));
    }

    /// <summary>
    /// Clearing the shared table first means each load sees only the assets passed in.
    /// </summary>
    static void Load(params (uint, ItemMode, GameObject)[] assets) { ItemSpawnManager.Assets.Clear(); ItemSpawnManager.Assets.AddRange(assets); ItemSpawnManager.SetupItemPrefabs(); }
    /// <summary>
    /// Only the first MeshFilter, searched depth-first, and its renderer's first material are read.
    /// </summary>
    static (Mesh Mesh, Material Material) Model(GameObject root) { var filter = root.GetComponentsInChildren<MeshFilter>(true)[0]; return (filter.sharedMesh, filter.GetComponent<MeshRenderer>().sharedMaterial); }
    static (Mesh Mesh, Material Material) SetUpPickup() { var pickup = Stock.Pickup(); pickup.GetComponent<ConsumablePickup_Core>().Setup(melter); return Model(pickup); }
}
