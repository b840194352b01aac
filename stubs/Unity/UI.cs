// Stand-in for the engine's UI and TextMeshPro components: plain data the HUD code fills and the example reads.
using System;
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// This stub only stores the scaling settings and resizes nothing, while Unity's CanvasScaler
    /// scales the canvas from them.
    /// </summary>
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
    }

    public class Image : Behaviour
    {
        public Color color = Color.white;
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, outlineWidth;
        public FontStyles fontStyle;
        public Color color = Color.white;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
    }

    public class TMP_InputField : Behaviour
    {
        public string text = "";
    }
}
