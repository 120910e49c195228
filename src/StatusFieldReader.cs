/*
 * Finds a game component type by name on the rising lava's body to read the world bounds of its
 * status field and, when asked, how far the player's head is inside the nearest lit gloom safe
 * zone. Types and fields are resolved once by reflection into static handles; each instance caches
 * the body and the found component, repeating a failed search at most once per second. TryRead is
 * meant to be called every update, and a false result means no usable bounds or protection data
 * this time.
 */
namespace PeakFogDistance;

using System.Collections;
using System.Reflection;
using UnityEngine;

internal sealed class StatusFieldReader
{
    /// <summary>
    /// Either lookup yields null when the assembly has no such type, which makes TryRead return
    /// false for every call that needs it.
    /// </summary>
    private static readonly System.Type? FieldType =
        typeof(LavaRising).Assembly.GetType("Peak.StatusFieldBounds");
    private static readonly System.Type? ZoneType =
        typeof(LavaRising).Assembly.GetType("Peak.GloomSafeZone");
    private static readonly FieldInfo? SizeField = FindField(FieldType, "size");
    private static readonly FieldInfo? BoundsField = FindField(FieldType, "bounds");
    private static readonly FieldInfo? ZonesField = FindField(ZoneType, "ALL_GLOOM_SAFE_ZONES");
    private static readonly FieldInfo? LitField = FindField(ZoneType, "_isLit");
    private static readonly FieldInfo? RadiusField = FindField(ZoneType, "statusProtectionRadius");

    private Rigidbody? _body;
    private Behaviour? _field;
    private float _nextLookupAt;

    internal void Reset()
    {
        _body = null;
        _field = null;
        _nextLookupAt = 0f;
    }

    /// <summary>
    /// On failure bounds stays default and clearance stays negative infinity; a true result with
    /// negative infinity means no lit zone was found.
    /// </summary>
    internal bool TryRead(LavaRising owner, Vector3 head, bool includeGloomProtection, out Bounds bounds,
        out double protectionClearance)
    {
        bounds = default;
        protectionClearance = double.NegativeInfinity;
        if (FieldType == null || SizeField == null || BoundsField == null ||
            (includeGloomProtection && (ZonesField == null || LitField == null || RadiusField == null)))
            return false;

        // A different body invalidates the cached component and lets the search run at once.
        if (_body != owner.lava)
        {
            Reset();
            _body = owner.lava;
        }
        // Searches children, including inactive ones, then parents; a miss waits one second of
        // unscaled time, so pausing does not stall the retry.
        if (_field == null && _body != null && Time.unscaledTime >= _nextLookupAt)
        {
            _nextLookupAt = Time.unscaledTime + 1f;
            _field = _body.GetComponentInChildren(FieldType, true) as Behaviour;
            if (_field == null)
                _field = _body.GetComponentInParent(FieldType) as Behaviour;
        }
        if (_field == null || !_field.isActiveAndEnabled)
            return false;

        if (SizeField.GetValue(_field) is not Vector3 size || BoundsField.GetValue(_field) is not Bounds local)
            return false;
        // Places the center half the field's height below its transform; with position y = 100 and
        // size.y = 40 the center y becomes 80.
        local.center = _field.transform.position - Vector3.up * (size.y / 2f);
        if (!Usable(local))
            return false;
        bounds = local;
        if (!includeGloomProtection)
            return true;

        var zones = ZonesField!.GetValue(null) as IList;
        if (zones == null)
            return false;
        // Keeps only the nearest lit zone; clearance is radius minus distance, so radius 15 at
        // distance 10 gives 5, and a negative value means outside.
        float nearest = float.MaxValue;
        for (int i = 0; i < zones.Count; i++)
        {
            if (zones[i] is not Component zone || zone == null)
                continue;
            if (LitField!.GetValue(zone) is not bool lit || !lit)
                continue;
            float distance = Vector3.Distance(zone.transform.position, head);
            if (distance >= nearest)
                continue;
            // A non-finite radius on a nearer zone fails the whole read, although bounds was
            // already written.
            if (RadiusField!.GetValue(zone) is not float radius || !float.IsFinite(radius))
                return false;
            nearest = distance;
            protectionClearance = radius - distance;
        }
        return true;
    }

    private static bool Usable(Bounds bounds)
    {
        Vector3 s = bounds.size;
        Vector3 c = bounds.center;
        return s.x > 0f && s.y > 0f && s.z > 0f && float.IsFinite(s.x) && float.IsFinite(s.y) &&
               float.IsFinite(s.z) && float.IsFinite(c.x) && float.IsFinite(c.y) && float.IsFinite(c.z);
    }

    /// <summary>
    /// DeclaredOnly with a walk up BaseType finds private fields declared on base classes, which a
    /// single GetField call would miss.
    /// </summary>
    private static FieldInfo? FindField(System.Type? type, string name)
    {
        while (type != null)
        {
            FieldInfo? field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null)
                return field;
            type = type.BaseType;
        }
        return null;
    }
}
