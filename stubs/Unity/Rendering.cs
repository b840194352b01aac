// Stand-in for the engine's rendering side: meshes, materials, textures, renderers, lights, cameras as data.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum LightType { Spot, Directional, Point, Area }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public int vertexCount => vertices.Length;
        public int[] triangles { get => GetTriangles(0); set => SetTriangles(value, 0); }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value)
                    subMeshes.Add(new int[0]);
                subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => subMeshes[submesh];

        // As in the engine, setting triangles recalculates the bounds.
        public void SetTriangles(int[] triangles, int submesh)
        {
            subMeshes[submesh] = triangles;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices)
                b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalized sum of the face normals around it (clockwise faces are front faces).
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]).normalized;
                    n[t[i]] += f;
                    n[t[i + 1]] += f;
                    n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            normals = n;
        }

        // Tangents only feed normal-mapped shading, which nothing here draws.
        public void RecalculateTangents()
        {
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // Every name resolves, as if the host's render pipeline carried every shader.
        public static Shader Find(string name)
        {
            // Unlike Unity, whose Shader.Find returns null for a name it cannot find, this stub
            // makes and caches a Shader for any name, so one name always yields the same object.
            if (!shaders.TryGetValue(name, out var s))
                shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public void SetColor(string name, Color value) => props[name] = value;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel = 1;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// This stub ignores textureFormat and mipChain, whereas Unity allocates the texture in
        /// that format and with a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
        }

        // Takes the size from the PNG header (IHDR width and height at bytes 16 and 20); pixels are not decoded.
        public bool LoadImage(byte[] data)
        {
            // Unity's LoadImage also decodes JPEG data and replaces the pixels; this stub returns
            // false for anything whose bytes 1 to 3 are not the letters PNG, and on success only
            // changes width and height.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // The engine hands out a per-renderer copy here; the shared one serves as nothing edits it.
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
    }

    public class LineRenderer : Renderer
    {
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices;
        Vector3[] points = new Vector3[2];

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
    }

    /// <summary>
    /// The aspect here stays 16:9 unless a caller sets it, whereas Unity derives a camera's aspect
    /// from the size of its screen or target texture.
    /// </summary>
    public class Camera : Behaviour
    {
        // Vertical field of view in degrees.
        public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = 0.3f;

        // x and y run 0..1 across the view; z is the depth along the view (negative behind, where x and y mirror).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = 2f * l.z * MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + l.x / (h * aspect), 0.5f + l.y / h, l.z);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> flags = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => flags[name] = value;
        public void ResetTrigger(string name) => flags[name] = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class DecalProjector : Behaviour
    {
        public Material material;
        public Vector3 size = Vector3.one, pivot = new Vector3(0f, 0f, 0.5f);
        public float fadeFactor = 1f;
    }

    public static class HDMaterial
    {
        // The pipeline derives shader keywords here; with no pipeline it only checks there is a shader.
        public static bool ValidateMaterial(Material material) => material.shader != null;
    }

    // The pipeline's extra light settings, which drive the light they sit beside.
    public class HDAdditionalLightData : Behaviour
    {
        public float intensity { get => GetComponent<Light>().intensity; set => GetComponent<Light>().intensity = value; }
        public float range { get => GetComponent<Light>().range; set => GetComponent<Light>().range = value; }
    }
}
