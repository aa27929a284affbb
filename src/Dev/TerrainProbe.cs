/*
 * Builds the whole report in one StringBuilder and writes it with a single call that replaces the
 * file's contents. Each object is named by its full hierarchy path.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MineCompany.Dev;

// Writes the layer names, terrains and large colliders of the loaded scenes to a file.
internal static class TerrainProbe
{
    internal static void Dump(string path)
    {
        StringBuilder sb = new StringBuilder();
        // Covers all 32 layer slots. A slot with no name shows nothing after '='.
        for (int i = 0; i < 32; i++) sb.Append(i).Append('=').Append(LayerMask.LayerToName(i)).Append(' ');
        sb.AppendLine();
        foreach (Terrain terrain in Object.FindObjectsOfType<Terrain>()) sb.AppendLine($"TERRAIN {Path(terrain.transform)} size={terrain.terrainData.size} layer={terrain.gameObject.layer}");
        // Keeps only enabled colliders whose bounds cover more than 1500 square units on X and Z,
        // largest first. A 40 by 40 footprint (1600) is listed, but 30 by 40 (1200) is not.
        foreach (Collider c in Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.bounds.size.x * c.bounds.size.z > 1500).OrderByDescending(c => c.bounds.size.x * c.bounds.size.z))
        {
            MeshCollider mc = c as MeshCollider;
            Renderer r = c.GetComponent<Renderer>();
            sb.AppendLine($"{c.GetType().Name} {Path(c.transform)} layer={LayerMask.LayerToName(c.gameObject.layer)} tag={c.tag} trigger={c.isTrigger} bounds={c.bounds.center}/{c.bounds.size}" +
                $" scene={c.gameObject.scene.name} verts={(mc != null && mc.sharedMesh != null ? mc.sharedMesh.vertexCount : -1)} readable={mc != null && mc.sharedMesh != null && mc.sharedMesh.isReadable}" +
                $" mat={(r != null && r.sharedMaterial != null ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "-")}");
        }
        File.WriteAllText(path, sb.ToString());
        Plugin.Log.LogInfo("[autotest] terrain dump " + path);
    }

    /// <summary>
    /// Walks up the hierarchy recursively, so a child Ground under a root Env gives Env/Ground.
    /// </summary>
    private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
}
