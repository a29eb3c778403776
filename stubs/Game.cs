// Stand-in for the game's own types, which no registry serves: the item modes and items, the spawn
// manager's prefab table, and the weak lock with its melt sequence. Each method the plug-in hooks is
// kept out of line so the JIT can't bypass the patch.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ItemMode : byte { FirstPerson, ThirdPerson, Pickup, StoryPickup }

public class Item : MonoBehaviour { }

public sealed class LockMelterFirstPerson : Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(GameData.ItemDataBlock data) { }
}

public sealed class ConsumablePickup_Core : Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(GameData.ItemDataBlock data) { }
}

public static class ItemSpawnManager
{
    /// <summary>The prefabs the host lists as the game's assets; SetupItemPrefabs loads these.</summary>
    public static readonly List<(uint Id, ItemMode Mode, GameObject Prefab)> Assets = new();
    /// <summary>One table of prefabs by item ID per mode, indexed by the mode's byte value; null until loaded.</summary>
    public static Dictionary<uint, List<GameObject>>[] m_loadedPrefabsPerItemMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupItemPrefabs()
    {
        m_loadedPrefabsPerItemMode = new Dictionary<uint, List<GameObject>>[Enum.GetValues<ItemMode>().Length];
        foreach (var (id, mode, prefab) in Assets)
        {
            var table = m_loadedPrefabsPerItemMode[(byte)mode] ??= new();
            if (!table.TryGetValue(id, out var list)) table[id] = list = new();
            list.Add(prefab);
        }
    }

    /// <summary>Like the game's, this fails on a mode whose table isn't loaded.</summary>
    public static List<GameObject> GetItemPrefabs(uint id, ItemMode mode) => m_loadedPrefabsPerItemMode[(byte)mode].TryGetValue(id, out var list) ? list : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Item SpawnItem(uint id, ItemMode mode, Vector3 position, Quaternion rotation, bool local, Player.pItemData data, Transform parent)
    {
        var prefabs = GetItemPrefabs(id, mode);
        if (prefabs == null) return null;
        var spawned = UnityEngine.Object.Instantiate(prefabs[0]);
        spawned.transform.SetParent(parent);
        return spawned.GetComponent<Item>();
    }
}

namespace GameData
{
    public sealed class ItemDataBlock { public uint persistentID { get; set; } }
}

namespace Player
{
    public struct pItemData { }
}

namespace LevelGeneration
{
    public interface iLG_WeakLockHolder { }
    public enum eWeakLockType { None, Melter }

    public sealed class LG_WeakLock : MonoBehaviour
    {
        public GameObject m_lockMelterPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(iLG_WeakLockHolder holder, eWeakLockType type) { }

        /// <summary>The lock's melt coroutine: the first step places a melter, the last destroys it.</summary>
        public sealed class _LockMelterSequence_d__32
        {
            int state;
            public LG_WeakLock __4__this;
            public GameObject _lockMelter_5__2;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                switch (state++)
                {
                    case 0: _lockMelter_5__2 = UnityEngine.Object.Instantiate(__4__this.m_lockMelterPrefab); return true;
                    case 1: UnityEngine.Object.Destroy(_lockMelter_5__2); return false;
                    default: return false;
                }
            }
        }
    }
}
