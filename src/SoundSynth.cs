/*
 * Generates three short mono sound effects at 44100 Hz from sine waves, square waves and noise.
 * Each uses its own fixed random seed, so every call produces the same samples.
 */
using UnityEngine;

namespace JupiterIncident;

/// <summary>
/// Procedurally generated sound effects.
/// </summary>
public static class SoundSynth
{
    private const int Rate = 44100;

    public static AudioClip LaserShot()
    {
        // 19845 samples at 44100 Hz last 0.45 seconds.
        int count = 19845;
        var data = new float[count];
        float phase = 0f;
        float harmonicPhase = 0f;
        var rng = new System.Random(7);
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / count;
            // The pitch sweeps from 2400 Hz down to 160 Hz, and the 0.55 exponent makes most of
            // the drop happen early.
            float freq = Mathf.Lerp(2400f, 160f, Mathf.Pow(t, 0.55f));
            // Phase is accumulated per sample so the wave stays continuous while the frequency
            // changes.
            phase += 2f * Mathf.PI * freq / Rate;
            harmonicPhase += 2f * Mathf.PI * freq * 1.503f / Rate;
            // A 120-sample linear attack avoids a click at the start, after which the sound decays
            // exponentially.
            float envelope = Mathf.Exp(-t * 6f) * Mathf.Clamp01(i / 120f);
            float tone = Mathf.Sin(phase) * 0.6f + Mathf.Sign(Mathf.Sin(harmonicPhase)) * 0.18f;
            float noise = ((float)rng.NextDouble() * 2f - 1f) * 0.25f * Mathf.Exp(-t * 14f);
            data[i] = (tone + noise) * envelope * 0.8f;
        }
        var clip = AudioClip.Create("JI_LaserShot", count, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    public static AudioClip DistressBeep()
    {
        // 33075 samples give 0.75 seconds, split into three 0.25-second beep slots.
        int count = 33075;
        var data = new float[count];
        var rng = new System.Random(11);
        float phase = 0f;
        for (int i = 0; i < count; i++)
        {
            float time = i / (float)Rate;
            int beep = (int)(time / 0.25f);
            float within = time - beep * 0.25f;
            // Each slot sounds for its first 0.14 s, with 2.5 ms ramps in and out. The rest of the
            // slot is silent apart from noise.
            float gate = within < 0.14f ? Mathf.Clamp01(within * 400f) * Mathf.Clamp01((0.14f - within) * 400f) : 0f;
            // The third beep is pitched lower than the first two.
            float freq = beep == 2 ? 1180f : 1560f;
            phase += 2f * Mathf.PI * freq / Rate;
            float tone = Mathf.Sign(Mathf.Sin(phase)) * 0.35f + Mathf.Sin(phase) * 0.35f;
            float noise = ((float)rng.NextDouble() * 2f - 1f) * 0.12f;
            // Between beeps the noise stays at 0.3 of its level, and it rises during them.
            data[i] = tone * gate + noise * (0.3f + gate);
        }
        var clip = AudioClip.Create("JI_DistressBeep", count, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    public static AudioClip EmptyClick()
    {
        // 5292 samples last 0.12 seconds, and the steep exponential decay leaves a short click.
        int count = 5292;
        var data = new float[count];
        var rng = new System.Random(3);
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / count;
            data[i] = (((float)rng.NextDouble() * 2f - 1f) * 0.5f + Mathf.Sin(i * 0.35f) * 0.5f) * Mathf.Exp(-t * 30f);
        }
        var clip = AudioClip.Create("JI_EmptyClick", count, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
