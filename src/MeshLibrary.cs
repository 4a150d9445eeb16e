/*
 * Reads meshes from embedded binary resources, builds a Unity Mesh for each object in them, and
 * hands out materials keyed by name. Get loads a whole resource file on first request and caches
 * its objects by name. Attach puts a model's mesh under a new child and pairs each Part with the
 * submesh of the same index. Materials come from MakeMaterial, which caches one per material name,
 * so a later request for a name returns the first material built for it, whatever colour is
 * passed.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrilaNex {
    /// <summary>
    /// Meshes shipped as embedded resources in a small binary form
    /// ("HWM1"): objects, each with its material groups, vertices,
    /// normals and triangles.
    /// </summary>
    static class MeshLibrary
    {
        /// <summary>
        /// One material group of an object. Its colour and surface values feed MakeMaterial, and
        /// its position in Model.Parts matches its submesh index in Model.Mesh.
        /// </summary>
        internal class Part
        {
            public string MaterialName;
            public Color Color;
            public float Smoothness;
            public float Metallic;
        }

        internal class Model
        {
            public string Name;
            public Mesh Mesh;
            public List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// Maps a resource file name to that file's objects, keyed by object name. A file that
        /// failed to load is stored as null.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, Model>> cache = new Dictionary<string, Dictionary<string, Model>>();

        internal static Model Get(string file, string objectName)
        {
            Dictionary<string, Model> loaded;
            // The result of Load is stored even when it is null, so a missing or malformed file is
            // logged once and every later Get for it returns null without reading again.
            if (!cache.TryGetValue(file, out loaded)) cache[file] = loaded = Load(file);
            Model model;
            // Returns null when the file failed to load or has no object with exactly that name.
            return loaded != null && loaded.TryGetValue(objectName, out model) ? model : null;
        }

        static Dictionary<string, Model> Load(string file)
        {
            // The file name is prefixed to form the manifest resource name, so 'ring.bin' is
            // looked up as 'BrilaNex.Assets.ring.bin'.
            string name = "BrilaNex.Assets." + file;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) { Plugin.Log.LogError($"Embedded model '{name}' is missing."); return null; }
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The first four bytes must be the ASCII tag HWM1; anything else ends the load
                    // with null.
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "HWM1")
                    { Plugin.Log.LogError($"'{file}' is not a HWM1 model."); return null; }
                    Dictionary<string, Model> models = new Dictionary<string, Model>();
                    // Each object holds its name and a group count. Each group then holds its
                    // material name, RGBA colour, smoothness, metallic, a vertex count with
                    // interleaved positions and normals, and an index count with its indices.
                    for (int objects = reader.ReadInt32(), i = 0; i < objects; i++)
                    {
                        Model model = new Model { Name = ReadString(reader) };
                        List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
                        List<int[]> submeshes = new List<int[]>();
                        {
                            int groups = reader.ReadInt32();
                            for (int g = 0; g < groups; g++)
                            {
                                Part part = new Part { MaterialName = ReadString(reader) };
                                part.Color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                part.Smoothness = reader.ReadSingle();
                                part.Metallic = reader.ReadSingle();
                                model.Parts.Add(part);
                                // Each group's indices count only its own vertices. Adding the
                                // number of vertices already read makes them point into the shared
                                // list: after a first group of 4 vertices, the next group's index
                                // 0 becomes 4.
                                int baseIndex = vertices.Count;
                                {
                                    int count = reader.ReadInt32();
                                    for (int v = 0; v < count; v++)
                                    {
                                        vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                                        normals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                                    }
                                }
                                int indices = reader.ReadInt32();
                                int[] corners = new int[indices];
                                for (int t = 0; t < indices; t++) corners[t] = reader.ReadInt32() + baseIndex;
                                submeshes.Add(corners);
                            }
                        }
                        Mesh mesh = new Mesh { name = model.Name };
                        // 16-bit indices top out at 65535, so larger objects switch to 32-bit
                        // indices before any triangles are set.
                        if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                        mesh.SetVertices(vertices);
                        mesh.SetNormals(normals);
                        mesh.subMeshCount = submeshes.Count;
                        // Submesh s is group s, which lines up with Parts[s]. Bounds are skipped
                        // per submesh and computed once below.
                        for (int s = 0; s < submeshes.Count; s++) mesh.SetTriangles(submeshes[s], s, false);
                        mesh.RecalculateBounds();
                        // Passing false keeps the CPU-side copy, so the mesh stays readable after
                        // upload.
                        mesh.UploadMeshData(false);
                        model.Mesh = mesh;
                        // An object whose name repeats an earlier one replaces it; the last one
                        // read wins.
                        models[model.Name] = model;
                    }
                    return models;
                }
            }
        }

        static string ReadString(BinaryReader r)
        {
            // Strings are an Int32 byte count followed by that many UTF-8 bytes, not the 7-bit
            // length prefix that BinaryReader.ReadString expects.
            return Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        }

        /// <summary>
        /// Parts go under their own child with the parent's layer, one
        /// material per part of the model.
        /// </summary>
        internal static GameObject Attach(Model model, Transform parent, string name, Material template, Vector3 localPosition = default)
        {
            GameObject parts = new GameObject(name);
            parts.transform.SetParent(parent, false);
            parts.transform.localPosition = localPosition;
            parts.layer = parent.gameObject.layer;
            // The mesh is shared, not copied, so every attached instance draws the same Mesh
            // object.
            parts.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            MeshRenderer renderer = parts.AddComponent<MeshRenderer>();
            Material[] materials = new Material[model.Parts.Count];
            // Material i goes to submesh i, so a model with three groups gets three materials in
            // group order.
            for (int i = 0; i < materials.Length; i++) materials[i] = MakeMaterial(template, model.Parts[i]);
            renderer.sharedMaterials = materials;
            return parts;
        }

        static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();

        internal static Material MaterialFor(Material template, string name, Color color, float smoothness, float metallic)
        {
            // Wraps the values in a throwaway Part so callers get the same name-keyed caching and
            // shader choice as mesh parts.
            Part part = new Part { MaterialName = name, Color = color, Smoothness = smoothness, Metallic = metallic };
            return MakeMaterial(template, part);
        }

        static readonly Dictionary<string, float> SelfLit = new Dictionary<string, float>();

        static Material MakeMaterial(Material template, Part part)
        {
            Material cached;
            // The cache is keyed by name only. Once 'Monocle Gold' exists, later calls return it
            // even with a different colour or template.
            if (materialCache.TryGetValue(part.MaterialName, out cached)) return cached;
            // The Glass* names: see-through on a plain unlit shader, drawn
            // in the transparent queue.
            if (part.MaterialName.StartsWith("Glass"))
            {
                Shader seeThrough = Shader.Find("Sprites/Default");
                if (seeThrough != null)
                {
                    Material glass = new Material(seeThrough) { name = part.MaterialName, color = part.Color, renderQueue = 3000 };
                    materialCache[part.MaterialName] = glass;
                    return glass;
                }
            }
            // The Glow* names: lenses on a plain unlit shader, so they
            // read the same wherever they are.
            if (part.MaterialName.StartsWith("Glow"))
            {
                Color opaque = part.Color;
                opaque.a = 1f;
                Shader unlit = Shader.Find("Sprites/Default");
                if (unlit != null)
                {
                    Material lens = new Material(unlit) { name = part.MaterialName };
                    // Tints the colour 15% towards white, so red (1, 0, 0) becomes (1, 0.15,
                    // 0.15).
                    lens.color = Color.Lerp(opaque, Color.white, 0.15f);
                    materialCache[part.MaterialName] = lens;
                    return lens;
                }
            }
            // Without a template the built-in Standard shader is used. A template is copied, so
            // the template itself is left unchanged.
            Material material = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            material.name = part.MaterialName;
            // Texture slots are emptied so the part's flat colour alone decides its look.
            foreach (string map in new[] { "_MainTex", "_BaseMap", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
                if (material.HasProperty(map)) material.SetTexture(map, null);
            // Both property names are set, so the colour lands whichever one the shader uses.
            foreach (string colour in new[] { "_Color", "_BaseColor" })
                if (material.HasProperty(colour)) material.SetColor(colour, part.Color);
            // Glow names only reach this line when Sprites/Default is not found, and they get 2.5.
            // Other names take their SelfLit value, or 0.
            float glow = part.MaterialName.StartsWith("Glow") ? 2.5f : SelfLit.TryGetValue(part.MaterialName, out float sl) ? sl : 0f;
            // Emission is colour times glow: (0.4, 0.2, 0) at 2.5 gives (1, 0.5, 0), and a glow of
            // 0 gives black.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", part.Color * glow);
            if (glow > 0f)
            {
                // Emission only shows where the renderer samples the
                // material's global-illumination emission.
                material.EnableKeyword("_EMISSION");
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", part.Metallic);
            // Smoothness is written under whichever of the two names the shader has.
            foreach (string gloss in new[] { "_Smoothness", "_Glossiness" })
                if (material.HasProperty(gloss)) material.SetFloat(gloss, part.Smoothness);
            materialCache[part.MaterialName] = material;
            return material;
        }
    }
}
