/*
 * Loads every mod asset into static fields that the rest of the mod reads directly. Load reads the
 * models synchronously from assetDir and builds the procedural sound effects in memory. It also
 * starts two coroutines that decode MP3 files in the background, so the two nullable clips stay
 * null until their loads finish, and stay null for good if a file is missing or fails. A model
 * that fails to load is logged and left null, and the other models still load. MaterialsFor turns
 * a loaded model into HDRP Lit materials, one per submesh, and caches them by model name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace JupiterIncident;

/// <summary>
/// Loads and manages all custom models and audio that ship with the mod.
/// </summary>
public static class ModAssets
{
    public static JimModel Keys;
    public static JimModel BodyWatkins;
    public static JimModel BodyOAlgo;
    public static JimModel BodyWaldron;
    public static JimModel BlackBox;
    public static JimModel LaserGun;

    [CanBeNull] public static AudioClip BlackBoxRecording;
    [CanBeNull] public static AudioClip KeysCall;
    public static AudioClip LaserFire;
    public static AudioClip LaserEmpty;
    public static AudioClip DistressBeep;

    private static readonly Dictionary<string, Material[]> materialCache = new Dictionary<string, Material[]>();
    private static string dir;

    public static void Load(string assetDir, MonoBehaviour host)
    {
        // Must be set before the loaders below, which build their paths from it.
        dir = assetDir;
        Keys = LoadModel("keys");
        BodyWatkins = LoadModel("body_watkins");
        BodyOAlgo = LoadModel("body_oalgo");
        BodyWaldron = LoadModel("body_waldron");
        BlackBox = LoadModel("blackbox");
        LaserGun = LoadModel("lasergun");

        // procedural audio is built directly
        LaserFire = SoundSynth.LaserShot();
        LaserEmpty = SoundSynth.EmptyClick();
        DistressBeep = SoundSynth.DistressBeep();

        // The callbacks assign the fields only on success, so any code using BlackBoxRecording or
        // KeysCall has to allow for null.
        Runner.Run(LoadAudio("blackboxaudio.mp3", c => BlackBoxRecording = c));
        Runner.Run(LoadAudio("keys_species.mp3", c => KeysCall = c));
    }

    private static JimModel LoadModel(string name)
    {
        // Any exception, including a missing or malformed .jim file, is caught so one bad model
        // does not stop the rest.
        try
        {
            var m = JimModel.Load(Path.Combine(dir, name + ".jim"), name);
            string texPath = Path.Combine(dir, name + "_albedo.png");
            // The texture is optional; without it, Albedo stays null and MaterialsFor uses the
            // submesh colours.
            if (File.Exists(texPath))
            {
                // The 2×2 size is only a starting value, because LoadImage resizes the texture to
                // the PNG's dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = name + "_albedo" };
                tex.LoadImage(File.ReadAllBytes(texPath));
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;
                m.Albedo = tex;
            }
            Plugin.Log.LogInfo($"Loaded model {name}: {m.Mesh.vertexCount} verts, {m.Bones.Count} bones, {m.Clips.Count} clips");
            return m;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Failed to load model {name}: {e}");
            return null;
        }
    }

    private static IEnumerator LoadAudio(string file, Action<AudioClip> done)
    {
        string path = Path.Combine(dir, file);
        if (!File.Exists(path))
        {
            Plugin.Log.LogError($"Missing audio file {path}");
            yield break;
        }
        // The local path is turned into a file URI so UnityWebRequest can read it from disk.
        using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
        {
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
            // Suspends the coroutine until the request completes.
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogError($"Could not load {file}: {req.error}");
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(req);
            clip.name = Path.GetFileNameWithoutExtension(file);
            // The callback runs before the success log, so the field is assigned as soon as the
            // clip exists.
            done(clip);
            Plugin.Log.LogInfo($"Loaded audio {file} ({clip.length:F1}s)");
        }
    }

    /// <summary>
    /// HDRP-lit materials for a model. Cached per model.
    /// </summary>
    public static Material[] MaterialsFor(JimModel model, float smoothness)
    {
        if (model == null) return Array.Empty<Material>();
        // Unity's overloaded null check is true for a destroyed material, so a cache entry whose
        // materials were destroyed gets rebuilt. The cache key is the name only, so a cached set
        // is returned whatever smoothness is passed.
        if (materialCache.TryGetValue(model.Name, out var cached) && cached[0] != null) return cached;

        var shader = Shader.Find("HDRP/Lit");
        // Without the HDRP Lit shader, no materials are made and nothing is cached, so a later
        // call tries again.
        if (shader == null) return Array.Empty<Material>();

        var mats = new Material[model.Submeshes.Count];
        for (int i = 0; i < mats.Length; i++)
        {
            var sm = model.Submeshes[i];
            var mat = new Material(shader) { name = $"{model.Name}_{i}" };
            // With an albedo texture, the white base colour leaves the texture unchanged;
            // otherwise the submesh colour is used alone.
            if (model.Albedo != null)
            {
                mat.SetTexture("_BaseColorMap", model.Albedo);
                mat.SetColor("_BaseColor", Color.white);
            }
            else
            {
                mat.SetColor("_BaseColor", sm.Colour);
            }
            mat.SetFloat("_Smoothness", smoothness);
            mat.SetFloat("_Metallic", 0f);

            // Emissive submeshes drop the texture and use their flat colour, with HDR emission
            // scaled by at least 4. For example, strength 0.5 gives 4 × the linear colour, and
            // strength 3 gives 12 ×.
            if (sm.Emissive)
            {
                mat.SetTexture("_BaseColorMap", null);
                mat.SetColor("_BaseColor", sm.Colour);
                var hdr = sm.Colour.linear * Mathf.Max(1f, sm.EmissionStrength) * 4f;
                mat.SetColor("_EmissiveColor", hdr);
                mat.SetColor("_EmissiveColorLDR", sm.Colour);
                mat.SetFloat("_EmissiveIntensity", 1f);
            }
            // Validation sets up the shader keywords for the properties assigned above; a failure
            // is only logged as a warning.
            try { HDMaterial.ValidateMaterial(mat); } catch (Exception e) { Plugin.Log.LogWarning("ValidateMaterial failed: " + e.Message); }
            mats[i] = mat;
        }
        materialCache[model.Name] = mats;
        return mats;
    }

    /// <summary>
    /// Builds a new, uncached HDRP Unlit material on each call, with emission equal to the linear
    /// colour times the intensity. Validation errors are ignored.
    /// </summary>
    public static Material EmissiveUnlit(Color colour, float intensity)
    {
        var mat = new Material(Shader.Find("HDRP/Unlit")) { name = "JI_Emissive" };
        mat.SetColor("_UnlitColor", colour);
        mat.SetColor("_EmissiveColor", colour.linear * intensity);
        try { HDMaterial.ValidateMaterial(mat); } catch { }
        return mat;
    }
}
