/*
 * Loads one embedded model (positions, normals, UVs, triangle indices and a PNG atlas) from a
 * resource stream, checks its layout and ranges, then makes meshes and materials that stand in for
 * the stock melter's. Fitted scales and orients the model to a stock mesh's bounds. For clones a
 * stock material and puts the atlas on it. Each result is cached in a dictionary and reused until
 * Unity destroys it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace QingxiaoLockMelter;

internal sealed class Art
{
    internal const string Prefix = "QingxiaoLockMelter/";
    private readonly Vector3[] points, normals;
    private readonly Vector2[] uv;
    private readonly int[] triangles;
    private readonly float height;
    private readonly Texture2D atlas;
    /// <summary>
    /// Keyed by stock bounds center, target height and orientation. A cached mesh that Unity has
    /// destroyed compares equal to null, so it is rebuilt.
    /// </summary>
    private readonly Dictionary<(Vector3, float, bool), Mesh> meshes = new();
    /// <summary>
    /// Keyed by stock shader instance id, look, FPS float and FPS keyword, so stock materials that
    /// differ in any of these get separate copies.
    /// </summary>
    private readonly Dictionary<(int, Look, float, bool), Material> materials = new();
    internal enum Look { Pickup, FirstPerson, ThirdPerson, Applied, Ghost }
    internal Art()
    {
        using var stream = typeof(Art).Assembly.GetManifestResourceStream("Qingxiao.qlm") ?? throw new InvalidDataException("Missing Qingxiao.qlm");
        using var r = new BinaryReader(stream);
        if (r.ReadUInt32() != 0x314D4C51u) throw new InvalidDataException("Unrecognized Qingxiao mesh format");
        int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32(), pngLength = r.ReadInt32();
        // The expected length is a 16-byte header of four 4-byte fields, 32 bytes per vertex
        // (eight floats) and 4 per index, e.g. 3 vertices, 3 indices and a 100-byte PNG give
        // 16+96+12+100 = 224.
        if (vertexCount is < 3 or > 200_000 || indexCount is < 3 or > 900_000 || indexCount % 3 != 0 || pngLength is < 33 or > 8_000_000 || stream.Length != 16L + vertexCount * 32L + indexCount * 4L + pngLength) throw new InvalidDataException("Invalid Qingxiao mesh length");
        points = new Vector3[vertexCount]; normals = new Vector3[vertexCount]; uv = new Vector2[vertexCount];
        float min = float.PositiveInfinity, max = float.NegativeInfinity;
        for (int i = 0; i < vertexCount; i++)
        {
            points[i] = new Vector3(Number(r), Number(r), Number(r)); normals[i] = new Vector3(Number(r), Number(r), Number(r)); uv[i] = new Vector2(Number(r), Number(r));
            // Only the z extent is measured. It becomes the model's height, which Fitted scales
            // against.
            min = Math.Min(min, points[i].z); max = Math.Max(max, points[i].z);
        }
        height = max - min;
        if (height is < 1.72f or > 1.74f) throw new InvalidDataException("Unexpected Qingxiao height");
        triangles = new int[indexCount];
        for (int i = 0; i < indexCount; i++) { int v = r.ReadInt32(); if ((uint)v >= (uint)vertexCount) throw new InvalidDataException("Invalid Qingxiao index"); triangles[i] = v; }
        // The 2x2 size is only initial, because LoadImage resizes the texture to the PNG.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Prefix + "Albedo", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // The decoded atlas must be exactly 2048x1024. On any failure the texture is destroyed
        // before rethrowing so it does not stay loaded.
        try { if (!ImageConversion.LoadImage(texture, r.ReadBytes(pngLength), true) || texture.width != 2048 || texture.height != 1024) throw new InvalidDataException("Invalid Qingxiao atlas"); }
        catch { Object.Destroy(texture); throw; }
        atlas = texture;
    }
    private static float Number(BinaryReader r) { var v = r.ReadSingle(); if (!float.IsFinite(v)) throw new InvalidDataException("Nonfinite Qingxiao vertex"); return v; }
    /// <summary>
    /// Upright pickup maps (x,y,z) to (z,y,-x), so the source z height lies along x, e.g. (1,2,3)
    /// becomes (3,2,-1). Normals get the same rotation.
    /// </summary>
    internal static Vector3 Orient(Vector3 p, bool uprightPickup) => uprightPickup ? new Vector3(p.z, p.y, -p.x) : p;
    internal Mesh Fitted(Mesh stock, bool uprightPickup)
    {
        var bounds = stock.bounds;
        float targetHeight = uprightPickup ? bounds.size.x : bounds.size.z;
        // Stock height comes from bounds x for the upright pickup mesh and z otherwise, and must
        // lie in 0.05 to 0.4.
        if (!float.IsFinite(targetHeight) || targetHeight is < .05f or > .4f) throw new InvalidDataException("Invalid stock melter height");
        var key = (bounds.center, targetHeight, uprightPickup);
        if (meshes.TryGetValue(key, out var existing) && existing != null) return existing;
        var fitted = new Vector3[points.Length]; var fittedNormals = uprightPickup ? new Vector3[points.Length] : normals;
        // E.g. target 0.173 over a model height of 1.73 gives scale 0.1. The scaled model's origin
        // is placed on the stock bounds center.
        float scale = targetHeight / height;
        for (int i = 0; i < points.Length; i++) { fitted[i] = Orient(points[i], uprightPickup) * scale + bounds.center; if (uprightPickup) fittedNormals[i] = Orient(normals[i], true); }
        var mesh = new Mesh { name = Prefix + stock.name, indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // UploadMeshData(true) drops the CPU-side copy. The mesh is cached only once every step
        // has succeeded, otherwise it is destroyed.
        try { mesh.vertices = fitted; mesh.normals = fittedNormals; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds(); mesh.UploadMeshData(true); meshes[key] = mesh; return mesh; }
        catch { Object.Destroy(mesh); throw; }
    }
    internal Material For(Material stock, Look look)
    {
        if (stock == null || stock.shader == null || !stock.HasProperty("_MainTex")) throw new InvalidDataException("Melter has no compatible stock material");
        float fps = stock.HasProperty("_EnableFPSRendering") ? stock.GetFloat("_EnableFPSRendering") : 0f;
        if (!float.IsFinite(fps)) fps = 0f;
        bool keyword = stock.IsKeywordEnabled("ENABLE_FPS_RENDERING");
        var key = (stock.shader.GetInstanceID(), look, fps, keyword);
        if (materials.TryGetValue(key, out var existing) && existing != null) return existing;
        // The copy keeps the stock shader. The steps below drop stock tints, maps and emission so
        // the atlas shows as it is.
        var material = new Material(stock) { name = Prefix + look.ToString(), hideFlags = HideFlags.DontUnloadUnusedAsset };
        try
        {
            material.mainTexture = atlas; material.mainTextureOffset = Vector2.zero; material.mainTextureScale = Vector2.one;
            foreach (var property in new[] { "_Color", "_BaseColor", "_TintColor" }) if (material.HasProperty(property)) material.SetColor(property, Color.white);
            foreach (var property in new[] { "_BumpMap", "_EmissiveMap", "_MetallicGlossMap", "_OcclusionMap" }) if (material.HasProperty(property)) material.SetTexture(property, null);
            foreach (var property in new[] { "_Glossiness", "_Metallic", "_EnableEmissive" }) if (material.HasProperty(property)) material.SetFloat(property, 0f);
            material.DisableKeyword("ENABLE_EMISSIVE"); material.DisableKeyword("_EMISSION"); material.DisableKeyword("_NORMALMAP"); material.DisableKeyword("_METALLICGLOSSMAP");
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 1f);
            if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.3333f);
            // Pixels with alpha below the cutoff are discarded.
            material.EnableKeyword("_ALPHATEST_ON"); material.SetOverrideTag("RenderType", "TransparentCutout"); material.renderQueue = (int)RenderQueue.AlphaTest;
            // Cached only after every property change has succeeded. On failure the copy is
            // destroyed.
            materials[key] = material; return material;
        }
        catch { Object.Destroy(material); throw; }
    }
}
