/*
 * Builds, once and lazily, a screen-overlay panel that plays the black-box recording and animates
 * a level meter, a progress bar, a time readout and a blinking record light. Play builds the panel
 * if needed, shows it and passes the clip and start offset to the HudDriver component. From then
 * on HudDriver owns the playback state and redraws the panel every frame, while Stop halts the
 * audio and hides the panel. The static root and driver fields are shared by all calls and are set
 * together in Build, so driver is non-null whenever root is. Once elapsed time reaches the clip
 * length, the panel fades itself out.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JupiterIncident;

/// <summary>
/// On-screen playback panel for the black box. The audio plays out of an AudioSource on an overlay canvas.
/// </summary>
public static class BlackBoxHud
{
    private static GameObject root;
    private static HudDriver driver;

    /// <summary>
    /// Negative offsets are clamped to zero here, and Begin clamps the upper end to the clip
    /// length. If the recording has not finished loading, the clip is null, so the panel runs for a
    /// fixed 58 seconds with no sound.
    /// </summary>
    public static void Play(float offsetSeconds)
    {
        Build();
        root.SetActive(true);
        driver.Begin(ModAssets.BlackBoxRecording, Mathf.Max(0f, offsetSeconds));
    }

    public static void Stop()
    {
        // Before the first Play nothing has been built, so there is nothing to stop.
        if (root == null) return;
        driver.End();
        root.SetActive(false);
    }

    private static void Build()
    {
        // The hierarchy and its components are created only on the first call and reused
        // afterwards.
        if (root != null) return;

        root = new GameObject("JI_BlackBoxHud");
        // Keeps the panel alive across scene loads so the static references stay valid.
        Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 60;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        var src = root.AddComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.playOnAwake = false;
        src.volume = 1f;
        // route through the HUD's UI audio mixer group
        if (HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
            src.outputAudioMixerGroup = HUDManager.Instance.UIAudio.outputAudioMixerGroup;
        // The two filters keep roughly the 280 Hz to 5200 Hz band, and the distortion adds a
        // slight grit to the recording.
        var hp = root.AddComponent<AudioHighPassFilter>(); hp.cutoffFrequency = 280f;
        var lp = root.AddComponent<AudioLowPassFilter>(); lp.cutoffFrequency = 5200f;
        var dist = root.AddComponent<AudioDistortionFilter>(); dist.distortionLevel = 0.12f;

        // Reuses the game's chat font when it is available; otherwise Text leaves the TextMeshPro
        // default font in place.
        var font = HUDManager.Instance != null && HUDManager.Instance.chatText != null ? HUDManager.Instance.chatText.font : null;
        var amber = new Color(1f, 0.52f, 0.1f);

        // The frame is anchored and pivoted at the top-right corner, inset 28 units. The panel
        // inside is 4 units smaller and offset by 2, which leaves a 2-unit amber border.
        var frame = Rect("Frame", root.transform, new Vector2(1f, 1f), new Vector2(-28f, -28f), new Vector2(434f, 132f));
        frame.gameObject.AddComponent<Image>().color = new Color(1f, 0.52f, 0.1f, 0.7f);
        var panel = Rect("Panel", frame, new Vector2(1f, 1f), new Vector2(-2f, -2f), new Vector2(430f, 128f));
        panel.gameObject.AddComponent<Image>().color = new Color(0.01f, 0.012f, 0.01f, 1f);

        var rec = Rect("Rec", panel, new Vector2(0f, 1f), new Vector2(18f, -18f), new Vector2(14f, 14f)).gameObject.AddComponent<Image>();
        rec.color = new Color(1f, 0.1f, 0.05f);
        Text("Title", panel, font, "MISSION RECORDER PLAYBACK", 20, amber, new Vector2(40f, -8f), new Vector2(380f, 26f));
        Text("Sub", panel, font, "JUPITER-2011 // CREW AUDIO LOG", 13, new Color(1f, 0.7f, 0.4f, 0.8f), new Vector2(40f, -32f), new Vector2(380f, 18f));
        // This is placeholder text that HudDriver overwrites every frame.
        var time = Text("Time", panel, font, "00:00 / 00:58", 14, amber, new Vector2(300f, -94f), new Vector2(120f, 20f));
        time.alignment = TextAlignmentOptions.Right;

        var bars = new RectTransform[32];
        for (int i = 0; i < 32; i++)
        {
            // Bars are 9 units apart starting at x = 18, so bar 31 sits at 297. The bottom pivot
            // makes the height set by HudDriver grow upward from y = -84.
            var b = Rect("Bar" + i, panel, new Vector2(0f, 1f), new Vector2(18f + i * 9f, -84f), new Vector2(6f, 4f));
            b.pivot = new Vector2(0.5f, 0f);
            b.gameObject.AddComponent<Image>().color = amber;
            bars[i] = b;
        }

        var track = Rect("Track", panel, new Vector2(0f, 1f), new Vector2(18f, -112f), new Vector2(270f, 6f));
        track.gameObject.AddComponent<Image>().color = new Color(1f, 0.52f, 0.1f, 0.25f);
        // Starts at zero width, and HudDriver widens it to at most the 270-unit width of the
        // track.
        var fill = Rect("Fill", track, new Vector2(0f, 1f), Vector2.zero, new Vector2(0f, 6f));
        fill.gameObject.AddComponent<Image>().color = amber;

        driver = root.AddComponent<HudDriver>();
        driver.audio = src;
        driver.bars = bars;
        driver.fill = fill;
        driver.time = time;
        driver.rec = rec;
        driver.group = frame.gameObject.AddComponent<CanvasGroup>();
        // Hidden until Play activates it, so HudDriver.Update does not run while idle.
        root.SetActive(false);
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        // Only the top-right anchor gets a top-right pivot; every other anchor gets a top-left
        // pivot. Positions are therefore offsets from that corner, with negative y going down.
        rt.pivot = anchor == new Vector2(1f, 1f) ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, string s, float size, Color c, Vector2 pos, Vector2 box)
    {
        var t = Rect(name, parent, new Vector2(0f, 1f), pos, box).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.text = s;
        t.fontSize = size;
        t.color = c;
        t.enableWordWrapping = false;
        t.alignment = TextAlignmentOptions.Left;
        return t;
    }

    /// <summary>
    /// Holds the playback state and redraws the panel every frame while the root is active. Build
    /// fills in the public references before Begin is first called.
    /// </summary>
    public class HudDriver : MonoBehaviour
    {
        public AudioSource audio;
        public RectTransform[] bars;
        public RectTransform fill;
        public TextMeshProUGUI time;
        public Image rec;
        public CanvasGroup group;

        private float length = 58f;
        private float elapsed;
        /// <summary>
        /// A negative value means no fade is running; otherwise it counts down the remaining
        /// seconds of a 1.5-second fade.
        /// </summary>
        private float fadeOut = -1f;
        /// <summary>
        /// Output buffer for GetOutputData, whose 256 length sets how many recent samples the level
        /// averages over.
        /// </summary>
        private readonly float[] samples = new float[256];
        /// <summary>
        /// Smoothed bar heights, of which only the first bars.Length entries are used.
        /// </summary>
        private readonly float[] levels = new float[64];

        public void Begin(AudioClip clip, float offset)
        {
            length = clip != null ? clip.length : 58f;
            // An offset past the end sets elapsed to the length, so the next Update starts the
            // fade straight away.
            elapsed = Mathf.Min(offset, length);
            fadeOut = -1f;
            group.alpha = 1f;
            if (clip != null)
            {
                audio.clip = clip;
                // Keeps the seek position 0.05 s short of the clip end.
                audio.time = Mathf.Min(elapsed, clip.length - 0.05f);
                audio.Play();
            }
        }

        public void End()
        {
            if (audio != null) audio.Stop();
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            // Starts the fade once, when elapsed first reaches the length. Later frames skip this
            // because fadeOut is no longer negative.
            if (elapsed >= length && fadeOut < 0f) fadeOut = 1.5f;
            if (fadeOut >= 0f)
            {
                fadeOut -= Time.deltaTime;
                group.alpha = Mathf.Clamp01(fadeOut / 1.5f);
                // Deactivating the root stops Update, and the next Begin resets fadeOut and alpha.
                if (fadeOut <= 0f) { gameObject.SetActive(false); return; }
            }

            float level = 0.05f;
            if (audio.isPlaying)
            {
                audio.GetOutputData(samples, 0);
                float sum = 0f;
                for (int i = 0; i < samples.Length; i++) sum += samples[i] * samples[i];
                // Root mean square of the channel-0 output samples; when no audio plays, the level
                // stays at 0.05.
                level = Mathf.Sqrt(sum / samples.Length);
            }
            for (int i = 0; i < bars.Length; i++)
            {
                // Perlin noise varies each bar's share of the level over time, and the clamped
                // result maps to a height of 3 to 43 units. With the idle level 0.05 and noise
                // 0.5, 0.05 × 18 × 0.9 = 0.81, which gives 0.81 × 40 + 3 = 35.4.
                float target = Mathf.Clamp01(level * 18f * (0.4f + Mathf.PerlinNoise(i * 0.37f, Time.time * 7f))) * 40f + 3f;
                // Eases each bar toward its target. Mathf.Lerp clamps the factor, so when a frame
                // takes longer than 1/18 s the bars jump straight to the target.
                levels[i] = Mathf.Lerp(levels[i], target, Time.deltaTime * 18f);
                bars[i].sizeDelta = new Vector2(6f, levels[i]);
            }
            float pct = Mathf.Clamp01(elapsed / length);
            fill.sizeDelta = new Vector2(270f * pct, 6f);
            time.text = $"{Fmt(elapsed)} / {Fmt(length)}";
            // Lit for the first 0.6 s of every second.
            rec.enabled = (Time.time % 1f) < 0.6f;
        }

        private static string Fmt(float s)
        {
            s = Mathf.Max(0f, s);
            // Minutes and whole seconds, both two digits: 75.4 gives "01:15".
            return $"{(int)(s / 60f):00}:{(int)(s % 60f):00}";
        }
    }
}
