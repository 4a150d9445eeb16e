using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrilaNex
{
    // The compass's 3D arrow. Each rig sits far below the world with the arrow on an
    // otherwise unnamed layer, and a private orthographic camera renders it into a small
    // render texture. Every other camera has that layer stripped from its culling mask
    // now and then, so the arrow never shows up in the world itself.
    internal class CompassArrow3D : MonoBehaviour
    {
        const int TextureSize = 160;
        const float ViewPitch = 35f;
        static int count;
        static int layer = -2;
        static readonly List<Camera> ours = new List<Camera>();
        // Faces are shaded by their normal against this direction, with an ambient floor.
        static readonly Vector3 LightDir = new Vector3(-0.45f, 0.8f, -0.4f).normalized;
        static float nextMaskFix;
        static Material material;

        internal RenderTexture texture;
        Camera cam;
        Transform arrow;
        Mesh mesh;
        Vector3[] normals;
        Color[] colors;

        // Builds a rig with the arrow, its camera and its render texture.
        internal static CompassArrow3D Create()
        {
            int layer = ArrowLayer();
            GameObject rig = new GameObject("BrilaNex Compass Arrow Rig");
            // Rigs are stacked 25 units apart far below the world so their cameras never see each
            // other; after 40 rigs the positions repeat.
            rig.transform.position = new Vector3(0f, -5000f - 25f * (count++ % 40), 0f);
            CompassArrow3D compass = rig.AddComponent<CompassArrow3D>();
            // One material is shared by all arrows; colour comes from per-vertex colours written
            // in Point. It writes depth, so the arrow's near faces hide its far ones whatever order
            // the faces are drawn in.
            if (material == null)
            {
                Shader colored = Shader.Find("Hidden/Internal-Colored");
                material = new Material(colored != null ? colored : Shader.Find("Unlit/Color"))
                {
                    name = "HMP Compass Arrow",
                };
                material.SetFloat("_ZWrite", 1f);
            }
            GameObject a = new GameObject("Arrow") { layer = layer };
            a.transform.SetParent(rig.transform, false);
            compass.mesh = ArrowMesh();
            compass.normals = compass.mesh.normals;
            compass.colors = new Color[compass.normals.Length];
            a.AddComponent<MeshFilter>().sharedMesh = compass.mesh;
            MeshRenderer mr = a.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            compass.arrow = a.transform;
            GameObject c = new GameObject("Arrow Camera");
            c.transform.SetParent(rig.transform, false);
            c.transform.localRotation = Quaternion.Euler(ViewPitch, 0f, 0f);
            // Camera backs off 3 units along its own view direction, so it looks at the rig origin
            // from 35 degrees above; the 0.5 to 6 clip range frames just the arrow.
            c.transform.localPosition = c.transform.localRotation * new Vector3(0f, 0f, -3f);
            compass.cam = c.AddComponent<Camera>();
            compass.cam.orthographic = true;
            compass.cam.orthographicSize = 0.62f;
            compass.cam.nearClipPlane = 0.5f;
            compass.cam.farClipPlane = 6f;
            compass.cam.clearFlags = CameraClearFlags.SolidColor;
            // Transparent clear so only the arrow shows over whatever the texture is drawn on.
            compass.cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            compass.cam.cullingMask = 1 << layer;
            // Renders before other cameras, so the texture is ready when they draw.
            compass.cam.depth = -100f;
            compass.cam.allowHDR = false;
            compass.cam.allowMSAA = true;
            compass.cam.useOcclusionCulling = false;
            compass.texture = new RenderTexture(TextureSize, TextureSize, 16, RenderTextureFormat.ARGB32)
            {
                name = "HMP Compass Arrow",
                antiAliasing = 4,
            };
            compass.texture.Create();
            compass.cam.targetTexture = compass.texture;
            ours.Add(compass.cam);
            // Initial pose and shading so the texture is never blank.
            compass.Point(Vector3.forward, Color.white);
            return compass;
        }

        internal void Point(Vector3 dirInView, Color colour)
        {
            // A near-zero direction would give LookRotation no heading.
            if (dirInView.sqrMagnitude < 1e-6f) dirInView = Vector3.forward;
            // When the direction is almost vertical, up is swapped so LookRotation is not given
            // two near-parallel vectors.
            Vector3 up = Mathf.Abs(Vector3.Dot(dirInView.normalized, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            arrow.localRotation = Quaternion.LookRotation(dirInView, up);
            for (int i = 0; i < normals.Length; i++)
            {
                // Brightness ranges from 0.38 for faces turned from the light to 1.0 facing it;
                // e.g. a dot of 0.5 gives 0.69.
                float l = 0.38f + 0.62f * Mathf.Max(0f, Vector3.Dot(arrow.localRotation * normals[i], LightDir));
                colors[i] = new Color(colour.r * l, colour.g * l, colour.b * l, 1f);
            }
            mesh.colors = colors;
        }

        void LateUpdate()
        {
            // All instances share nextMaskFix, so the sweep runs at most twice a second in total.
            if (Time.unscaledTime < nextMaskFix) return;
            nextMaskFix = Time.unscaledTime + 0.5f;
            // Cameras of destroyed rigs are dropped so the list does not grow.
            ours.RemoveAll(x => x == null);
            int mask = 1 << ArrowLayer();
            // Strip the arrow layer from every camera that isn't one of ours.
            foreach (Camera c in Camera.allCameras)
            {
                if (c == null || ours.Contains(c)) continue;
                // Recurring because cameras created later would otherwise still draw the arrows
                // far below.
                if ((c.cullingMask & mask) != 0) c.cullingMask &= ~mask;
            }
        }

        void OnDestroy()
        {
            // Removed before teardown so the mask sweep can again touch this camera.
            ours.Remove(cam);
            if (cam != null) cam.targetTexture = null;
            if (texture != null)
            {
                texture.Release();
                Destroy(texture);
            }
            if (mesh != null) Destroy(mesh);
        }

        // The highest unnamed layer from 31 down to 8, or 31 if all are named.
        static int ArrowLayer()
        {
            // Cached after the first lookup; -2 marks not yet chosen.
            if (layer >= 0) return layer;
            layer = 31;
            // Layers 0 to 7 are never taken.
            for (int i = 31; i >= 8; i--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                {
                    layer = i;
                    break;
                }
            }
            Plugin.Log.LogInfo("Pocket compass: the 3D arrows use layer " + layer + ".");
            return layer;
        }

        // A closed, flat-shaded arrowhead pointing along +Z. Each face's winding is flipped
        // where needed so its normal faces the given outward direction.
        static Mesh ArrowMesh()
        {
            Vector3 tip = new Vector3(0f, 0f, 0.55f), tr = new Vector3(0.46f, 0f, -0.42f),
                notch = new Vector3(0f, 0f, -0.16f), tl = new Vector3(-0.46f, 0f, -0.42f),
                lift = Vector3.up * 0.13f;
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<int> tris = new List<int>();
            // Each triangle gets its own three vertices, so normals are not shared and every face
            // shades flat.
            void Tri(Vector3 a, Vector3 p, Vector3 q, Vector3 outward)
            {
                Vector3 nrm = Vector3.Cross(p - a, q - a).normalized;
                if (Vector3.Dot(nrm, outward) < 0f)
                {
                    Vector3 t = p;
                    p = q;
                    q = t;
                    nrm = -nrm;
                }
                int i = v.Count;
                v.Add(a);
                v.Add(p);
                v.Add(q);
                n.Add(nrm);
                n.Add(nrm);
                n.Add(nrm);
                tris.Add(i);
                tris.Add(i + 1);
                tris.Add(i + 2);
            }
            // Top faces run from the tip to the notch, which is raised more than the tip, giving a
            // ridge.
            Tri(tip + lift * 0.35f, tr, notch + lift, Vector3.up);
            Tri(tip + lift * 0.35f, notch + lift, tl, Vector3.up);
            Tri(tip - lift * 0.35f, tr, notch - lift, Vector3.down);
            Tri(tip - lift * 0.35f, notch - lift, tl, Vector3.down);
            // Side and back faces close the gap between top and bottom, so the arrow looks solid
            // from any angle.
            Tri(tip + lift * 0.35f, tip - lift * 0.35f, tr, new Vector3(1f, 0f, 1f));
            Tri(tip + lift * 0.35f, tl, tip - lift * 0.35f, new Vector3(-1f, 0f, 1f));
            Tri(tr, notch - lift, notch + lift, new Vector3(0.3f, 0f, -1f));
            Tri(tl, notch + lift, notch - lift, new Vector3(-0.3f, 0f, -1f));
            Mesh m = new Mesh { name = "HMP Compass Arrow" };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
