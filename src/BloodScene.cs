using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace JupiterIncident
{
    /// <summary>
    /// Blood around the crew, laid out from a seed so every client sees the same: a big pool
    /// under the bodies, splatter and a trail off to one side, and a smear up the wall behind
    /// them. Pools are flat meshes; the wall bits reuse the game's own blood decal so they match
    /// the other bodies.
    /// </summary>
    public static class BloodScene
    {
        /// <summary>
        /// Holds only the root of each painted scene; the pieces are children of that root, so
        /// destroying the root removes all of them.
        /// </summary>
        static readonly List<GameObject> spawned = new List<GameObject>();
        static Material poolMat, decalMat;
        /// <summary>
        /// Set after the first lookup, so a lookup that finds nothing is also remembered and the
        /// search never runs again.
        /// </summary>
        static bool searchedDecal;

        public static void Clear()
        {
            foreach (var g in spawned)
            {
                if (g == null) continue;
                // The pool meshes are built at runtime and outlive their objects, so they go too.
                foreach (var mf in g.GetComponentsInChildren<MeshFilter>(true))
                    UnityEngine.Object.Destroy(mf.sharedMesh);
                UnityEngine.Object.Destroy(g);
            }
            spawned.Clear();
        }

        /// <summary>Lays the blood radially around the bodies: a pool under them, splatter out
        /// around them, a trail leading off one way, a smear on the wall behind them and a few
        /// decal splashes on the floor. Floor blood is placed where a ray hits the floor
        /// colliders, so it sits on the actual floor height.</summary>
        public static void Paint(Vector3 bodyPos, Vector3 facing, int seed)
        {
            // Every client gets the same layout only if it makes the same draws in the same order.
            // Adding, removing or reordering any R() or rng call shifts everything after it. Floor
            // draws from rng only when its ray hits, so the layout also depends on the floor
            // colliders matching.
            var rng = new System.Random(seed);
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // floor blood is only placed where a ray hits these colliders
            int floorMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            // flatten the facing direction, falling back to forward if there is none
            facing.y = 0f;
            // A squared length of 0.01 means a horizontal length of 0.1. Anything shorter is
            // treated as having no direction.
            facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
            var root = new GameObject("JI_BloodScene");
            spawned.Add(root);

            // a big pool under the bodies
            Floor(root, bodyPos + facing * 0.35f, R(1.1f, 1.4f), rng, floorMask, 1f);

            // splatter, radially out around the bodies
            for (int i = 0, n = 14 + rng.Next(8); i < n; i++)
            {
                // 6.2831855 is 2π, a full turn in radians.
                float ang = R(0f, 6.2831855f);
                float rad = R(0.9f, 3.8f);
                var at = bodyPos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;
                Floor(root, at, R(0.06f, 0.35f), rng, floorMask, 0.7f);
            }

            // the trail, off in one direction from the pool. The later spots get smaller.
            var way = Quaternion.Euler(0f, R(-50f, 50f), 0f) * facing;
            float travel = R(2.5f, 4.5f);
            for (float d = 0.6f; d < travel; d += R(0.25f, 0.45f))
            {
                var lateral = Vector3.Cross(Vector3.up, way) * R(-0.15f, 0.15f);
                // Size shrinks with distance but never reaches zero, because d stays below travel.
                // For example, with travel 4 and d 3.5 the scale is 1 - 3.5/5 = 0.3.
                Floor(root, bodyPos + way * d + lateral, R(0.12f, 0.28f) * (1f - d / (travel + 1f)), rng, floorMask, 0.4f);
            }

            // and a smear on the wall behind the bodies
            var toWall = -facing;
            // Casts from chest height, straight back and no further than 2.5. With no wall in
            // range, no smear is drawn.
            if (Physics.Raycast(bodyPos + Vector3.up * 0.7f, toWall, out var wall, 2.5f, floorMask, QueryTriggerInteraction.Ignore))
            {
                var mat = DecalMaterial();
                for (int i = 0, n = 4 + rng.Next(3); i < n; i++)
                {
                    var at = wall.point + Vector3.up * R(-0.4f, 1.0f) + Vector3.Cross(Vector3.up, wall.normal) * R(-0.9f, 0.9f);
                    float size = R(0.6f, 1.5f);
                    // Without the game's decal, a flat mesh is laid 1 cm off the wall at half the
                    // decal size.
                    if (mat != null) Decal(root, at, -wall.normal, size, mat, R(0f, 360f));
                    else Patch(root, at + wall.normal * 0.01f, wall.normal, size * 0.5f, rng, 0.7f);
                }
                // the drip running down it
                if (mat != null) Decal(root, wall.point + Vector3.up * 0.6f, -wall.normal, 1.6f, mat, 90f, 2.2f);
            }

            // and decal splashes projected down onto the floor around them
            var floorMat = DecalMaterial();
            if (floorMat != null)
            {
                for (int i = 0; i < 5; i++)
                {
                    float ang = R(0f, 6.2831855f);
                    // Starts 0.5 above the floor. The projector is 1.2 deep and centred on this
                    // point, so it reaches 0.6 down and covers the floor.
                    var at = bodyPos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * R(0.5f, 2.5f) + Vector3.up * 0.5f;
                    Decal(root, at, Vector3.down, R(0.8f, 1.8f), floorMat, R(0f, 360f));
                }
            }
        }

        /// <summary>Drops a blood blob onto the floor below the given point; nothing is placed if
        /// no floor is found.</summary>
        static void Floor(GameObject root, Vector3 around, float radius, System.Random rng, int mask, float lumpiness)
        {
            // Searches from 1.2 above the point to 1.8 below it.
            if (!Physics.Raycast(around + Vector3.up * 1.2f, Vector3.down, out var hit, 3f, mask, QueryTriggerInteraction.Ignore)) return;

            // The 6 mm lift keeps the mesh from flickering against the floor surface.
            Patch(root, hit.point + hit.normal * 0.006f, hit.normal, radius, rng, lumpiness);
        }

        /// <summary>A flat, irregular blood shape: a centre vertex plus 28 rim vertices evenly
        /// spaced around it, with a radius built from three sine harmonics, enough that the
        /// scallops don't read as a polygon.</summary>
        static void Patch(GameObject root, Vector3 pos, Vector3 normal, float radius, System.Random rng, float lumpiness = 0.7f)
        {
            const int rim = 28;
            var verts = new Vector3[rim + 1];
            var tris = new int[rim * 3];
            float p0 = (float)rng.NextDouble() * 6.28f, p1 = (float)rng.NextDouble() * 6.28f, p2 = (float)rng.NextDouble() * 6.28f;
            verts[0] = Vector3.zero;
            for (int i = 0; i < rim; i++)
            {
                float ang = 6.2831855f * i / rim;
                // The harmonics add up to at most ±0.39. With lumpiness 1, the rim ranges from
                // 0.46 to 1.24 times the radius; with 0.4, it ranges from 0.694 to 1.006.
                float r = radius * (0.85f + lumpiness * (0.20f * Mathf.Sin(3f * ang + p0) + 0.12f * Mathf.Sin(5f * ang + p1) + 0.07f * Mathf.Sin(11f * ang + p2)));
                verts[i + 1] = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                // The order centre, next, current is clockwise seen from above, so the faces point
                // up. The modulo wraps the last rim vertex back to vertex 1.
                tris[i * 3] = 0; tris[i * 3 + 1] = (i + 1) % rim + 1; tris[i * 3 + 2] = i + 1;
            }
            var mesh = new Mesh { vertices = verts, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("JI_Blood");
            go.transform.SetParent(root.transform, false);
            go.transform.position = pos;
            // Turns +Y onto the surface normal, then spins at random about it so repeated shapes
            // don't line up.
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = PoolMaterial();
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>Blood projected with the decal material the game's other bodies use, spun
        /// and optionally stretched for drips.</summary>
        static void Decal(GameObject root, Vector3 pos, Vector3 projectDir, float size, Material mat, float spin, float stretch = 1f)
        {
            var go = new GameObject("JI_BloodDecal");
            go.transform.SetParent(root.transform, false);
            go.transform.position = pos;
            // The projector looks along projectDir, and spin turns it about that axis.
            go.transform.rotation = Quaternion.LookRotation(projectDir) * Quaternion.Euler(0f, 0f, spin);
            var proj = go.AddComponent<DecalProjector>();
            proj.material = mat;
            // Stretch lengthens only the height. The drip is 1.6 wide and 3.52 tall.
            proj.size = new Vector3(size, size * stretch, 1.2f);
            proj.pivot = Vector3.zero;
            proj.fadeFactor = 1f;
        }

        static Material PoolMaterial()
        {
            if (poolMat != null) return poolMat;
            poolMat = new Material(Shader.Find("HDRP/Lit")) { name = "JI_BloodPool" };
            poolMat.SetColor("_BaseColor", new Color(0.16f, 0.005f, 0.008f));
            poolMat.SetFloat("_Smoothness", 0.9f);
            poolMat.SetFloat("_Metallic", 0f);
            // Any failure here is ignored, and the material is used as set.
            try { HDMaterial.ValidateMaterial(poolMat); } catch { }
            return poolMat;
        }

        /// <summary>The game's blood decal material, from one of its own dead bodies' decal
        /// children, or else any loaded decal whose material is named like blood.</summary>
        static Material DecalMaterial()
        {
            if (searchedDecal) return decalMat;
            searchedDecal = true;
            try
            {
                foreach (var ragdoll in StartOfRound.Instance.playerRagdolls)
                {
                    var info = ragdoll != null ? ragdoll.GetComponent<DeadBodyInfo>() : null;
                    if (info?.bodyBloodDecals == null) continue;
                    // The true argument lets inactive decal children be found as well.
                    var decal = info.bodyBloodDecals.Where(g => g != null).Select(g => g.GetComponentInChildren<DecalProjector>(true)).FirstOrDefault(p => p != null && p.material != null);
                    if (decal != null) { decalMat = decal.material; break; }
                }
                if (decalMat == null)
                    decalMat = Resources.FindObjectsOfTypeAll<DecalProjector>().Select(p => p.material).FirstOrDefault(m => m != null && m.name.ToLowerInvariant().Contains("blood"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("No blood decal found: " + e.Message); }
            Plugin.Log.LogInfo("Blood decal material: " + (decalMat != null ? decalMat.name : "none (using flat patches)"));
            return decalMat;
        }
    }

}
