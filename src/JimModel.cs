/*
 * Reads a binary model file into a Unity Mesh plus the material, skeleton and animation data
 * needed to draw and pose it. Load reads the sections strictly in file order: a four-byte magic,
 * per-vertex positions, normals and UVs, optional bone weights, submeshes with their colours and
 * triangle indices, bones with bind poses, then animation clips. Only after that does it build the
 * Mesh from the collected arrays. All numbers are read with BinaryReader, so they are
 * little-endian 32-bit ints and floats. A truncated or malformed file throws out of Load, and the
 * reader is still disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JupiterIncident;

/// <summary>
/// One JIM1 model: a mesh with its materials, skeleton bind pose and any animation clips.
/// </summary>
public class JimModel
{
    /// <summary>
    /// Per-submesh material settings, stored at the same index as the submesh in Mesh.
    /// </summary>
    public class Submesh
    {
        public bool Emissive;
        public Color Colour;
        public float EmissionStrength;
    }

    public class Bone
    {
        public string Name;
        public int Parent;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
    }

    public class Clip
    {
        public string Name;
        public float Fps;
        public int Frames;
        public bool Loop;
        public Vector3[] Positions;   // frame*boneCount + bone
        /// <summary>
        /// Uses the same frame*boneCount + bone layout as Positions.
        /// </summary>
        public Quaternion[] Rotations;
        /// <summary>
        /// Duration from the first to the last frame: 31 frames at 30 fps give 1 second, and a
        /// single frame gives 0.
        /// </summary>
        public float Length => Frames <= 1 ? 0f : (Frames - 1) / Fps;
    }

    public string Name;
    public Mesh Mesh;
    public List<Submesh> Submeshes = new List<Submesh>();
    public List<Bone> Bones = new List<Bone>();
    public Matrix4x4[] BindPoses;
    public Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
    public Texture2D Albedo;
    /// <summary>
    /// True whenever the file lists bones, whether or not it supplied per-vertex weights.
    /// </summary>
    public bool Skinned => Bones.Count > 0;

    public static JimModel Load(string path, string name)
    {
        var model = new JimModel { Name = name };
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            // Any first four bytes other than the ASCII magic reject the file before anything else
            // is read.
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "JIM1")
                throw new InvalidDataException($"{path} is not a JIM1 file");

            int vc = r.ReadInt32();
            var pos = new Vector3[vc];
            var nrm = new Vector3[vc];
            var uv = new Vector2[vc];
            for (int i = 0; i < vc; i++) pos[i] = ReadV3(r);
            for (int i = 0; i < vc; i++) nrm[i] = ReadV3(r);
            for (int i = 0; i < vc; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

            BoneWeight[] weights = null;
            // Weights follow only when this flag is exactly 1; any other value means none are
            // stored.
            if (r.ReadInt32() == 1)
            {
                weights = new BoneWeight[vc];
                for (int i = 0; i < vc; i++)
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(),
                        boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(),
                        weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
                    };
            }

            int sc = r.ReadInt32();
            var tris = new List<int[]>();
            for (int s = 0; s < sc; s++)
            {
                // Each submesh record holds an emissive flag, an RGBA colour and an emission
                // strength. These are followed by a triangle index count and that many indices
                // into the shared vertex arrays.
                var sm = new Submesh { Emissive = r.ReadInt32() == 1 };
                sm.Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                sm.EmissionStrength = r.ReadSingle();
                int tc = r.ReadInt32();
                var t = new int[tc];
                for (int i = 0; i < tc; i++) t[i] = r.ReadInt32();
                model.Submeshes.Add(sm);
                tris.Add(t);
            }

            int bc = r.ReadInt32();
            model.BindPoses = new Matrix4x4[bc];
            for (int b = 0; b < bc; b++)
            {
                var bone = new Bone { Name = ReadStr(r), Parent = r.ReadInt32(), LocalPosition = ReadV3(r), LocalRotation = ReadQ(r) };
                var m = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) m[i, j] = r.ReadSingle();
                model.BindPoses[b] = m;
                model.Bones.Add(bone);
            }

            int clipCount = r.ReadInt32();
            for (int c = 0; c < clipCount; c++)
            {
                var clip = new Clip { Name = ReadStr(r), Fps = r.ReadSingle(), Frames = r.ReadInt32(), Loop = r.ReadInt32() == 1 };
                // Clip tracks hold one position and one rotation per bone per frame, interleaved
                // in the file. For example, 10 frames of a 20-bone skeleton read 200 pairs.
                int n = clip.Frames * bc;
                clip.Positions = new Vector3[n];
                clip.Rotations = new Quaternion[n];
                for (int i = 0; i < n; i++) { clip.Positions[i] = ReadV3(r); clip.Rotations[i] = ReadQ(r); }
                // A later clip with the same name replaces the earlier one.
                model.Clips[clip.Name] = clip;
            }

            var mesh = new Mesh { name = name };
            // The default 16-bit index format addresses at most 65535 vertices, so larger meshes
            // switch to 32-bit indices.
            if (vc > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = pos;
            mesh.normals = nrm;
            mesh.uv = uv;
            if (weights != null)
            {
                mesh.boneWeights = weights;
                // Bind poses are attached to the mesh only when weights are present, though the
                // model keeps them either way.
                mesh.bindposes = model.BindPoses;
            }
            mesh.subMeshCount = sc;
            for (int s = 0; s < sc; s++) mesh.SetTriangles(tris[s], s);
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs already assigned above.
            mesh.RecalculateTangents();
            model.Mesh = mesh;
        }
        return model;
    }

    private static Vector3 ReadV3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    /// <summary>
    /// Components are read in x, y, z, w order.
    /// </summary>
    private static Quaternion ReadQ(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static string ReadStr(BinaryReader r)
    {
        // Strings are a 32-bit byte count followed by that many UTF-8 bytes.
        int n = r.ReadInt32();
        return Encoding.UTF8.GetString(r.ReadBytes(n));
    }
}
