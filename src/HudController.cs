/*
 * Builds and maintains a small text overlay under the game's HUD canvas. The overlay is a
 * safe-area rect that holds a panel, which sizes itself to fit, and three TextMeshPro rows stacked
 * vertically. Apply is the per-update entry point. It records the requested visibility, creates or
 * re-parents the hierarchy, and then runs every update step. If any step changed size or layout,
 * it asks for a layout rebuild. Font and material are borrowed from a game text element, and an
 * owned copy of the material gets an outline and an underlay shadow. SetVisible adds an external
 * gate, and Cleanup destroys the objects and restores the first-run sentinels.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakFogDistance;

/// <summary>
/// Immutable bundle of placement, sizing and tone colors passed to HudController.Apply on each
/// call. Non-finite offsets, scale or font size are replaced there, so any value is accepted here.
/// </summary>
internal readonly struct HudVisualSettings
{
    internal HudVisualSettings(
        HudAnchor anchor,
        float offsetX,
        float offsetY,
        float scale,
        float fontSize,
        float outlineWidth,
        Color neutralColor,
        Color safeColor,
        Color warningColor,
        Color dangerColor,
        Color mutedColor,
        Color fireColor)
    {
        Anchor = anchor;
        OffsetX = offsetX;
        OffsetY = offsetY;
        Scale = scale;
        FontSize = fontSize;
        OutlineWidth = outlineWidth;
        NeutralColor = neutralColor;
        SafeColor = safeColor;
        WarningColor = warningColor;
        DangerColor = dangerColor;
        MutedColor = mutedColor;
        FireColor = fireColor;
    }

    internal HudAnchor Anchor { get; }

    internal float OffsetX { get; }

    internal float OffsetY { get; }

    internal float Scale { get; }

    internal float FontSize { get; }

    internal float OutlineWidth { get; }

    internal Color NeutralColor { get; }

    internal Color SafeColor { get; }

    internal Color WarningColor { get; }

    internal Color DangerColor { get; }

    internal Color MutedColor { get; }

    internal Color FireColor { get; }

    /// <summary>
    /// Places the panel top-left, 18 units in from each edge, at scale 1 with a font size of 20.
    /// Neutral and Safe share one near-white, so on the text rows those two tones look alike.
    /// </summary>
    internal static HudVisualSettings Default =>
        new(
            HudAnchor.TopLeft,
            18.0f,
            18.0f,
            1.0f,
            20.0f,
            0.22f,
            new Color(0.95f, 0.96f, 0.97f, 1.0f),
            new Color(0.95f, 0.96f, 0.97f, 1.0f),
            new Color(1.0f, 0.72f, 0.2f, 1.0f),
            new Color(1.0f, 0.28f, 0.22f, 1.0f),
            new Color(0.72f, 0.74f, 0.78f, 1.0f),
            new Color(1.0f, 0.78f, 0.3f, 1.0f));
}

internal static class HudController
{
    /// <summary>
    /// The minimums are floors applied by SanitizePositive. Padding and spacing feed the vertical
    /// layout created in CreateHierarchy.
    /// </summary>
    private const float MinimumScale = 0.1f;
    private const float MinimumFontSize = 8.0f;
    private const int HorizontalPadding = 0;
    private const int VerticalPadding = 0;
    private const float RowSpacing = 1.0f;
    /// <summary>
    /// These are the TextMeshPro shader keywords that switch the underlay pass on and select its
    /// inner variant.
    /// </summary>
    private const string UnderlayKeyword = "UNDERLAY_ON";
    private const string InnerUnderlayKeyword = "UNDERLAY_INNER";
    /// <summary>
    /// The underlay property IDs are resolved once, so ApplyShadow avoids string lookups on every
    /// write.
    /// </summary>
    private static readonly int UnderlayColorId = Shader.PropertyToID("_UnderlayColor");
    private static readonly int UnderlayOffsetXId = Shader.PropertyToID("_UnderlayOffsetX");
    private static readonly int UnderlayOffsetYId = Shader.PropertyToID("_UnderlayOffsetY");
    private static readonly int UnderlayDilateId = Shader.PropertyToID("_UnderlayDilate");
    private static readonly int UnderlaySoftnessId = Shader.PropertyToID("_UnderlaySoftness");

    /// <summary>
    /// The canvas the overlay is parented to, or null when no HUD canvas was found; null forces the
    /// overlay hidden.
    /// </summary>
    private static Canvas? attachedCanvas;
    private static RectTransform? safeAreaRect;
    private static RectTransform? panelRect;
    private static VerticalLayoutGroup? verticalLayout;
    private static TextMeshProUGUI? primaryRow;
    private static TextMeshProUGUI? secondaryRow;
    private static TextMeshProUGUI? fireRow;
    /// <summary>
    /// The last font and shared material taken from game text. They are compared by reference so
    /// the material copy is rebuilt only when either one changes.
    /// </summary>
    private static TMP_FontAsset? sourceFont;
    private static Material? sourceMaterial;
    /// <summary>
    /// A private copy of sourceMaterial owned by this class. It is destroyed whenever it is
    /// replaced or cleaned up.
    /// </summary>
    private static Material? hudMaterial;
    /// <summary>
    /// The NaN sentinel can never equal the clamped, finite width, so effects are always applied to
    /// a fresh material.
    /// </summary>
    private static float appliedOutlineWidth = float.NaN;
    /// <summary>
    /// Three independent visibility inputs; ApplyVisibility requires all of them plus an attached
    /// canvas.
    /// </summary>
    private static bool presentationVisible;
    private static bool externallyVisible;
    private static bool hasVisibleRow;
    /// <summary>
    /// The -1 sizes cannot match a real Screen.width, so the first safe-area check after creation,
    /// re-parenting or cleanup always recomputes.
    /// </summary>
    private static int lastScreenWidth = -1;
    private static int lastScreenHeight = -1;
    private static Rect lastSafeArea = new(float.NaN, float.NaN, float.NaN, float.NaN);

    internal static void Apply(HudPresentation presentation, HudVisualSettings settings)
    {
        // This is stored before the canvas check, so a later SetVisible uses the latest request
        // even when the hierarchy is missing.
        presentationVisible = presentation.Visible;

        // When no HUD canvas exists, EnsureHierarchy hides the overlay and nothing else is updated
        // this call.
        if (!EnsureHierarchy(GetHudCanvas()))
        {
            return;
        }

        bool hasPrimary = !string.IsNullOrEmpty(presentation.PrimaryText);
        bool hasSecondary = !string.IsNullOrEmpty(presentation.SecondaryText);
        bool hasFire = !string.IsNullOrEmpty(presentation.FireText);
        // Non-short-circuit | makes every step run even after an earlier one reports a change.
        // ApplyGameTextStyle runs before ApplyTextEffects so a newly copied material gets its
        // outline and shadow in the same call.
        bool geometryChanged = UpdateSafeAreaIfNeeded()
            | ApplyVisualSettings(settings, hasPrimary, hasSecondary)
            | ApplyGameTextStyle()
            | ApplyTextEffects(settings.OutlineWidth)
            | ApplyRow(primaryRow!, presentation.PrimaryText, presentation.PrimaryTone, settings, false)
            | ApplyRow(secondaryRow!, presentation.SecondaryText, presentation.SecondaryTone, settings, false)
            | ApplyRow(fireRow!, presentation.FireText, presentation.FireTone, settings, true);
        hasVisibleRow = hasPrimary || hasSecondary || hasFire;

        ApplyVisibility();
        // A rebuild is requested only when size, alignment, anchors, text or row activity changed.
        // Color-only changes skip it.
        if (geometryChanged && panelRect != null)
        {
            LayoutRebuilder.MarkLayoutForRebuild(panelRect);
        }
    }

    /// <summary>
    /// This is independent of Apply: the overlay shows only when this flag and the last
    /// presentation both allow it.
    /// </summary>
    internal static void SetVisible(bool visible)
    {
        externallyVisible = visible;
        ApplyVisibility();
    }

    /// <summary>
    /// The object is deactivated first because Destroy takes effect later in the frame. Destroying
    /// the safe area also removes the panel and rows beneath it.
    /// </summary>
    internal static void Cleanup()
    {
        if (safeAreaRect != null)
        {
            safeAreaRect.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(safeAreaRect.gameObject);
        }
        if (hudMaterial != null)
        {
            UnityEngine.Object.Destroy(hudMaterial);
        }

        attachedCanvas = null;
        safeAreaRect = null;
        panelRect = null;
        verticalLayout = null;
        primaryRow = null;
        secondaryRow = null;
        fireRow = null;
        sourceFont = null;
        sourceMaterial = null;
        hudMaterial = null;
        lastScreenWidth = -1;
        lastScreenHeight = -1;
        lastSafeArea = new(float.NaN, float.NaN, float.NaN, float.NaN);
        presentationVisible = false;
        externallyVisible = false;
        hasVisibleRow = false;
    }

    /// <summary>
    /// Unity's overloaded null check also treats a destroyed manager or canvas as missing.
    /// </summary>
    private static Canvas? GetHudCanvas()
    {
        GUIManager? guiManager = GUIManager.instance;
        if (guiManager == null || guiManager.hudCanvas == null)
        {
            return null;
        }

        return guiManager.hudCanvas;
    }

    /// <summary>
    /// Returns true when a complete hierarchy is parented to the target canvas. If any piece was
    /// destroyed, for example with its scene, the whole tree is rebuilt rather than patched.
    /// </summary>
    private static bool EnsureHierarchy(Canvas? targetCanvas)
    {
        if (targetCanvas == null)
        {
            if (safeAreaRect != null && safeAreaRect.gameObject.activeSelf)
            {
                safeAreaRect.gameObject.SetActive(false);
            }

            attachedCanvas = null;
            return false;
        }

        if (safeAreaRect == null ||
            panelRect == null ||
            verticalLayout == null ||
            primaryRow == null ||
            secondaryRow == null ||
            fireRow == null)
        {
            CreateHierarchy(targetCanvas);
        }

        if (safeAreaRect == null)
        {
            return false;
        }

        // The parent is checked as well, so the overlay is moved back if something else
        // re-parented it. Resetting the cached screen size forces the safe-area anchors to be
        // recomputed for the new canvas.
        if (attachedCanvas != targetCanvas ||
            safeAreaRect.parent != targetCanvas.transform)
        {
            safeAreaRect.SetParent(targetCanvas.transform, false);
            safeAreaRect.SetAsLastSibling();
            SetLayerRecursively(safeAreaRect, targetCanvas.gameObject.layer);
            attachedCanvas = targetCanvas;
            lastScreenWidth = -1;
            lastScreenHeight = -1;
        }

        return true;
    }

    /// <summary>
    /// Any previous tree and material copy are discarded first. Clearing sourceFont and
    /// sourceMaterial makes the next ApplyGameTextStyle assign a font and a fresh material to the
    /// new rows.
    /// </summary>
    private static void CreateHierarchy(Canvas targetCanvas)
    {
        if (safeAreaRect != null)
        {
            safeAreaRect.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(safeAreaRect.gameObject);
        }
        if (hudMaterial != null)
        {
            UnityEngine.Object.Destroy(hudMaterial);
            hudMaterial = null;
        }

        var safeAreaObject = new GameObject(
            "FogDistanceSafeArea",
            typeof(RectTransform));
        safeAreaRect = safeAreaObject.transform as RectTransform;
        safeAreaRect!.SetParent(targetCanvas.transform, false);
        // The safe area starts stretched over the whole canvas until UpdateSafeAreaIfNeeded
        // narrows it.
        safeAreaRect.anchorMin = Vector2.zero;
        safeAreaRect.anchorMax = Vector2.one;
        safeAreaRect.offsetMin = Vector2.zero;
        safeAreaRect.offsetMax = Vector2.zero;
        safeAreaRect.SetAsLastSibling();

        var panelObject = new GameObject(
            "FogDistancePanel",
            typeof(RectTransform),
            typeof(VerticalLayoutGroup),
            typeof(ContentSizeFitter));
        panelRect = panelObject.transform as RectTransform;
        panelRect!.SetParent(safeAreaRect, false);
        panelRect.sizeDelta = Vector2.zero;

        verticalLayout = panelObject.GetComponent<VerticalLayoutGroup>();
        verticalLayout.padding = new RectOffset(
            HorizontalPadding,
            HorizontalPadding,
            VerticalPadding,
            VerticalPadding);
        verticalLayout.spacing = RowSpacing;
        // Children take their preferred size without expanding. With the PreferredSize fitter, the
        // panel shrinks to the widest row and the summed row heights.
        verticalLayout.childControlWidth = true;
        verticalLayout.childControlHeight = true;
        verticalLayout.childForceExpandWidth = false;
        verticalLayout.childForceExpandHeight = false;

        ContentSizeFitter fitter = panelObject.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        primaryRow = CreateRow("PrimaryText", panelRect);
        secondaryRow = CreateRow("SecondaryText", panelRect);
        fireRow = CreateRow("FireText", panelRect);
        attachedCanvas = targetCanvas;
        SetLayerRecursively(safeAreaRect, targetCanvas.gameObject.layer);

        lastScreenWidth = -1;
        lastScreenHeight = -1;
        sourceFont = null;
        sourceMaterial = null;
        hasVisibleRow = false;
        // The overlay starts inactive; only ApplyVisibility turns it on.
        safeAreaObject.SetActive(false);
    }

    /// <summary>
    /// Rows ignore raycasts and rich text, and they neither wrap nor clip, so each row widens to
    /// fit its text. A row stays inactive until ApplyRow gives it text.
    /// </summary>
    private static TextMeshProUGUI CreateRow(string name, Transform parent)
    {
        var rowObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        rowObject.transform.SetParent(parent, false);
        var row = rowObject.GetComponent<TextMeshProUGUI>();
        row.raycastTarget = false;
        row.enableAutoSizing = false;
        row.textWrappingMode = TextWrappingModes.NoWrap;
        row.overflowMode = TextOverflowModes.Overflow;
        row.fontStyle = FontStyles.Bold;
        row.richText = false;
        row.extraPadding = true;
        row.text = string.Empty;
        rowObject.SetActive(false);
        return row;
    }

    /// <summary>
    /// Converts Screen.safeArea from pixels into normalized anchors. For example, a 2400x1080
    /// screen with a safe area spanning x 132 to 2268 gives anchorMin (0.055, 0) and anchorMax
    /// (0.945, 1). The cache is updated before validation, so an invalid size is not reprocessed
    /// every call.
    /// </summary>
    private static bool UpdateSafeAreaIfNeeded()
    {
        if (safeAreaRect == null)
        {
            return false;
        }

        int screenWidth = Screen.width;
        int screenHeight = Screen.height;
        Rect safeArea = Screen.safeArea;
        if (screenWidth == lastScreenWidth &&
            screenHeight == lastScreenHeight &&
            safeArea == lastSafeArea)
        {
            return false;
        }

        lastScreenWidth = screenWidth;
        lastScreenHeight = screenHeight;
        lastSafeArea = safeArea;

        // A zero or negative screen size, or an empty safe area, falls back to the full canvas and
        // avoids dividing by zero.
        if (screenWidth <= 0 ||
            screenHeight <= 0 ||
            safeArea.width <= 0.0f ||
            safeArea.height <= 0.0f)
        {
            safeAreaRect.anchorMin = Vector2.zero;
            safeAreaRect.anchorMax = Vector2.one;
        }
        else
        {
            safeAreaRect.anchorMin = new Vector2(
                Mathf.Clamp01(safeArea.xMin / screenWidth),
                Mathf.Clamp01(safeArea.yMin / screenHeight));
            safeAreaRect.anchorMax = new Vector2(
                Mathf.Clamp01(safeArea.xMax / screenWidth),
                Mathf.Clamp01(safeArea.yMax / screenHeight));
        }

        safeAreaRect.offsetMin = Vector2.zero;
        safeAreaRect.offsetMax = Vector2.zero;
        return true;
    }

    /// <summary>
    /// Reports a change only for anchor, pivot, child alignment or row typography. Anchored
    /// position and scale are written when they differ but do not count toward the result.
    /// </summary>
    private static bool ApplyVisualSettings(
        HudVisualSettings settings,
        bool primaryVisible,
        bool secondaryVisible)
    {
        if (panelRect == null ||
            verticalLayout == null ||
            primaryRow == null ||
            secondaryRow == null ||
            fireRow == null)
        {
            return false;
        }

        bool changed = false;
        // The same point is used for anchors and pivot, so the panel grows away from the chosen
        // corner or edge.
        Vector2 anchor = ResolveAnchor(settings.Anchor);
        if (panelRect.anchorMin != anchor ||
            panelRect.anchorMax != anchor ||
            panelRect.pivot != anchor)
        {
            panelRect.anchorMin = anchor;
            panelRect.anchorMax = anchor;
            panelRect.pivot = anchor;
            changed = true;
        }

        Vector2 anchoredPosition = ResolveAnchoredPosition(settings);
        if (panelRect.anchoredPosition != anchoredPosition)
        {
            panelRect.anchoredPosition = anchoredPosition;
        }

        // A non-finite scale becomes 1, and a scale of 0.05 is raised to 0.1.
        float scale = SanitizePositive(settings.Scale, 1.0f, MinimumScale);
        Vector3 scaleVector = new(scale, scale, 1.0f);
        if (panelRect.localScale != scaleVector)
        {
            panelRect.localScale = scaleVector;
        }

        TextAnchor layoutAlignment = ResolveLayoutAlignment(settings.Anchor);
        if (verticalLayout.childAlignment != layoutAlignment)
        {
            verticalLayout.childAlignment = layoutAlignment;
            changed = true;
        }

        TextAlignmentOptions textAlignment = ResolveTextAlignment(settings.Anchor);
        // For example, a size of 20 gives a secondary row of 16.8 when a primary row is shown and
        // a fire row of 18 when either row above is shown. A row shown alone uses the full size. A
        // non-finite size becomes 20, and a size of 5 becomes 8.
        float primaryFontSize = SanitizePositive(settings.FontSize, 20.0f, MinimumFontSize);
        changed |= ApplyRowTypography(primaryRow, primaryFontSize, textAlignment);
        changed |= ApplyRowTypography(
            secondaryRow,
            primaryVisible ? primaryFontSize * 0.84f : primaryFontSize,
            textAlignment);
        changed |= ApplyRowTypography(
            fireRow,
            primaryVisible || secondaryVisible
                ? primaryFontSize * 0.90f
                : primaryFontSize,
            textAlignment);
        return changed;
    }

    /// <summary>
    /// Reuses the font and material of an on-screen game label. If no source with a font is found,
    /// the rows keep their current font and the result is false.
    /// </summary>
    private static bool ApplyGameTextStyle()
    {
        if (primaryRow == null ||
            secondaryRow == null ||
            fireRow == null)
        {
            return false;
        }

        TextMeshProUGUI? source = FindGameTextSource();
        if (source == null || source.font == null)
        {
            return false;
        }

        TMP_FontAsset font = source.font;
        Material? material = source.fontSharedMaterial;
        if (sourceFont == font && sourceMaterial == material)
        {
            return false;
        }

        sourceFont = font;
        sourceMaterial = material;
        primaryRow.font = font;
        secondaryRow.font = font;
        fireRow.font = font;
        ReplaceHudMaterial(material);
        return true;
    }

    /// <summary>
    /// Prefers the interact-name label and falls back to the main item prompt. Each one counts only
    /// if it has a font.
    /// </summary>
    private static TextMeshProUGUI? FindGameTextSource()
    {
        GUIManager? guiManager = GUIManager.instance;
        if (guiManager == null)
        {
            return null;
        }

        TextMeshProUGUI? interactName = guiManager.interactNameText;
        if (interactName != null && interactName.font != null)
        {
            return interactName;
        }

        TextMeshProUGUI? itemPrompt = guiManager.itemPromptMain;
        return itemPrompt != null && itemPrompt.font != null ? itemPrompt : null;
    }

    /// <summary>
    /// The rows are given a copy so that outline and underlay edits leave the game's shared
    /// material untouched. The new material is assigned before the old one is destroyed, and the
    /// NaN reset makes ApplyTextEffects style the new copy.
    /// </summary>
    private static void ReplaceHudMaterial(Material? template)
    {
        Material? previous = hudMaterial;
        hudMaterial = template == null ? null : new Material(template);
        appliedOutlineWidth = float.NaN;
        if (hudMaterial != null)
        {
            hudMaterial.name = "FogDistance HUD Material";
        }

        if (primaryRow != null)
        {
            primaryRow.fontSharedMaterial = hudMaterial;
        }

        if (secondaryRow != null)
        {
            secondaryRow.fontSharedMaterial = hudMaterial;
        }

        if (fireRow != null)
        {
            fireRow.fontSharedMaterial = hudMaterial;
        }

        if (previous != null)
        {
            UnityEngine.Object.Destroy(previous);
        }
    }

    /// <summary>
    /// Each property is checked with HasProperty because the borrowed shader may lack it. Values
    /// are written only when they differ, and the outline color is always near-opaque black.
    /// </summary>
    private static void ApplyOutline(float requestedWidth)
    {
        if (hudMaterial == null)
        {
            return;
        }

        float width = Mathf.Clamp01(float.IsFinite(requestedWidth) ? requestedWidth : 0.0f);
        if (hudMaterial.HasProperty(ShaderUtilities.ID_OutlineWidth) &&
            !Mathf.Approximately(hudMaterial.GetFloat(ShaderUtilities.ID_OutlineWidth), width))
        {
            hudMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
        }

        var outlineColor = new Color(0.0f, 0.0f, 0.0f, 0.96f);
        if (hudMaterial.HasProperty(ShaderUtilities.ID_OutlineColor) &&
            hudMaterial.GetColor(ShaderUtilities.ID_OutlineColor) != outlineColor)
        {
            hudMaterial.SetColor(ShaderUtilities.ID_OutlineColor, outlineColor);
        }
    }

    /// <summary>
    /// Runs only when a material exists and the clamped width differs from the last one applied.
    /// For example, the default 0.22 is applied once against the NaN sentinel and then skipped; 1.5
    /// clamps to 1 and NaN becomes 0. Mesh padding is recomputed because the outline and shadow
    /// change how far glyphs extend.
    /// </summary>
    private static bool ApplyTextEffects(float requestedOutlineWidth)
    {
        float width = Mathf.Clamp01(
            float.IsFinite(requestedOutlineWidth) ? requestedOutlineWidth : 0.0f);
        if (hudMaterial == null || appliedOutlineWidth.Equals(width))
        {
            return false;
        }

        ApplyOutline(width);
        ApplyShadow();
        RefreshPadding(primaryRow);
        RefreshPadding(secondaryRow);
        RefreshPadding(fireRow);
        appliedOutlineWidth = width;
        return true;
    }

    private static void RefreshPadding(TextMeshProUGUI? row)
    {
        if (row != null)
        {
            row.UpdateMeshPadding();
            row.SetVerticesDirty();
        }
    }

    /// <summary>
    /// Does nothing unless the shader exposes all five underlay properties. It turns on the outer
    /// underlay, turns off the inner variant, and draws a soft dark shadow offset right and down.
    /// </summary>
    private static void ApplyShadow()
    {
        if (hudMaterial == null ||
            !hudMaterial.HasProperty(UnderlayColorId) ||
            !hudMaterial.HasProperty(UnderlayOffsetXId) ||
            !hudMaterial.HasProperty(UnderlayOffsetYId) ||
            !hudMaterial.HasProperty(UnderlayDilateId) ||
            !hudMaterial.HasProperty(UnderlaySoftnessId))
        {
            return;
        }

        if (!hudMaterial.IsKeywordEnabled(UnderlayKeyword))
        {
            hudMaterial.EnableKeyword(UnderlayKeyword);
        }
        if (hudMaterial.IsKeywordEnabled(InnerUnderlayKeyword))
        {
            hudMaterial.DisableKeyword(InnerUnderlayKeyword);
        }

        SetMaterialColor(UnderlayColorId, new Color(0.0f, 0.0f, 0.0f, 0.68f));
        SetMaterialFloat(UnderlayOffsetXId, 0.3f);
        SetMaterialFloat(UnderlayOffsetYId, -0.3f);
        SetMaterialFloat(UnderlayDilateId, 0.06f);
        SetMaterialFloat(UnderlaySoftnessId, 0.22f);
    }

    /// <summary>
    /// Writes only when the value differs; SetMaterialFloat below uses an approximate comparison.
    /// </summary>
    private static void SetMaterialColor(int propertyId, Color value)
    {
        if (hudMaterial != null && hudMaterial.GetColor(propertyId) != value)
        {
            hudMaterial.SetColor(propertyId, value);
        }
    }

    private static void SetMaterialFloat(int propertyId, float value)
    {
        if (hudMaterial != null && !Mathf.Approximately(hudMaterial.GetFloat(propertyId), value))
        {
            hudMaterial.SetFloat(propertyId, value);
        }
    }

    /// <summary>
    /// Returns true when size or alignment changed, because either one changes the row's preferred
    /// size.
    /// </summary>
    private static bool ApplyRowTypography(
        TextMeshProUGUI row,
        float fontSize,
        TextAlignmentOptions alignment)
    {
        bool changed = false;
        if (!Mathf.Approximately(row.fontSize, fontSize))
        {
            row.fontSize = fontSize;
            changed = true;
        }

        if (row.alignment != alignment)
        {
            row.alignment = alignment;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Null text is treated as empty. A row is active exactly when its text is non-empty. A color
    /// change is applied but not reported, since it does not affect layout.
    /// </summary>
    private static bool ApplyRow(
        TextMeshProUGUI row,
        string requestedText,
        HudTone tone,
        HudVisualSettings settings,
        bool isFireRow)
    {
        string text = requestedText ?? string.Empty;
        bool changed = false;
        if (!string.Equals(row.text, text, StringComparison.Ordinal))
        {
            row.text = text;
            changed = true;
        }

        bool shouldBeActive = text.Length > 0;
        if (row.gameObject.activeSelf != shouldBeActive)
        {
            row.gameObject.SetActive(shouldBeActive);
            changed = true;
        }

        Color color = ResolveToneColor(tone, settings, isFireRow);
        if (row.color != color)
        {
            row.color = color;
        }
        return changed;
    }

    /// <summary>
    /// Only the fire row differs: Safe and any unlisted tone use FireColor there. Warning, Danger
    /// and Muted look the same on all rows.
    /// </summary>
    private static Color ResolveToneColor(
        HudTone tone,
        HudVisualSettings settings,
        bool isFireRow)
    {
        return tone switch
        {
            HudTone.Safe => isFireRow ? settings.FireColor : settings.SafeColor,
            HudTone.Warning => settings.WarningColor,
            HudTone.Danger => settings.DangerColor,
            HudTone.Muted => settings.MutedColor,
            _ => isFireRow ? settings.FireColor : settings.NeutralColor,
        };
    }

    /// <summary>
    /// Returns a normalized point within the safe area; unknown values fall back to top-left.
    /// </summary>
    private static Vector2 ResolveAnchor(HudAnchor anchor)
    {
        return anchor switch
        {
            HudAnchor.TopLeft => new Vector2(0.0f, 1.0f),
            HudAnchor.TopCenter => new Vector2(0.5f, 1.0f),
            HudAnchor.TopRight => new Vector2(1.0f, 1.0f),
            HudAnchor.MiddleLeft => new Vector2(0.0f, 0.5f),
            HudAnchor.Center => new Vector2(0.5f, 0.5f),
            HudAnchor.MiddleRight => new Vector2(1.0f, 0.5f),
            HudAnchor.BottomLeft => new Vector2(0.0f, 0.0f),
            HudAnchor.BottomCenter => new Vector2(0.5f, 0.0f),
            HudAnchor.BottomRight => new Vector2(1.0f, 0.0f),
            _ => new Vector2(0.0f, 1.0f),
        };
    }

    /// <summary>
    /// Offsets are inward distances from the anchored edge. For example, TopRight with 18 and 18
    /// gives (-18, -18), and BottomLeft gives (18, 18). Middle anchors move down for a positive
    /// OffsetY, and non-finite offsets become 0.
    /// </summary>
    private static Vector2 ResolveAnchoredPosition(HudVisualSettings settings)
    {
        float horizontal = SanitizeFinite(settings.OffsetX, 0.0f);
        float vertical = SanitizeFinite(settings.OffsetY, 0.0f);
        float x = settings.Anchor switch
        {
            HudAnchor.TopRight or
            HudAnchor.MiddleRight or
            HudAnchor.BottomRight => -horizontal,
            _ => horizontal,
        };
        float y = settings.Anchor switch
        {
            HudAnchor.BottomLeft or
            HudAnchor.BottomCenter or
            HudAnchor.BottomRight => vertical,
            _ => -vertical,
        };
        return new Vector2(x, y);
    }

    /// <summary>
    /// Only the horizontal part follows the anchor; rows always stack from the top of the panel.
    /// </summary>
    private static TextAnchor ResolveLayoutAlignment(HudAnchor anchor)
    {
        return anchor switch
        {
            HudAnchor.TopCenter or HudAnchor.Center or HudAnchor.BottomCenter => TextAnchor.UpperCenter,
            HudAnchor.TopRight or HudAnchor.MiddleRight or HudAnchor.BottomRight => TextAnchor.UpperRight,
            _ => TextAnchor.UpperLeft,
        };
    }

    private static TextAlignmentOptions ResolveTextAlignment(HudAnchor anchor)
    {
        return anchor switch
        {
            HudAnchor.TopCenter or HudAnchor.Center or HudAnchor.BottomCenter =>
                TextAlignmentOptions.Top,
            HudAnchor.TopRight or HudAnchor.MiddleRight or HudAnchor.BottomRight =>
                TextAlignmentOptions.TopRight,
            _ => TextAlignmentOptions.TopLeft,
        };
    }

    /// <summary>
    /// A non-finite value becomes the fallback, and any finite value below the minimum, including a
    /// negative one, is raised to the minimum.
    /// </summary>
    private static float SanitizePositive(float value, float fallback, float minimum)
    {
        return float.IsFinite(value) ? Mathf.Max(minimum, value) : fallback;
    }

    private static float SanitizeFinite(float value, float fallback)
    {
        return float.IsFinite(value) ? value : fallback;
    }

    /// <summary>
    /// Runs after every Apply and SetVisible and toggles the object only when its state must
    /// change.
    /// </summary>
    private static void ApplyVisibility()
    {
        if (safeAreaRect == null)
        {
            return;
        }

        bool shouldBeActive =
            presentationVisible &&
            externallyVisible &&
            hasVisibleRow &&
            attachedCanvas != null;

        if (safeAreaRect.gameObject.activeSelf != shouldBeActive)
        {
            safeAreaRect.gameObject.SetActive(shouldBeActive);
        }
    }

    /// <summary>
    /// Copies the canvas layer onto the safe area and every descendant, so all overlay objects
    /// share that layer.
    /// </summary>
    private static void SetLayerRecursively(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        for (int i = 0; i < root.childCount; i++)
        {
            SetLayerRecursively(root.GetChild(i), layer);
        }
    }
}
