/*
 * Stand-in for the Unity engine's drawing, particle and audio parts (UnityEngine): shaders found by
 * name, materials holding their properties, textures that read a PNG's size, sprites, meshes,
 * renderers, the main camera, the cursor, particle systems that count what they emit and audio
 * clips whose playing is recorded. Nothing is drawn or heard.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>The shaders the plug-in asks for, with the texture properties each exposes.</summary>
        static readonly Dictionary<string, string[]> known = new()
        {
            ["Standard"] = ["_MainTex", "_Glossiness", "_EmissionMap", "_EmissionColor"],
            ["Custom/Standard"] = ["_MainTex", "_Glossiness", "_EmissionMap", "_EmissionColor"],
            ["Unlit/Texture"] = ["_MainTex"],
            ["Sprites/Default"] = ["_MainTex"],
        };
        internal string[] properties = [];
        /// <summary>
        /// Always true; Unity reports whether the shader can run on the current graphics device.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name) =>
            known.TryGetValue(name, out string[] properties) ? new Shader { name = name, properties = properties } : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public bool HasProperty(string property) => Array.IndexOf(shader.properties, property) >= 0;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's IHDR header; any other data fails.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            // Only a PNG's width and height are read, and no pixels; Unity decodes the whole image
            // and also accepts JPG data.
            texture.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            texture.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = [];
        public Vector2[] uv = [];
        public int[] triangles = [];
        public Bounds bounds { get; private set; }
        /// <summary>
        /// No normals are computed; Unity fills the mesh's normals from its triangles.
        /// </summary>
        public void RecalculateNormals() { }
        /// <summary>
        /// The centre here is the mean of the vertices, while Unity's is the middle of the box
        /// spanning their smallest and largest coordinates: for x values 0, 0 and 3 this gives 1,
        /// where Unity gives 1.5.
        /// </summary>
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 v in vertices) sum += v;
            bounds = new Bounds { center = sum * (1f / vertices.Length) };
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material sharedMaterial;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class LODGroup : Component
    {
        public bool enabled = true;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The camera that follows the local player; the start sets it.</summary>
        public static Camera main { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public sealed class MainModule
        {
            public bool loop = true;
            public float startLifetime, startSize, gravityModifier;
        }

        public sealed class EmissionModule
        {
            public bool enabled = true;
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color startColor;
        }

        public MainModule main { get; private set; } = new();
        public EmissionModule emission { get; private set; } = new();
        public bool isPlaying { get; private set; }
        /// <summary>Every particle emitted since the system was made.</summary>
        public int emitted { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
        public void Emit(EmitParams parameters, int count) => emitted += count;
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        float[] data = [];
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offset)
        {
            Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset));
            return true;
        }
    }

    public static class AudioSource
    {
        /// <summary>Each clip played, with where and how loud, in order.</summary>
        public static readonly List<(AudioClip Clip, Vector3 Point, float Volume)> Played = new();
        /// <summary>
        /// Nothing plays and the call is only recorded; Unity creates a temporary object with an
        /// audio source, which plays the clip and is destroyed when it ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Played.Add((clip, position, volume));
    }

    public sealed class Font : Object { }
}
