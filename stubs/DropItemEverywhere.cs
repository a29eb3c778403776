// Stand-in for the drop add-on, another maker's plug-in that is not to be had: its plug-in entry
// and the ghost look its drop preview gives an object.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

[BepInPlugin("SelroTra.DropItemEverywhere", "Drop Item Everywhere", "1.0.0")]
public sealed class Plugin : BasePlugin { public override void Load() { } }

public static class DropPreview
{
    /// <summary>Gives each renderer a translucent copy of its material; the copy keeps the queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyGhostLook(GameObject preview)
    {
        foreach (var r in preview.GetComponentsInChildren<MeshRenderer>(true))
        {
            var ghost = new Material(r.sharedMaterial) { shader = Shader.Find("Transparent/Diffuse") };
            ghost.SetColor("_Color", new Color(1, 1, 1, .35f));
            r.sharedMaterial = ghost;
        }
    }
}
