/*
 * Turns embedded assembly resources into Unity objects: bindpose tables, skinned meshes, textures,
 * sprites and materials cloned from a template. ReadSkinnedMesh maps the file's own bone list onto
 * a target renderer's bones by name. It remaps every vertex's bone indices through that map and
 * builds bindposes in the renderer's bone order from a table that ReadBindposes produced earlier.
 * Each reader opens its resource through Open and disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace HatKidAcolyte
{
    // Reads the embedded assets: .hkm = skinned mesh keyed to the game's armature bone names,
    // bindposes.bin = the game body's bindposes, harvester_bindposes.bin = the Snatcher's.
    internal static class Assets
    {
        /// <summary>
        /// Names are matched exactly as given, which is why callers pass bare file names; a missing
        /// resource throws with its name instead of returning null.
        /// </summary>
        private static Stream Open(string name)
        {
            Stream s = typeof(Assets).Assembly.GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
            return s;
        }

        /// <summary>
        /// Format: an Int32 entry count, then for each entry a length-prefixed name and 16 floats.
        /// A later duplicate name overwrites the earlier matrix.
        /// </summary>
        public static Dictionary<string, Matrix4x4> ReadBindposes(string name)
        {
            using (var r = new BinaryReader(Open(name)))
            {
                var map = new Dictionary<string, Matrix4x4>();
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string bone = ReadString(r);
                    var m = new Matrix4x4();
                    // Floats fill the matrix row by row: k = 6 gives k / 4 = 1 and k % 4 = 2, so
                    // it lands in row 1, column 2.
                    for (int k = 0; k < 16; k++) m[k / 4, k % 4] = r.ReadSingle();
                    map[bone] = m;
                }
                return map;
            }
        }

        public static Mesh ReadSkinnedMesh(string name, SkinnedMeshRenderer target, Dictionary<string, Matrix4x4> bindposes)
        {
            using (var r = new BinaryReader(Open(name)))
            {
                if (new string(r.ReadChars(4)) != "HKM1") throw new InvalidDataException(name);

                int boneCount = r.ReadInt32();
                string[] boneNames = new string[boneCount];
                for (int i = 0; i < boneCount; i++) boneNames[i] = ReadString(r);

                Transform[] bones = target.bones;
                // Null bone slots are skipped, and when two bones share a name the lower index
                // wins.
                var byName = new Dictionary<string, int>();
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] && !byName.ContainsKey(bones[i].name)) byName[bones[i].name] = i;

                // Export bone order -> renderer bone indices.
                int[] map = boneNames.Select(b =>
                {
                    int i;
                    // Every bone named in the file must exist on the target renderer, so a mesh
                    // whose bones do not all appear there is rejected.
                    if (!byName.TryGetValue(b, out i)) throw new Exception(name + ": bone " + b + " not on " + target.name);
                    return i;
                }).ToArray();

                int vertexCount = r.ReadInt32();
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                // Vertex data is stored in planar blocks: all positions, then all normals, then
                // all UVs, each vertexCount entries long.
                for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

                int[] boneIndices = new int[vertexCount * 4];
                // Four indices per vertex, each translated from file order to renderer order; if
                // the file's bone 0 was found at renderer index 12, a stored 0 becomes 12.
                for (int i = 0; i < boneIndices.Length; i++) boneIndices[i] = map[r.ReadInt32()];

                var weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    float w0 = r.ReadSingle(), w1 = r.ReadSingle(), w2 = r.ReadSingle(), w3 = r.ReadSingle();
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = boneIndices[i * 4], boneIndex1 = boneIndices[i * 4 + 1], boneIndex2 = boneIndices[i * 4 + 2], boneIndex3 = boneIndices[i * 4 + 3],
                        weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3
                    };
                }

                int indexCount = r.ReadInt32();
                int[] triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++) triangles[i] = r.ReadInt32();

                var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(name) };
                // Set before any index data is assigned, because 16-bit indices cannot reach
                // vertices past 65535.
                if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
                mesh.boneWeights = weights;
                // One bindpose per renderer bone, in renderer order rather than file order, to
                // match the remapped indices; null bones and bones absent from the table get
                // identity.
                mesh.bindposes = bones.Select(b => b && bindposes.TryGetValue(b.name, out var bp) ? bp : Matrix4x4.identity).ToArray();
                // Tangents are derived from the positions, normals, UVs and triangles already
                // assigned, so this must come after them.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        public static Texture2D ReadTexture(string name)
        {
            // LoadImage takes a byte array, so the resource is buffered into memory first and the
            // 2x2 size is replaced by the decoded image's.
            using (Stream s = Open(name))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = Path.GetFileNameWithoutExtension(name);
                tex.LoadImage(ms.ToArray());
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                // Rebuilds mipmaps and drops the CPU-side copy, so scripts can no longer read the
                // returned texture.
                tex.Apply(true, true);
                return tex;
            }
        }

        public static Sprite ReadSprite(string name)
        {
            Texture2D tex = ReadTexture(name);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        public static Material MakeMaterial(Material template, string name, Texture2D tex, bool cutout)
        {
            // The copy keeps the template's shader and properties; the calls below clear normal
            // map, emission and limb removal so only the given texture shows.
            var m = new Material(template) { name = name };
            m.SetTexture("_MainTex", tex);
            m.SetTexture("_NormalTex", null);
            m.SetFloat("_NormalStrength", 0f);
            m.SetColor("_EmColor", Color.black);
            m.SetTexture("_EmTex", null);
            m.SetFloat("_LimbRemovalOn", 0f);
            m.DisableKeyword("LIMBREMOVAL");
            m.SetFloat("_EnableCutout", cutout ? 1f : 0f);
            if (cutout) m.EnableKeyword("CUTOUT"); else m.DisableKeyword("CUTOUT");
            return m;
        }

        private static string ReadString(BinaryReader r)
        {
            // The length is an Int32 byte count followed by UTF-8 bytes, not BinaryReader's own
            // 7-bit-encoded string prefix.
            return Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        }
    }
}
