/*
 * Swaps a cloned item's model for a procedural stone. Replace gets a textured, optionally glowing
 * material from Surface, adds a child carrying BuildMesh's mesh at the centre of the clone's first
 * mesh, then hides the original renderers. BuildMesh flattens StoneShape points into a thin slab,
 * with separate vertices for each triangle.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RevivalStone {
    internal static class StoneVisual {
        internal static void Replace(GameObject clone, Texture2D texture) {
            var original = clone.GetComponentsInChildren<Renderer>(true);
            var material = Surface(original, texture);
            // Without a usable material the clone is left untouched and keeps its original look.
            if (!material) {
                Plugin.Error(new InvalidOperationException("No supported Revival Stone mesh shader"));
                return;
            }
            var visual = new GameObject("RevivalStoneVisual");
            visual.layer = clone.layer;
            visual.transform.SetParent(clone.transform, false);
            // The new model is centred on the first filter that has a mesh; if there is none, it
            // stays at the clone's origin.
            var mesh = clone.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.sharedMesh);
            if (mesh) visual.transform.position = mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center);
            visual.AddComponent<MeshFilter>().sharedMesh = BuildMesh();
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
            // LOD groups are switched off so they no longer drive the visibility of the original
            // renderers.
            foreach (var group in clone.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            foreach (var renderer in original) {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }

        private static Material Surface(Renderer[] original, Texture2D texture) {
            // The item's own textured material supplies the third fallback shader.
            var source = original.OfType<MeshRenderer>().Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m && m.shader && m.shader.isSupported && m.HasProperty("_MainTex"));
            foreach (var shader in new[] {
                Shader.Find("Standard"),
                Shader.Find("Custom/Standard"),
                source ? source.shader : null,
                Shader.Find("Unlit/Texture"),
                Shader.Find("Sprites/Default")
            }) {
                // Candidates are tried in order, and the first supported shader that exposes
                // _MainTex wins; materials that are rejected are destroyed.
                if (!shader || !shader.isSupported) continue;
                var material = new Material(shader);
                if (!material.HasProperty("_MainTex")) {
                    UnityEngine.Object.Destroy(material);
                    continue;
                }
                material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.22f);
                // Emission reuses the stone texture tinted orange, so the surface glows in its own
                // pattern.
                if (material.HasProperty("_EmissionMap") && material.HasProperty("_EmissionColor")) {
                    material.EnableKeyword("_EMISSION");
                    material.SetTexture("_EmissionMap", texture);
                    material.SetColor("_EmissionColor", new Color(0.8f, 0.45f, 0.16f));
                }
                return material;
            }
            return null;
        }

        private static Mesh BuildMesh() {
            var points = StoneShape.Vertices();
            var triangles = StoneShape.Triangles();
            var vertices = new Vector3[triangles.Length];
            var uv = new Vector2[triangles.Length];
            for (var triangle = 0; triangle < triangles.Length; triangle += 3) {
                // A triangle counts as back-facing when the depths of its corners sum below zero;
                // for example, 0.5, -0.2 and -0.4 sum to -0.1.
                var back = points[triangles[triangle]].z + points[triangles[triangle + 1]].z +
                           points[triangles[triangle + 2]].z < 0f;
                for (var i = triangle; i < triangle + 3; i++) {
                    var p = points[triangles[i]];
                    vertices[i] = new Vector3(p.x * 0.3f, p.y * 0.3f, p.z * 0.066f);
                    var texel = StoneShape.UV(p.x, p.y, back);
                    uv[i] = new Vector2(texel.u, texel.v);
                    // Rewriting the index in place is safe because this entry was already read
                    // above, and each corner becomes its own vertex.
                    triangles[i] = i;
                }
            }
            var mesh = new Mesh { name = "Revival Stone", vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
