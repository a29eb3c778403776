using UnityEngine;

namespace Example;

/// <summary>
/// Builds the game's stock lock melter prefabs as its assets hold them: an item root with one model
/// child, whose mesh has the stock size and whose renderer has one stock material.
/// </summary>
public static class Stock
{
    /// <summary>The pickup model is long along x; the held and applied models are tall along z.</summary>
    public static readonly Vector3 Long = new(.2f, .06f, .08f), Tall = new(.06f, .08f, .2f);
    public static GameObject Pickup() => Prefab<ConsumablePickup_Core>("Consumable_LockMelter_Pickup", "g_LockMelter_Lod1", Long);
    public static GameObject FirstPerson() => Prefab<LockMelterFirstPerson>("LockMelter_FirstPerson", "g_LockMelter", Tall, true);
    public static GameObject ThirdPerson() => Prefab<Item>("LockMelter_ThirdPerson", "g_LockMelter", Tall);
    public static GameObject Applied() => Prefab<MonoBehaviour>("LockMelter_Applied", "g_LockMelter", Tall);
    public static GameObject Prefab<T>(string root, string mesh, Vector3 size, bool firstPerson = false) where T : Component, new()
    {
        var prefab = new GameObject(root);
        prefab.AddComponent<T>();
        var model = new GameObject(mesh);
        model.transform.SetParent(prefab.transform);
        var stockMesh = new Mesh { name = mesh, vertices = new[] { size * -.5f, size * .5f } };
        stockMesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = stockMesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = Material(firstPerson);
        return prefab;
    }
    /// <summary>First-person and world copies share one shader and differ in the FPS value and keyword.</summary>
    public static Material Material(bool firstPerson)
    {
        var material = new Material(Shader.Find("Stock/Item")) { name = "LockMelter", renderQueue = 2000 };
        material.SetTexture("_MainTex", new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "LockMelter_Albedo" });
        material.SetColor("_Color", new Color(.6f, .5f, .4f, 1));
        material.SetTexture("_BumpMap", new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "LockMelter_Normal" });
        if (firstPerson) { material.SetFloat("_EnableFPSRendering", 1); material.EnableKeyword("ENABLE_FPS_RENDERING"); }
        return material;
    }
}
