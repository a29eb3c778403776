using System;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Example;
using QingxiaoLockMelter;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Drives the plug-in as the loader and the game do. It is loaded once for the run, because Harmony
/// patches are process-wide, and its log is kept for the tests that read it.
/// </summary>
public sealed class PluginTests
{
    static readonly StringWriter log = new();
    static PluginTests()
    {
        Console.SetOut(log);
        IL2CPPChainloader.Instance.Plugins["SelroTra.DropItemEverywhere"] = new PluginInfo { Instance = new SelroTra.DropItemEverywhere.Plugin() };
        new Plugin().Load();
    }

    [Fact]
    public void Templates_CarryTheFigure()
    {
        var pickup = Stock.Pickup();
        Load((116, ItemMode.Pickup, pickup));
        var (mesh, material) = Model(pickup);
        Assert.Equal("QingxiaoLockMelter/g_LockMelter_Lod1", mesh.name);
        Assert.Equal(Stock.Long.x, mesh.bounds.size.x, 4);
        Assert.Equal("QingxiaoLockMelter/Pickup", material.name);
        Assert.Equal((2048, 1024), (material.mainTexture.width, material.mainTexture.height));
        Assert.Equal(2450, material.renderQueue);
    }

    static void Load(params (uint, ItemMode, GameObject)[] assets) { ItemSpawnManager.Assets.Clear(); ItemSpawnManager.Assets.AddRange(assets); ItemSpawnManager.SetupItemPrefabs(); }
    static (Mesh Mesh, Material Material) Model(GameObject root) { var filter = root.GetComponentsInChildren<MeshFilter>(true)[0]; return (filter.sharedMesh, filter.GetComponent<MeshRenderer>().sharedMaterial); }
}
