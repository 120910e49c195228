// Stand-in for TextMeshPro (TMPro): a text component that holds what the plug-in sets on it (text, font,
// material, size, alignment, colour and flags), the font asset type and shader property ids. Nothing is
// drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight
    }

    public sealed class TMP_FontAsset : Object
    {
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool raycastTarget { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public bool extraPadding { get; set; }

        /// <summary>Mesh padding and vertices belong to the renderer, which does not exist here.</summary>
        public void UpdateMeshPadding()
        {
        }

        public void SetVerticesDirty()
        {
        }
    }
}
