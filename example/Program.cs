// The start: plays the loader's and the game's part around the plug-in, and prints each object it
// touches so the swaps show beside the plug-in's log lines.
using System;
using BepInEx;
using Example;
using GameData;
using LevelGeneration;
using UnityEngine;

// Melter is the item the plug-in swaps; Other registers a glow-stick pickup to print alongside it.
const uint Melter = 116, Other = 117;
var item = new ItemDataBlock { persistentID = Melter };
// Each mode's stock template is registered before setup, as the game's asset table would be;
// StoryPickup reuses the pickup model.
ItemSpawnManager.Assets.Add((Melter, ItemMode.FirstPerson, Stock.FirstPerson()));
ItemSpawnManager.Assets.Add((Melter, ItemMode.ThirdPerson, Stock.ThirdPerson()));
ItemSpawnManager.Assets.Add((Melter, ItemMode.Pickup, Stock.Pickup()));
ItemSpawnManager.Assets.Add((Melter, ItemMode.StoryPickup, Stock.Pickup()));
ItemSpawnManager.Assets.Add((Other, ItemMode.Pickup, Stock.Prefab<ConsumablePickup_Core>("Consumable_GlowStick_Pickup", "g_GlowStick", Stock.Long)));

// The loader loads the drop add-on first, since the plug-in depends on it softly.
var drop = new SelroTra.DropItemEverywhere.Plugin();
drop.Load();
// The add-on is loaded and registered under its GUID in the chainloader's table before the
// lock-melter plug-in loads.
BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins["SelroTra.DropItemEverywhere"] = new PluginInfo { Instance = drop };
new QingxiaoLockMelter.Plugin().Load();

// Setup runs after both plug-ins have loaded, so their hooks apply to the template pass; the loop
// then prints every registered template.
ItemSpawnManager.SetupItemPrefabs();
foreach (var (id, mode, prefab) in ItemSpawnManager.Assets) Show($"template {id} {mode}", prefab);
foreach (var mode in Enum.GetValues<ItemMode>()) Show($"spawn {Melter} {mode}", Spawn(Melter, mode));
Show($"spawn {Other} Pickup", Spawn(Other, ItemMode.Pickup));

// Fresh stock prefabs that setup never saw show the swap made by each Setup call on its own.
var firstPerson = Stock.FirstPerson();
firstPerson.GetComponent<LockMelterFirstPerson>().Setup(item);
Show("first-person setup", firstPerson);
var pickup = Stock.Pickup();
pickup.GetComponent<ConsumablePickup_Core>().Setup(item);
Show("pickup setup", pickup);

var weakLock = new GameObject("WeakLock").AddComponent<LG_WeakLock>();
weakLock.m_lockMelterPrefab = Stock.Applied();
weakLock.Setup(null, eWeakLockType.Melter);
Show("lock setup", weakLock.m_lockMelterPrefab);
// The melt sequence is built directly with its owning lock; each MoveNext is one step, and the
// loop prints the placed melter after every step until it returns false.
var melt = new LG_WeakLock._LockMelterSequence_d__32 { __4__this = weakLock };
while (melt.MoveNext()) Show("melt step", melt._lockMelter_5__2);
Console.WriteLine("melt ended");

var ghost = Spawn(Melter, ItemMode.Pickup);
SelroTra.DropItemEverywhere.DropPreview.ApplyGhostLook(ghost);
Show("drop ghost", ghost);

// Every argument but the id and mode is left at its default; the spawned object's GameObject is
// returned.
static GameObject Spawn(uint id, ItemMode mode) => ItemSpawnManager.SpawnItem(id, mode, default, default, false, default, null).gameObject;
static void Show(string step, GameObject root)
{
    Console.WriteLine($"{step}: {root.name}");
    // Every mesh under the root, inactive children included, is printed with its bounds size,
    // material, shader and render queue.
    foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
    {
        var material = filter.GetComponent<MeshRenderer>().sharedMaterial;
        Console.WriteLine($"  mesh {filter.sharedMesh.name} size {filter.sharedMesh.bounds.size}; material {material.name} on {material.shader.name} queue {material.renderQueue}");
    }
}
