using R2API;
using UnityEngine;

namespace HatKidAcolyte;

/// <summary>
/// Builds the thrown umbrella's visuals from copies of the game's own ghosts, with the umbrella
/// swapped in; copies so the game's originals stay intact.
/// </summary>
static class UmbrellaGhost
{
    private const float JavelinScale = 0.8f; // scales the whole umbrella as one unit

    /// <summary>A copy of the given ghost with a spinning umbrella added to its visual, and the
    /// weapon's particle renderer switched off.</summary>
    public static GameObject Create(GameObject original, Mesh skinnedUmbrella, Material material)
    {
        var ghost = PrefabAPI.InstantiateClone(original, "HatKidUmbrellaGhost", false);
        // Falls back to the root when there is no child named "Transform", so the umbrella still
        // gets a parent.
        var visual = ghost.transform.Find("Transform") ?? ghost.transform;
        var weapon = visual.Find("Weapon");
        if (weapon && weapon.TryGetComponent<ParticleSystemRenderer>(out var weaponRenderer))
            weaponRenderer.enabled = false;
        var holder = new GameObject("Umbrella");
        holder.transform.SetParent(visual, false);
        holder.AddComponent<MeshFilter>().sharedMesh = StaticCopy(skinnedUmbrella);
        holder.AddComponent<MeshRenderer>().sharedMaterial = material;
        holder.AddComponent<Spinner>();
        return ghost;
    }

    /// <summary>A copy of the given ghost whose first mesh is hidden and replaced by a tip-forward
    /// umbrella sized to that mesh's length along the ghost's forward axis; the hidden mesh's second
    /// material, if any, is laid over the umbrella as a slightly larger glow.</summary>
    public static GameObject CreateJavelin(GameObject original, Mesh skinnedUmbrella, Material material)
    {
        var ghost = PrefabAPI.InstantiateClone(original, "HatKidUmbrellaJavelinGhost", false);
        var javelin = ghost.GetComponentInChildren<MeshFilter>(true);
        var javelinRenderer = javelin ? javelin.GetComponent<MeshRenderer>() : null;
        if (!javelin || !javelinRenderer || !javelin.sharedMesh) return ghost; // nothing to replace

        // The mesh's extent along the ghost's forward axis.
        var b = javelin.sharedMesh.bounds;
        var front = float.MaxValue; var back = float.MinValue;
        for (var i = 0; i < 8; i++)
        {
            // Bit 0 picks x, bit 1 picks y, bit 2 picks z; e.g. i = 5 takes max.x, min.y, max.z.
            var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
            // The corners go into the ghost's own space, so the extent holds even if the mesh
            // child is rotated or scaled.
            var z = ghost.transform.InverseTransformPoint(javelin.transform.TransformPoint(corner)).z;
            front = Mathf.Min(front, z); back = Mathf.Max(back, z);
        }
        var glowMaterial = javelinRenderer.sharedMaterials.Length > 1 ? javelinRenderer.sharedMaterials[1] : null;
        javelinRenderer.enabled = false;
        var umbrellaMesh = TipForward(skinnedUmbrella, out var length);
        var umbrella = new GameObject("Umbrella").transform;
        umbrella.SetParent(ghost.transform, false);
        // The tip, at the mesh's origin, sits at the back end, so the umbrella spans the hidden
        // mesh's length.
        umbrella.localPosition = new Vector3(0f, 0f, back);
        // E.g. a mesh 2 long with an umbrella 1.5 long gives scale 2 × 0.8 / 1.5 ≈ 1.07.
        umbrella.localScale = Vector3.one * ((back - front) * JavelinScale / length);
        umbrella.gameObject.AddComponent<MeshFilter>().sharedMesh = umbrellaMesh;
        umbrella.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (glowMaterial)
        {
            var glow = new GameObject("UmbrellaGlow").transform;
            glow.SetParent(umbrella, false);
            // Pulled back by 2% of the length, with 4% extra scale, so the glow surrounds the
            // umbrella without z-fighting.
            glow.localPosition = new Vector3(0f, 0f, -length * 0.02f);
            glow.localScale = Vector3.one * 1.04f;
            glow.gameObject.AddComponent<MeshFilter>().sharedMesh = umbrellaMesh;
            glow.gameObject.AddComponent<MeshRenderer>().sharedMaterial = glowMaterial;
        }
        return ghost;
    }

    private static Mesh TipForward(Mesh src, out float length)
    {
        var verts = src.vertices;
        var normals = src.normals;
        // The turn points the umbrella's long axis down Z, the ghost's forward axis.
        var turn = Quaternion.Euler(90f, 0f, 0f);
        var back = float.MinValue;
        var front = float.MaxValue;
        for (var i = 0; i < verts.Length; i++)
        {
            verts[i] = turn * (verts[i] - src.bounds.center);
            normals[i] = turn * normals[i];
            back = Mathf.Max(back, verts[i].z);
            front = Mathf.Min(front, verts[i].z);
        }
        for (var i = 0; i < verts.Length; i++) verts[i].z -= back; // tip at the origin
        length = back - front;
        var mesh = new Mesh { name = "UmbrellaJavelin", vertices = verts, normals = normals, uv = src.uv };
        // Only submesh 0 is copied, so any other submeshes are dropped.
        mesh.SetIndices(src.GetIndices(0), MeshTopology.Triangles, 0);
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A centred copy of the umbrella mesh, turned a quarter turn about Z.</summary>
    private static Mesh StaticCopy(Mesh src)
    {
        var verts = src.vertices;
        var normals = src.normals;
        var center = src.bounds.center;
        var turn = Quaternion.Euler(0f, 0f, -90f);
        for (var i = 0; i < verts.Length; i++)
        {
            verts[i] = turn * (verts[i] - center); normals[i] = turn * normals[i];
        }
        var mesh = new Mesh { name = "UmbrellaThrown", vertices = verts, normals = normals, uv = src.uv };
        mesh.SetIndices(src.GetIndices(0), MeshTopology.Triangles, 0);
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
