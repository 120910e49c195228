/*
 * Samples the hazards around the local or spectated character (sphere fog, flat fog, and rising
 * lava, gloom or lost-soul fields) together with campfire burn state, and packs them into a
 * HudSnapshot on each Capture call. Capture checks the scene first. RefreshReferences then
 * re-finds hazard objects on a throttled schedule that backs off while nothing is found, and
 * clears every cache when the map segment changes. PollCampfire updates the tracked fire at a
 * fixed interval, and CaptureHazard picks one hazard by priority. Game fields are read by name
 * through reflection, and a missing field leads to an Unavailable phase or a fallback rather than
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFogDistance
{
    /// <summary>
    /// All caches, timers and the countdown estimate live on the instance between frames, so the
    /// throttles and interpolation work only when the same monitor is asked for every capture.
    /// </summary>
    internal sealed class HazardMonitor
    {
        /// <summary>
        /// The hazard lookup interval starts here and doubles after each discovery that finds
        /// nothing, capped at the maximum below: 0.5, 1, 2, 2 seconds.
        /// </summary>
        private const float InitialLookupBackoffSeconds = 0.5f;
        private const float MaximumLookupBackoffSeconds = 2f;
        /// <summary>
        /// Campfire state is re-polled at most this often, and Capture calls in between reuse the
        /// last poll.
        /// </summary>
        private const float FirePollIntervalSeconds = 0.2f;
        /// <summary>
        /// This interval also throttles retries for the rising-field damage source and renderer
        /// lookups, not only the campfire references.
        /// </summary>
        private const float CampfireReferenceLookupIntervalSeconds = 1f;
        /// <summary>
        /// Speeds within ±0.001 units per second count as stationary, and travel times at or under
        /// this value yield a speed of zero.
        /// </summary>
        private const float MinimumSpeed = 0.001f;
        /// <summary>
        /// World-space Y above which the legacy moving lava is reported as stopped; it is also the
        /// endpoint for that lava's remaining-distance figure.
        /// </summary>
        private const float LegacyLavaStopHeightUnits = 1150f;

        /// <summary>
        /// These handles are resolved once, when the type is first used, and any of them is null if
        /// the game type has no such field; TryRead then reports failure, so callers fall back
        /// instead of throwing.
        /// </summary>
        private static readonly FieldInfo FlatFogWaitingField = FindInstanceField(typeof(Fog), "waiting");
        private static readonly FieldInfo FlatFogWaitTimeField = FindInstanceField(typeof(Fog), "sinceStop");
        private static readonly FieldInfo FlatFogCurrentStopField = FindInstanceField(typeof(Fog), "currentStop");
        private static readonly FieldInfo FlatFogStopsField = FindInstanceField(typeof(Fog), "stops");
        private static readonly FieldInfo LegacyLavaMovingField = FindInstanceField(typeof(MovingLava), "timeToMove");
        private static readonly FieldInfo LavaBoundsField = FindInstanceField(typeof(Lava), "bounds");
        private static readonly FieldInfo OrbFogSphereField = FindInstanceField(typeof(OrbFogHandler), "sphere");
        private static readonly FieldInfo OrbFogOriginsField = FindInstanceField(typeof(OrbFogHandler), "origins");
        /// <summary>
        /// The next three are looked up with the same instance, public and non-public flags as
        /// FindInstanceField; only the type name and segment fields feed hazard logic.
        /// </summary>
        private static readonly FieldInfo RisingFieldTypeField =
            typeof(LavaRising).GetField("risingFieldType", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo RisingFieldRequiredSegmentField =
            typeof(LavaRising).GetField("requiredSegment", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo RisingFieldWaitForEventField =
            typeof(LavaRising).GetField("waitForEvent", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Looked up as a parameterless instance method; when it is null, ReadRisingReadyToStart
        /// yields null and non-master clients cannot start a countdown from readiness alone.
        /// </summary>
        private static readonly MethodInfo RisingFieldReadyToStartMethod =
            typeof(LavaRising).GetMethod(
                "ReadyToStart",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null,
                Type.EmptyTypes,
                null);

        private readonly ManualLogSource _log;
        private readonly StatusFieldReader _statusFieldReader = new StatusFieldReader();
        /// <summary>
        /// Keys already logged by ReportOnce. It is never cleared, not even by ResetSceneState, so
        /// each key warns at most once per monitor.
        /// </summary>
        private readonly HashSet<string> _reportedErrors = new HashSet<string>(StringComparer.Ordinal);

        private Fog _flatFog;
        private FogSphere _sphereFog;
        private OrbFogHandler _sphereFogHandler;
        private LavaRising _risingLava;
        private MovingLava _legacyRisingLava;
        /// <summary>
        /// Each owner field records which field object the cached renderer or damage source below
        /// was found for, so a new owner forces a fresh search.
        /// </summary>
        private LavaRising _risingLavaRendererOwner;
        private MovingLava _legacyLavaRendererOwner;
        private LavaRising _risingLavaDamageOwner;
        private MovingLava _legacyLavaDamageOwner;
        private Lava _risingLavaDamageSource;
        private Lava _legacyLavaDamageSource;
        private MeshRenderer _risingLavaRenderer;
        private MeshRenderer _legacyLavaRenderer;
        /// <summary>
        /// Unscaled-time deadlines before a missing renderer or damage source may be searched for
        /// again.
        /// </summary>
        private float _nextRisingRendererLookupAt;
        private float _nextLegacyRendererLookupAt;
        private float _nextRisingDamageLookupAt;
        private float _nextLegacyDamageLookupAt;
        /// <summary>
        /// Countdown interpolation state for a rising field's start wait. Unlike the other timers
        /// it is sampled with scaled Time.time.
        /// </summary>
        private LavaRising _lavaWaitOwner;
        private float _lavaWaitEstimate;
        private float _lavaWaitLastObserved;
        private float _lavaWaitLastSampleAt;
        private bool _lavaWaitInitialized;
        /// <summary>
        /// Null when there is no map handler or reading the segment failed; a change in this value
        /// clears every cache in RefreshReferences.
        /// </summary>
        private Segment? _lastSegment;
        private float _nextLookupAt;
        private float _lookupBackoffSeconds = InitialLookupBackoffSeconds;

        private Campfire _trackedCampfire;
        private Campfire _currentCampfire;
        private Campfire _previousCampfire;
        private bool _trackedCampfireWasLit;
        private bool _trackedCampfirePaused;
        /// <summary>
        /// Unscaled time until which the burned-out message is shown; 0 means no message.
        /// </summary>
        private float _campfireOutMessageUntil;
        private float _nextFirePollAt;
        private float _nextCampfireReferenceLookupAt;
        /// <summary>
        /// True once Capture has run in gameplay, so leaving gameplay resets scene state one time
        /// instead of on every call.
        /// </summary>
        private bool _wasInGameplay;

        internal HazardMonitor(ManualLogSource log)
        {
            _log = log;
            // Missing reflected members are logged once, here, rather than on each capture.
            ReportMissingCompatibilityMembers();
        }

        /// <summary>
        /// Gives an empty snapshot outside island gameplay or before a local character exists;
        /// otherwise it refreshes hazard references and the campfire poll, and then measures around
        /// the focused character.
        /// </summary>
        internal HudSnapshot Capture(float campfireOutMessageSeconds)
        {
            if (!GameHandler.IsInGameplayScene || !GameHandler.IsOnIsland)
            {
                if (_wasInGameplay)
                {
                    ResetSceneState();
                }

                return EmptySnapshot();
            }

            _wasInGameplay = true;

            Character player = Character.localCharacter;
            if (player == null)
            {
                return EmptySnapshot();
            }

            Character observed = Character.observedCharacter;
            // While spectating, distances are measured from the observed character; the
            // ghost-focus flag is set only when that character differs from the local player.
            Character focus = observed != null ? observed : player;
            bool showingLocalGhostFocus = observed != null && observed != player;
            RefreshReferences();
            // A negative duration is clamped to 0, which makes the burned-out window end at once,
            // so no message appears.
            PollCampfire(Mathf.Max(0f, campfireOutMessageSeconds));

            HazardState hazard = CaptureHazard(focus);
            FireState fire = CaptureFireState();
            return new HudSnapshot(hazard, fire, showingLocalGhostFocus);
        }

        /// <summary>
        /// Clears every cached reference, timer and estimate so the next capture starts over. The
        /// error-key set is kept, so warnings already logged stay silenced.
        /// </summary>
        internal void ResetSceneState()
        {
            _flatFog = null;
            _sphereFog = null;
            _sphereFogHandler = null;
            _risingLava = null;
            _legacyRisingLava = null;
            _risingLavaRendererOwner = null;
            _legacyLavaRendererOwner = null;
            _risingLavaDamageOwner = null;
            _legacyLavaDamageOwner = null;
            _risingLavaDamageSource = null;
            _legacyLavaDamageSource = null;
            _risingLavaRenderer = null;
            _legacyLavaRenderer = null;
            _statusFieldReader.Reset();
            ResetLavaWaitEstimate();
            _lastSegment = null;
            _nextLookupAt = 0f;
            _lookupBackoffSeconds = InitialLookupBackoffSeconds;
            ResetCampfireTracking();
            _wasInGameplay = false;
        }

        /// <summary>
        /// Keeps cached hazard objects current. It tracks segment changes, does the full, costly
        /// search only when _nextLookupAt has passed, and backs off while no hazard object is
        /// active.
        /// </summary>
        private void RefreshReferences()
        {
            MapHandler mapHandler = MapHandler.Instance;
            Segment? currentSegment = null;
            if (mapHandler != null)
            {
                try
                {
                    currentSegment = mapHandler.GetCurrentSegment();
                }
                catch (Exception exception)
                {
                    ReportOnce("map-segment", "Could not read the current PEAK segment.", exception);
                }
            }

            // Nullable comparison treats two nulls as equal, so losing the map handler twice in a
            // row does not clear the caches again. A real change drops every cached object and
            // zeroes the lookup deadline, which forces a full search right away.
            if (currentSegment != _lastSegment)
            {
                _lastSegment = currentSegment;
                _flatFog = null;
                _sphereFog = null;
                _sphereFogHandler = null;
                _risingLava = null;
                _legacyRisingLava = null;
                _risingLavaRendererOwner = null;
                _legacyLavaRendererOwner = null;
                _risingLavaDamageOwner = null;
                _legacyLavaDamageOwner = null;
                _risingLavaDamageSource = null;
                _legacyLavaDamageSource = null;
                _risingLavaRenderer = null;
                _legacyLavaRenderer = null;
                _statusFieldReader.Reset();
                ResetLavaWaitEstimate();
                _nextLookupAt = 0f;
                _lookupBackoffSeconds = InitialLookupBackoffSeconds;
                ResetCampfireTracking();
            }

            // Unscaled time keeps the lookup schedule running when the game's time scale is
            // changed or paused.
            float now = Time.unscaledTime;
            if (now < _nextLookupAt)
            {
                // Between full lookups, the map handler's own rising field is still picked up
                // cheaply, so a field that becomes active for this segment is noticed without
                // waiting out the backoff.
                if (mapHandler != null && IsActive(mapHandler.lavaRising) && IsRisingFieldForSegment(mapHandler.lavaRising, currentSegment))
                {
                    _risingLava = mapHandler.lavaRising;
                }

                return;
            }

            try
            {
                // The cached object is kept while it stays active, and a scene search runs only
                // after it is lost.
                _sphereFogHandler = ResolveActive(_sphereFogHandler, GetOrbFogHandler);
                _sphereFog = ResolveSphereFog(_sphereFogHandler, _sphereFog);

                bool resolvedSphere = IsUsableSphereFog(_sphereFogHandler, _sphereFog);
                // Flat fog is searched for only when no usable sphere fog exists; an earlier
                // flat-fog reference is left cached but is captured only after sphere fog yields
                // nothing.
                if (!resolvedSphere)
                {
                    _flatFog = ResolveActive(_flatFog, () => UnityEngine.Object.FindAnyObjectByType<Fog>());
                }

                // Rising fields matter only in the three segments that IsRisingHazardSegment
                // accepts; elsewhere their references stay untouched.
                bool usesRisingField = IsRisingHazardSegment(currentSegment);
                if (usesRisingField)
                {
                    _risingLava = ResolveRisingField(_risingLava, mapHandler, currentSegment);
                    // The MovingLava fallback is searched for only when no active LavaRising
                    // matches the segment.
                    if (!IsActive(_risingLava))
                    {
                        _legacyRisingLava = ResolveActive(
                            _legacyRisingLava,
                            () => UnityEngine.Object.FindAnyObjectByType<MovingLava>());
                    }
                }

                bool hasActiveKnownHazardObject =
                    resolvedSphere || IsActive(_flatFog)
                    || (usesRisingField && (IsActive(_risingLava) || IsActive(_legacyRisingLava)));
                // When something active was found, the next check comes in 1 second and the
                // backoff resets to 0.5. Otherwise the current backoff is used and then doubled:
                // successive empty lookups wait 0.5, 1, 2 and 2 seconds.
                _nextLookupAt = now + (hasActiveKnownHazardObject
                    ? 1f
                    : _lookupBackoffSeconds);
                _lookupBackoffSeconds = hasActiveKnownHazardObject
                    ? InitialLookupBackoffSeconds
                    : Mathf.Min(MaximumLookupBackoffSeconds, _lookupBackoffSeconds * 2f);
            }
            catch (Exception exception)
            {
                // A failing lookup follows the same doubling backoff, and its warning is logged
                // only the first time.
                ReportOnce("hazard-lookup", "PEAK hazard discovery failed; retrying with backoff.", exception);
                _nextLookupAt = now + _lookupBackoffSeconds;
                _lookupBackoffSeconds = Mathf.Min(MaximumLookupBackoffSeconds, _lookupBackoffSeconds * 2f);
            }
        }

        /// <summary>
        /// Priority order: in rising-hazard segments the LavaRising field, then the legacy
        /// MovingLava, each given a heat check; then sphere fog; then flat fog, which may itself be
        /// None. It relies on _lastSegment, which RefreshReferences set earlier in the same
        /// capture.
        /// </summary>
        private HazardState CaptureHazard(Character character)
        {
            Vector3 playerPosition = character.Center;

            if (IsRisingHazardSegment(_lastSegment))
            {
                HazardState lava = CaptureRisingLava(character);
                if (lava.Kind != HazardKind.None)
                {
                    return WithLavaHeat(lava, GetRisingSurfaceLava(), playerPosition);
                }

                HazardState legacy = CaptureLegacyLava(playerPosition);
                if (legacy.Kind != HazardKind.None)
                {
                    return WithLavaHeat(legacy, GetLegacySurfaceLava(), playerPosition);
                }
            }

            HazardState sphere = CaptureSphereFog(playerPosition);
            if (sphere.Kind != HazardKind.None)
            {
                return sphere;
            }

            return CaptureFlatFog(playerPosition);
        }

        /// <summary>
        /// Clearance is radius minus the distance to the fog point, so it is positive inside the
        /// safe sphere; for example, radius 100 at distance 80 gives 20 units.
        /// </summary>
        private HazardState CaptureSphereFog(Vector3 playerPosition)
        {
            OrbFogHandler handler = _sphereFogHandler;
            if (handler == null || !handler.isActiveAndEnabled)
            {
                return EmptyHazard();
            }

            FogSphere sphere = _sphereFog;
            if (sphere == null || !sphere.isActiveAndEnabled || !Ascents.fogEnabled)
            {
                return EmptyHazard();
            }

            float fogRadius = Mathf.Max(0f, sphere.currentSize);
            float distanceToCenter = Vector3.Distance(playerPosition, sphere.fogPoint);
            float clearance = fogRadius - distanceToCenter;
            double clearanceMeters = ToMeters(clearance);
            // Status applies only outside the radius and while the sphere's ENABLE value is
            // approximately 1.
            bool appliesStatus = distanceToCenter > fogRadius && Mathf.Approximately(sphere.ENABLE, 1f);

            // This check comes after clearance is computed, but a disabled or out-of-range origin
            // still hides the fog completely.
            if (IsFogDisabledForCurrentOrigin(handler))
            {
                return EmptyHazard();
            }

            // A stationary handler is Stopped once it has arrived and WaitingForTeam at origin 0;
            // otherwise it counts down its wait, or shows Paused while players rest.
            if (!handler.isMoving)
            {
                if (handler.hasArrived)
                {
                    return new HazardState(
                        HazardKind.Fog,
                        HazardPhase.Stopped,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false);
                }

                if (handler.currentID == 0)
                {
                    return new HazardState(
                        HazardKind.Fog,
                        HazardPhase.WaitingForTeam,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false);
                }

                // The remaining wait is clamped at zero, so an overrun timer reads 0 rather than a
                // negative number.
                double remaining = Math.Max(0d, handler.maxWaitTime - handler.currentWaitTime);
                HazardPhase waitingPhase = handler.PlayersAreResting
                    ? HazardPhase.Paused
                    : HazardPhase.Countdown;
                return new HazardState(
                    HazardKind.Fog,
                    waitingPhase,
                    clearanceMeters,
                    appliesStatus,
                    remaining,
                    false);
            }

            // The remaining travel passed to HazardMath.Moving is the radius above
            // SphereStopRadius, clamped at zero.
            return HazardMath.Moving(
                HazardKind.Fog,
                clearance,
                clearanceMeters,
                appliesStatus,
                handler.speed,
                Math.Max(0d, fogRadius - HazardMath.SphereStopRadius),
                false);
        }

        /// <summary>
        /// Clearance is the character's height above the fog plane, so a negative value means
        /// inside the fog and status applies.
        /// </summary>
        private HazardState CaptureFlatFog(Vector3 playerPosition)
        {
            Fog fog = _flatFog;
            if (fog == null || !fog.isActiveAndEnabled)
            {
                return EmptyHazard();
            }

            float clearance = playerPosition.y - fog.transform.position.y;
            double clearanceMeters = ToMeters(clearance);
            bool appliesStatus = clearance < 0f;

            // If any of the three reflected reads fails, the result is Unavailable but still
            // carries the clearance. A null stops array also fails here, because TryRead rejects
            // null values.
            if (!TryRead(FlatFogWaitingField, fog, out bool waiting)
                || !TryRead(FlatFogCurrentStopField, fog, out int currentStop)
                || !TryRead(FlatFogStopsField, fog, out Transform[] stops))
            {
                return new HazardState(
                    HazardKind.Fog,
                    HazardPhase.Unavailable,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            if (waiting)
            {
                // A stop index of 0 or less while waiting means the fog has not left its first
                // stop.
                if (currentStop <= 0)
                {
                    return new HazardState(
                        HazardKind.Fog,
                        HazardPhase.WaitingForTeam,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false);
                }

                // When another client owns the fog's PhotonView, the local wait timer is not
                // shown; with no view, or an owned view, the countdown is used.
                PhotonView view = fog.GetComponent<PhotonView>();
                if (view != null && !view.IsMine)
                {
                    return new HazardState(
                        HazardKind.Fog,
                        HazardPhase.WaitingForTrigger,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false);
                }

                if (!TryRead(FlatFogWaitTimeField, fog, out float waited))
                {
                    return new HazardState(
                        HazardKind.Fog,
                        HazardPhase.Unavailable,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false);
                }

                // Remaining equals maxWaitTime minus the reflected sinceStop value, clamped at
                // zero; for example, 120 − 45 = 75 seconds.
                double remaining = Math.Max(0d, fog.maxWaitTime - waited);
                return new HazardState(
                    HazardKind.Fog,
                    HazardPhase.Countdown,
                    clearanceMeters,
                    appliesStatus,
                    remaining,
                    false);
            }

            // A stop index at or past the end of the stops array means the fog has finished its
            // route.
            if (stops != null && currentStop >= stops.Length)
            {
                return new HazardState(
                    HazardKind.Fog,
                    HazardPhase.Stopped,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            // Speed bands: non-finite gives Unavailable, below −0.001 gives Receding, ±0.001 gives
            // Stopped, and anything above gives Moving.
            float speed = fog.fogSpeed;
            if (!float.IsFinite(speed))
            {
                return new HazardState(
                    HazardKind.Fog,
                    HazardPhase.Unavailable,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            if (speed < -MinimumSpeed)
            {
                return new HazardState(
                    HazardKind.Fog,
                    HazardPhase.Receding,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            if (speed <= MinimumSpeed)
            {
                return new HazardState(
                    HazardKind.Fog,
                    HazardPhase.Stopped,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            // Seconds until the fog reaches the character are clearance over speed, and 0 once
            // already below: 10 units above at 0.5 units/s gives 20 s. Clearance here is still in
            // world units, not meters.
            double movingSeconds = Math.Max(0d, clearance) / speed;
            return new HazardState(
                HazardKind.Fog,
                HazardPhase.Moving,
                clearanceMeters,
                appliesStatus,
                movingSeconds,
                false);
        }

        /// <summary>
        /// Accepts TheKiln and the two enum values after it; a null segment is never a
        /// rising-hazard segment.
        /// </summary>
        private static bool IsRisingHazardSegment(Segment? segment)
        {
            return segment is Segment value && value >= Segment.TheKiln && value <= Segment.TheKiln + 2;
        }

        /// <summary>
        /// The field type enum is matched by its ToString name. A missing field, a null value, any
        /// other name or any exception all give Lava.
        /// </summary>
        private static HazardKind GetRisingHazardKind(LavaRising risingField)
        {
            try
            {
                string fieldType = RisingFieldTypeField?.GetValue(risingField)?.ToString();
                return fieldType switch
                {
                    "Gloom" => HazardKind.Gloom,
                    "VoidGhosts" => HazardKind.LostSouls,
                    _ => HazardKind.Lava,
                };
            }
            catch
            {
                return HazardKind.Lava;
            }
        }

        /// <summary>
        /// Measures a LavaRising field. Gloom and lost-soul fields use live status-volume bounds
        /// from _statusFieldReader, while lava uses its damage-source or renderer bounds. Before
        /// the field starts, it reports an interpolated start countdown, and once started, a rise
        /// rate derived from the remaining travel.
        /// </summary>
        private HazardState CaptureRisingLava(Character character)
        {
            Vector3 center = character.Center;
            LavaRising risingField = _risingLava;
            // Every later step reads risingField.lava, so a field without a lava body is treated
            // as absent.
            if (risingField == null || !risingField.isActiveAndEnabled || risingField.lava == null)
            {
                return EmptyHazard();
            }

            if (!IsRisingFieldForCurrentSegment(risingField))
            {
                return EmptyHazard();
            }

            HazardKind hazardKind = GetRisingHazardKind(risingField);
            bool isGloom = hazardKind == HazardKind.Gloom;
            bool usesStatusField = isGloom || hazardKind == HazardKind.LostSouls;
            // Gloom and lost-soul fields are measured at the head against the live status volume;
            // lava is measured from the body center against its surface.
            Vector3 statusPosition = usesStatusField ? character.Head : center;
            double statusEntryTime = double.NegativeInfinity;
            // Status fields get bounds and an entry time from the live reader, and null when the
            // read fails. Lava bounds come from GetRisingFieldBounds, which also fills the
            // damage-source cache that GetRisingSurfaceLava needs below.
            Bounds? hazardBounds = usesStatusField
                ? (_statusFieldReader.TryRead(risingField, statusPosition, isGloom, out Bounds liveBounds, out statusEntryTime)
                    ? liveBounds
                    : null)
                : GetRisingFieldBounds(risingField);
            bool hasHazardBounds = hazardBounds.HasValue;
            // Only known bounds can hide the hazard; with no bounds the character is treated as
            // inside the footprint.
            bool outsideHazardFootprint = hasHazardBounds
                && !IsInsideRisingFieldFootprint(hazardBounds.Value, statusPosition);
            Rigidbody ascendingSurface = risingField.lava;
            Lava surfaceLava = usesStatusField ? null : GetRisingSurfaceLava();
            // Surface height comes from the status volume's top, else the matched damage-source
            // Lava's transform, else the rising rigidbody itself.
            float ascendingSurfaceY = usesStatusField && hasHazardBounds
                ? hazardBounds.Value.max.y
                : surfaceLava != null
                    ? surfaceLava.transform.position.y
                    : ascendingSurface.position.y;
            double ascendingClearance = HazardMath.RisingClearance(
                center.y,
                statusPosition.y,
                ascendingSurfaceY,
                usesStatusField);

            double clearance = ascendingClearance;
            // The entry time stays negative infinity unless the reader supplies one, so protection
            // applies only to gloom with a real, non-negative entry time.
            bool protectedInField = isGloom && statusEntryTime >= 0d;
            bool appliesStatus = ascendingClearance <= 0d;
            // With status-field bounds, clearance switches to StatusFieldClearance using the
            // horizontal inset, the distance to the nearest side wall. For example, x 0..100 and z
            // 0..50 with the head at (30, 45) gives min(30, 70, 45, 5) = 5.
            if (usesStatusField && hasHazardBounds)
            {
                Bounds bounds = hazardBounds.Value;
                double horizontalInset = Math.Min(
                    Math.Min(statusPosition.x - bounds.min.x, bounds.max.x - statusPosition.x),
                    Math.Min(statusPosition.z - bounds.min.z, bounds.max.z - statusPosition.z));
                clearance = HazardMath.StatusFieldClearance(
                    statusPosition.y,
                    bounds.min.y,
                    bounds.max.y,
                    horizontalInset,
                    statusEntryTime);
                // Inside a status volume, status applies unless the character is protected; gloom
                // also needs the Sleepy Gloom setting, which counts as on when it cannot be read.
                appliesStatus = bounds.Contains(statusPosition)
                    && !protectedInField
                    && (!isGloom || GloomAppliesStatus());
            }

            double clearanceMeters = ToMeters(clearance);

            // Before the rise starts, a countdown is shown only once the game's wait counter has
            // advanced, or on a non-master client with fog enabled and ReadyToStart true.
            // Otherwise the estimate resets and nothing is shown.
            if (!risingField.started)
            {
                bool isMasterClient = PhotonNetwork.IsMasterClient;
                float secondsWaited = risingField.secondsWaitedToStart;
                bool? readyToStart = ReadRisingReadyToStart(risingField);
                bool ascentBegan = secondsWaited > 0f;
                bool countdownCanAdvance = ascentBegan
                    || (!isMasterClient && Ascents.fogEnabled && (readyToStart ?? false));
                if (!countdownCanAdvance)
                {
                    ResetLavaWaitEstimate();
                    return EmptyHazard();
                }

                // The estimate is sampled before the early returns below, so interpolation keeps
                // its history while the character stands outside the footprint or bounds are
                // missing.
                float estimatedWaited = EstimateLavaWaited(
                    risingField,
                    secondsWaited,
                    isMasterClient,
                    hazardKind,
                    readyToStart);
                if (outsideHazardFootprint)
                {
                    return EmptyHazard();
                }

                if (!hasHazardBounds)
                {
                    return UnavailableHazard(hazardKind);
                }

                if (protectedInField)
                {
                    return new HazardState(
                        hazardKind,
                        HazardPhase.Protected,
                        clearanceMeters,
                        false,
                        null,
                        false);
                }

                // Remaining start wait is initialWaitTime minus the estimated time waited, clamped
                // at zero.
                double remaining = Math.Max(
                    0d,
                    risingField.initialWaitTime - estimatedWaited);
                HazardPhase waitingPhase = HazardMath.CountdownPaused(hazardKind, readyToStart)
                    ? HazardPhase.Paused
                    : HazardPhase.Countdown;

                return new HazardState(
                    hazardKind,
                    waitingPhase,
                    clearanceMeters,
                    appliesStatus,
                    remaining,
                    false);
            }

            if (outsideHazardFootprint)
            {
                return EmptyHazard();
            }

            // Without bounds, a field that has ended shows Stopped with NaN clearance, and a
            // running one shows Unavailable.
            if (!hasHazardBounds)
            {
                if (!risingField.ended)
                {
                    return UnavailableHazard(hazardKind);
                }

                return new HazardState(
                    hazardKind,
                    HazardPhase.Stopped,
                    double.NaN,
                    false,
                    null,
                    false);
            }

            if (protectedInField)
            {
                return new HazardState(
                    hazardKind,
                    HazardPhase.Protected,
                    clearanceMeters,
                    false,
                    null,
                    false);
            }

            if (risingField.ended)
            {
                return new HazardState(
                    hazardKind,
                    HazardPhase.Stopped,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            // A character whose head is below the status volume's floor is out of reach: no status
            // and no timing.
            if (usesStatusField && statusPosition.y < hazardBounds.Value.min.y)
            {
                return new HazardState(
                    hazardKind,
                    HazardPhase.OutOfReach,
                    clearanceMeters,
                    false,
                    null,
                    false);
            }

            // Rate derivation needs a top target and a finite, positive travel time; anything else
            // gives Unavailable with the clearance kept.
            if (risingField.topTransform == null || !float.IsFinite(risingField.travelTime) || risingField.travelTime <= 0f)
            {
                return new HazardState(
                    hazardKind,
                    HazardPhase.Unavailable,
                    clearanceMeters,
                    appliesStatus,
                    null,
                    false);
            }

            // Current speed is the remaining rise divided by the remaining travel time: top Y 500,
            // surface Y 300 and 40 s left give 200 / 40 = 5 units/s. With 0.001 s or less left the
            // speed is 0.
            float travelRemaining = Mathf.Max(0f, risingField.travelTime - risingField.timeTraveled);
            float verticalDistance = risingField.topTransform.position.y - ascendingSurface.position.y;
            float currentSpeed = travelRemaining > MinimumSpeed
                ? verticalDistance / travelRemaining
                : 0f;

            // Timing uses the vertical surface clearance even when the displayed clearance came
            // from the status-volume calculation.
            return HazardMath.Moving(
                hazardKind,
                ascendingClearance,
                clearanceMeters,
                appliesStatus,
                currentSpeed,
                Math.Max(0d, verticalDistance),
                true);
        }

        private bool IsRisingFieldForCurrentSegment(LavaRising risingField)
        {
            return IsRisingFieldForSegment(risingField, _lastSegment);
        }

        /// <summary>
        /// Null means unknown: the method is missing, it threw, or it returned something other than
        /// a bool.
        /// </summary>
        private static bool? ReadRisingReadyToStart(LavaRising risingField)
        {
            if (RisingFieldReadyToStartMethod == null)
            {
                return null;
            }

            try
            {
                return RisingFieldReadyToStartMethod.Invoke(risingField, Array.Empty<object>()) as bool?;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing or unreadable origins field counts as enabled. A currentID outside the array,
        /// or a null origin entry, counts as disabled.
        /// </summary>
        private static bool IsFogDisabledForCurrentOrigin(OrbFogHandler handler)
        {
            if (OrbFogOriginsField == null)
            {
                return false;
            }

            if (!TryRead(OrbFogOriginsField, handler, out FogSphereOrigin[] origins) || origins == null)
            {
                return false;
            }

            int index = handler.currentID;
            if (index < 0 || index >= origins.Length)
            {
                return true;
            }

            FogSphereOrigin origin = origins[index];
            return origin == null || origin.disableFog;
        }

        /// <summary>
        /// The legacy lava is measured from the character center for both clearance and status, and
        /// stops at the fixed height constant rather than at a target transform.
        /// </summary>
        private HazardState CaptureLegacyLava(Vector3 playerPosition)
        {
            MovingLava field = _legacyRisingLava;
            if (field == null || !field.isActiveAndEnabled)
            {
                return EmptyHazard();
            }

            Bounds? bounds = GetLegacyLavaBounds(field);
            bool hasBounds = bounds.HasValue;
            // With known bounds, a character outside the lava's horizontal footprint sees nothing.
            if (hasBounds && !IsInsideRisingFieldFootprint(bounds.Value, playerPosition))
            {
                return EmptyHazard();
            }

            Lava lava = GetLegacySurfaceLava();
            // The surface is the matched damage-source Lava when one exists, otherwise the moving
            // object's own transform.
            float surfaceY = lava != null ? lava.transform.position.y : field.transform.position.y;
            double clearance = HazardMath.RisingClearance(playerPosition.y, playerPosition.y, surfaceY, false);
            double clearanceMeters = ToMeters(clearance);
            bool appliesStatus = clearance <= 0d;

            // Above the stop height the lava is Stopped; clearance and status are reported only
            // when bounds confirm the footprint.
            if (field.transform.position.y > LegacyLavaStopHeightUnits)
            {
                return new HazardState(
                    HazardKind.Lava,
                    HazardPhase.Stopped,
                    hasBounds ? clearanceMeters : double.NaN,
                    hasBounds && appliesStatus,
                    null,
                    false);
            }

            // The reflected timeToMove flag is read as a bool; if it cannot be read, bounded lava
            // shows Unavailable with clearance and unbounded lava shows bare Unavailable.
            if (!TryRead(LegacyLavaMovingField, field, out bool moving))
            {
                return hasBounds
                    ? new HazardState(
                        HazardKind.Lava,
                        HazardPhase.Unavailable,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false)
                    : UnavailableHazard(HazardKind.Lava);
            }

            // Lava that is not yet moving shows WaitingForTrigger only when bounds are known, and
            // otherwise stays hidden.
            if (!moving)
            {
                return hasBounds
                    ? new HazardState(
                        HazardKind.Lava,
                        HazardPhase.WaitingForTrigger,
                        clearanceMeters,
                        appliesStatus,
                        null,
                        false)
                    : EmptyHazard();
            }

            if (!hasBounds)
            {
                return UnavailableHazard(HazardKind.Lava);
            }

            // Remaining distance is the stop height minus the lava's current Y, clamped at zero.
            return HazardMath.Moving(
                HazardKind.Lava,
                clearance,
                clearanceMeters,
                appliesStatus,
                field.speed,
                Math.Max(0d, LegacyLavaStopHeightUnits - field.transform.position.y),
                true);
        }

        /// <summary>
        /// Runs at most every 0.2 s, and re-reads the current and previous campfire references at
        /// most once per second. Burn-out is detected by comparing the tracked fire's earlier lit
        /// state with its Lit value now, before a lit fire is chosen again.
        /// </summary>
        private void PollCampfire(float outMessageSeconds)
        {
            float now = Time.unscaledTime;
            if (now < _nextFirePollAt)
            {
                return;
            }

            _nextFirePollAt = now + FirePollIntervalSeconds;
            if (now >= _nextCampfireReferenceLookupAt)
            {
                _nextCampfireReferenceLookupAt = now + CampfireReferenceLookupIntervalSeconds;
                _currentCampfire = ReadCampfire(
                    () => MapHandler.CurrentCampfire,
                    "campfire-current");
                _previousCampfire = ReadCampfire(
                    () => MapHandler.PreviousCampfire,
                    "campfire-previous");
            }

            Campfire current = _currentCampfire;
            Campfire previous = _previousCampfire;

            // While the tracked fire is still lit, its lit memory and pause flag are refreshed so
            // the burn-out comparison has the latest state.
            if (_trackedCampfire != null && _trackedCampfire.isActiveAndEnabled && _trackedCampfire.Lit)
            {
                _trackedCampfireWasLit = true;
                _trackedCampfirePaused = ReadCampfirePaused(_trackedCampfire);
            }

            // A detected burn-out opens the message window, measured from this poll.
            if (_trackedCampfire != null
                && HazardMath.CampfireBurnedOut(_trackedCampfireWasLit, _trackedCampfire.Lit))
            {
                _campfireOutMessageUntil = now + outMessageSeconds;
            }

            // Re-choosing clears the tracked fire when none is lit, so a burn-out triggers only
            // once, and the message window stays open until it expires.
            Campfire litCampfire = ChooseLitCampfire(current, previous);
            _trackedCampfire = litCampfire;
            _trackedCampfireWasLit = litCampfire != null;
            _trackedCampfirePaused = litCampfire != null && ReadCampfirePaused(litCampfire);

            // A lit campfire cancels any pending burned-out message.
            if (litCampfire != null)
            {
                _campfireOutMessageUntil = 0f;
            }
        }

        /// <summary>
        /// A lit tracked fire reports burnsFor minus beenBurningFor, clamped at zero, with the
        /// pause flag from the last poll. Otherwise the burned-out state is shown while its window
        /// lasts, and after that no fire state.
        /// </summary>
        private FireState CaptureFireState()
        {
            Campfire tracked = _trackedCampfire;
            if (tracked != null && tracked.isActiveAndEnabled && tracked.Lit)
            {
                double remaining = Math.Max(0d, tracked.burnsFor - tracked.beenBurningFor);
                return new FireState(
                    true,
                    false,
                    _trackedCampfirePaused,
                    remaining);
            }

            if (Time.unscaledTime < _campfireOutMessageUntil)
            {
                return new FireState(true, true, false, null);
            }

            return new FireState(false, false, false, null);
        }

        /// <summary>
        /// A NullReferenceException counts as no campfire and is not logged; other exceptions log
        /// once under reportKey and also return null.
        /// </summary>
        private Campfire ReadCampfire(Func<Campfire> read, string reportKey)
        {
            try
            {
                return read();
            }
            catch (NullReferenceException)
            {
                return null;
            }
            catch (Exception exception)
            {
                ReportOnce(reportKey, "Could not read PEAK campfire state.", exception);
                return null;
            }
        }

        /// <summary>
        /// Any nonzero value of the Sleepy Gloom run setting enables gloom status; a failed read
        /// returns true, so status is not hidden.
        /// </summary>
        private bool GloomAppliesStatus()
        {
            try
            {
                return RunSettings.GetValue(RunSettings.SETTINGTYPE.SleepyGloom, false) != 0;
            }
            catch (Exception exception)
            {
                ReportOnce("sleepy-gloom", "Could not read PEAK's Sleepy Gloom run setting.", exception);
                return true;
            }
        }

        /// <summary>
        /// The damage source is returned only when it was cached for this same field, since
        /// GetRisingFieldBounds fills that cache.
        /// </summary>
        private Lava GetRisingSurfaceLava()
        {
            LavaRising risingField = _risingLava;
            return risingField != null && _risingLavaDamageOwner == risingField
                ? SurfaceLava(_risingLavaDamageSource, risingField.lava)
                : null;
        }

        private Lava GetLegacySurfaceLava()
        {
            MovingLava risingField = _legacyRisingLava;
            return risingField != null && _legacyLavaDamageOwner == risingField
                ? SurfaceLava(_legacyLavaDamageSource, risingField)
                : null;
        }

        /// <summary>
        /// A source is accepted only when its type is exactly Lava, not a subclass, and its
        /// transform sits at or under the body's transform.
        /// </summary>
        private static Lava SurfaceLava(Lava source, Component body)
        {
            return source != null
                && body != null
                && source.GetType() == typeof(Lava)
                && source.transform.IsChildOf(body.transform)
                ? source
                : null;
        }

        /// <summary>
        /// Marks heating only for finite, non-danger, not-yet-heating lava states where
        /// HazardMath.InLavaHeat accepts the height above the surface Lava and that Lava's height
        /// value.
        /// </summary>
        private static HazardState WithLavaHeat(HazardState state, Lava surfaceLava, Vector3 playerPosition)
        {
            return state.Kind == HazardKind.Lava
                && !state.IsDanger
                && !state.IsHeating
                && surfaceLava != null
                && HudMath.IsFinite(state.ClearanceMeters)
                && HazardMath.InLavaHeat(playerPosition.y - surfaceLava.transform.position.y, surfaceLava.height)
                    ? new HazardState(state.Kind, state.Phase, state.ClearanceMeters, state.IsDanger, state.Seconds, true)
                    : state;
        }

        /// <summary>
        /// Inactive fires, and fires that cannot burn out, count as paused; a failed check counts
        /// as running.
        /// </summary>
        private bool ReadCampfirePaused(Campfire campfire)
        {
            try
            {
                return !campfire.isActiveAndEnabled || !campfire.CanBurnOut;
            }
            catch (Exception exception)
            {
                ReportOnce("campfire-pause", "Could not determine whether the campfire timer is paused.", exception);
                return false;
            }
        }

        /// <summary>
        /// The current campfire wins when lit, the previous one is used only if the current one is
        /// not lit, and otherwise there is none.
        /// </summary>
        private static Campfire ChooseLitCampfire(Campfire currentCampfire, Campfire previousCampfire)
        {
            bool currentLit = currentCampfire != null && currentCampfire.isActiveAndEnabled && currentCampfire.Lit;
            bool previousLit = previousCampfire != null && previousCampfire.isActiveAndEnabled && previousCampfire.Lit;
            return !currentLit ? (previousLit ? previousCampfire : null) : currentCampfire;
        }

        /// <summary>
        /// Prefers the handler singleton, and falls back to a scene search when it is missing.
        /// </summary>
        private static OrbFogHandler GetOrbFogHandler()
        {
            OrbFogHandler handler = OrbFogHandler.Instance;
            return handler != null ? handler : UnityEngine.Object.FindAnyObjectByType<OrbFogHandler>();
        }

        /// <summary>
        /// Uses the same gates as CaptureSphereFog, so a true result means sphere fog will be
        /// captured and flat-fog discovery can be skipped.
        /// </summary>
        private static bool IsUsableSphereFog(OrbFogHandler handler, FogSphere sphere)
        {
            return handler != null
                && handler.isActiveAndEnabled
                && sphere != null
                && sphere.isActiveAndEnabled
                && Ascents.fogEnabled
                && !IsFogDisabledForCurrentOrigin(handler);
        }

        /// <summary>
        /// Source order: the handler's reflected sphere field, then any child FogSphere, including
        /// inactive children, that is itself active, then the previously cached sphere. Each
        /// candidate must be active.
        /// </summary>
        private static FogSphere ResolveSphereFog(OrbFogHandler handler, FogSphere current)
        {
            if (handler == null || !handler.isActiveAndEnabled)
            {
                return null;
            }

            if (TryRead(OrbFogSphereField, handler, out FogSphere handlerSphere) && IsActive(handlerSphere))
            {
                return handlerSphere;
            }

            FogSphere childSphere = handler.GetComponentInChildren<FogSphere>(true);
            if (IsActive(childSphere))
            {
                return childSphere;
            }

            return IsActive(current) ? current : null;
        }

        /// <summary>
        /// The damage source is searched for again when the owner changes, or when it is missing
        /// and the one-second retry has passed. The Lava's own bounds are used when they have
        /// nonzero size, and renderer bounds otherwise.
        /// </summary>
        private Bounds? GetRisingFieldBounds(LavaRising owner)
        {
            if (_risingLavaDamageOwner != owner
                || (_risingLavaDamageSource == null && Time.unscaledTime >= _nextRisingDamageLookupAt))
            {
                _nextRisingDamageLookupAt = Time.unscaledTime + CampfireReferenceLookupIntervalSeconds;
                _risingLavaDamageOwner = owner;
                _risingLavaDamageSource = FindRisingFieldLava(owner.lava);
            }

            if (_risingLavaDamageSource != null
                && TryRead(LavaBoundsField, _risingLavaDamageSource, out Bounds lavaBounds)
                && lavaBounds.size.sqrMagnitude > 0f)
            {
                return lavaBounds;
            }

            return GetRendererBounds(GetRisingFieldRenderer(owner));
        }

        /// <summary>
        /// Same caching and fallback as GetRisingFieldBounds, but the search starts from the moving
        /// lava object itself rather than a rigidbody.
        /// </summary>
        private Bounds? GetLegacyLavaBounds(MovingLava owner)
        {
            if (_legacyLavaDamageOwner != owner
                || (_legacyLavaDamageSource == null && Time.unscaledTime >= _nextLegacyDamageLookupAt))
            {
                _nextLegacyDamageLookupAt = Time.unscaledTime + CampfireReferenceLookupIntervalSeconds;
                _legacyLavaDamageOwner = owner;
                _legacyLavaDamageSource = FindRisingFieldLava(owner);
            }

            if (_legacyLavaDamageSource != null
                && TryRead(LavaBoundsField, _legacyLavaDamageSource, out Bounds lavaBounds)
                && lavaBounds.size.sqrMagnitude > 0f)
            {
                return lavaBounds;
            }

            return GetRendererBounds(GetLegacyLavaRenderer(owner));
        }

        /// <summary>
        /// The renderer is re-searched when the owner changes, or when it was not found and the
        /// one-second retry has passed; a found renderer stays cached for that owner.
        /// </summary>
        private MeshRenderer GetRisingFieldRenderer(LavaRising owner)
        {
            if (_risingLavaRendererOwner != owner
                || (_risingLavaRenderer == null && Time.unscaledTime >= _nextRisingRendererLookupAt))
            {
                _nextRisingRendererLookupAt = Time.unscaledTime + CampfireReferenceLookupIntervalSeconds;
                _risingLavaRendererOwner = owner;
                _risingLavaRenderer = FindRisingFieldRenderer(owner.lava);
            }

            return _risingLavaRenderer;
        }

        private MeshRenderer GetLegacyLavaRenderer(MovingLava owner)
        {
            if (_legacyLavaRendererOwner != owner
                || (_legacyLavaRenderer == null && Time.unscaledTime >= _nextLegacyRendererLookupAt))
            {
                _nextLegacyRendererLookupAt = Time.unscaledTime + CampfireReferenceLookupIntervalSeconds;
                _legacyLavaRendererOwner = owner;
                _legacyLavaRenderer = FindRisingFieldRenderer(owner);
            }

            return _legacyLavaRenderer;
        }

        /// <summary>
        /// Search order: the origin, its children including inactive ones, its parents, then the
        /// children of its parent, which covers siblings. The first hit wins.
        /// </summary>
        private static Lava FindRisingFieldLava(Component origin)
        {
            Lava lava = origin.GetComponent<Lava>();
            if (lava == null)
            {
                lava = origin.GetComponentInChildren<Lava>(true);
            }

            if (lava == null)
            {
                lava = origin.GetComponentInParent<Lava>();
            }

            if (lava == null && origin.transform.parent != null)
            {
                lava = origin.transform.parent.GetComponentInChildren<Lava>(true);
            }

            return lava;
        }

        /// <summary>
        /// A renderer under the matched Lava is preferred; otherwise the same self, child, parent
        /// and sibling search runs for a MeshRenderer.
        /// </summary>
        private static MeshRenderer FindRisingFieldRenderer(Component origin)
        {
            Lava lava = FindRisingFieldLava(origin);
            if (lava != null)
            {
                MeshRenderer lavaRenderer = lava.GetComponentInChildren<MeshRenderer>(true);
                if (lavaRenderer != null)
                {
                    return lavaRenderer;
                }
            }

            MeshRenderer renderer = origin.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                renderer = origin.GetComponentInChildren<MeshRenderer>(true);
            }

            if (renderer == null)
            {
                renderer = origin.GetComponentInParent<MeshRenderer>();
            }

            if (renderer == null && origin.transform.parent != null)
            {
                renderer = origin.transform.parent.GetComponentInChildren<MeshRenderer>(true);
            }

            return renderer;
        }

        /// <summary>
        /// Only x and z are tested, with inclusive edges; height is deliberately ignored.
        /// </summary>
        private static bool IsInsideRisingFieldFootprint(Bounds bounds, Vector3 position)
        {
            return position.x <= bounds.max.x
                && position.x >= bounds.min.x
                && position.z <= bounds.max.z
                && position.z >= bounds.min.z;
        }

        /// <summary>
        /// Zero-size bounds are treated as missing so they cannot hide the hazard.
        /// </summary>
        private static Bounds? GetRendererBounds(MeshRenderer renderer)
        {
            if (renderer == null)
            {
                return null;
            }

            Bounds bounds = renderer.bounds;
            return bounds.size.sqrMagnitude > 0f ? bounds : null;
        }

        /// <summary>
        /// Estimates how long a rising field has waited to start. On the first sample, a new owner,
        /// or Time.time going backwards, it adopts the observed value and caps it at
        /// initialWaitTime: observed 12 with a wait of 10 gives 10. Otherwise
        /// HazardMath.AdvanceCountdown advances the estimate using the previous and current
        /// observations and the elapsed time.
        /// </summary>
        private float EstimateLavaWaited(
            LavaRising owner,
            float observedWaited,
            bool isMasterClient,
            HazardKind kind,
            bool? readyToStart)
        {
            float now = Time.time;
            // A non-finite observed value counts as 0, and negatives are clamped to 0.
            float observed = float.IsFinite(observedWaited)
                ? Mathf.Max(0f, observedWaited)
                : 0f;
            bool resetEstimate = !_lavaWaitInitialized
                || _lavaWaitOwner != owner
                || now < _lavaWaitLastSampleAt;
            if (resetEstimate)
            {
                _lavaWaitOwner = owner;
                _lavaWaitEstimate = observed;
                _lavaWaitInitialized = true;
            }
            else
            {
                _lavaWaitEstimate = (float)HazardMath.AdvanceCountdown(
                    kind,
                    readyToStart,
                    _lavaWaitEstimate,
                    _lavaWaitLastObserved,
                    observed,
                    Mathf.Max(0f, now - _lavaWaitLastSampleAt),
                    isMasterClient,
                    owner.initialWaitTime);
            }

            _lavaWaitLastObserved = observed;
            _lavaWaitLastSampleAt = now;
            float initialWaitTime = owner.initialWaitTime;
            if (resetEstimate && float.IsFinite(initialWaitTime) && initialWaitTime >= 0f)
            {
                _lavaWaitEstimate = Mathf.Min(_lavaWaitEstimate, initialWaitTime);
            }

            return _lavaWaitEstimate;
        }

        private void ResetLavaWaitEstimate()
        {
            _lavaWaitOwner = null;
            _lavaWaitEstimate = 0f;
            _lavaWaitLastObserved = 0f;
            _lavaWaitLastSampleAt = 0f;
            _lavaWaitInitialized = false;
        }

        /// <summary>
        /// Zeroing both poll deadlines makes the next PollCampfire read the references immediately.
        /// </summary>
        private void ResetCampfireTracking()
        {
            _trackedCampfire = null;
            _currentCampfire = null;
            _previousCampfire = null;
            _trackedCampfireWasLit = false;
            _trackedCampfirePaused = false;
            _campfireOutMessageUntil = 0f;
            _nextFirePollAt = 0f;
            _nextCampfireReferenceLookupAt = 0f;
        }

        private static T ResolveActive<T>(T current, Func<T> findReplacement) where T : Behaviour
        {
            return IsActive(current) ? current : findReplacement();
        }

        /// <summary>
        /// Returns null without a segment. Candidate order: the map handler's field, the cached
        /// field, then the first active matching entry in LavaRising.ALL_LAVA.
        /// </summary>
        private static LavaRising ResolveRisingField(
            LavaRising current,
            MapHandler mapHandler,
            Segment? currentSegment)
        {
            if (currentSegment == null)
            {
                return null;
            }

            LavaRising segmentField = mapHandler != null ? mapHandler.lavaRising : null;
            if (segmentField != null && IsActive(segmentField) && IsRisingFieldForSegment(segmentField, currentSegment))
            {
                return segmentField;
            }

            if (current != null && IsActive(current) && IsRisingFieldForSegment(current, currentSegment))
            {
                return current;
            }

            List<LavaRising> fields = LavaRising.ALL_LAVA;
            for (int index = 0; index < fields.Count; index++)
            {
                LavaRising candidate = fields[index];
                if (IsActive(candidate) && IsRisingFieldForSegment(candidate, currentSegment))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// If the required-segment field does not exist, every field matches any non-null segment;
        /// if it exists but cannot be read, the field does not match.
        /// </summary>
        private static bool IsRisingFieldForSegment(LavaRising risingField, Segment? currentSegment)
        {
            if (currentSegment == null)
            {
                return false;
            }

            if (RisingFieldRequiredSegmentField == null)
            {
                return true;
            }

            return TryRead(RisingFieldRequiredSegmentField, risingField, out Segment requiredSegment)
                && requiredSegment == currentSegment.Value;
        }

        private static bool IsActive(Behaviour behaviour)
        {
            return behaviour != null && behaviour.isActiveAndEnabled;
        }

        /// <summary>
        /// An invalid or non-positive conversion factor falls back to 1, so values pass through as
        /// world units; with a factor of 2, 10 units become 20.
        /// </summary>
        private static double ToMeters(double worldUnits)
        {
            float metersPerUnit = CharacterStats.unitsToMeters;
            if (float.IsNaN(metersPerUnit) || float.IsInfinity(metersPerUnit) || metersPerUnit <= 0f)
            {
                metersPerUnit = 1f;
            }

            return worldUnits * metersPerUnit;
        }

        /// <summary>
        /// A null field, or a value that is not a T, gives false with default output. Because the
        /// is-pattern rejects null, a null reference value also counts as a failed read.
        /// </summary>
        private static bool TryRead<T>(FieldInfo field, object instance, out T value)
        {
            if (field?.GetValue(instance) is T typedValue)
            {
                value = typedValue;
                return true;
            }
            value = default(T);
            return false;
        }

        private static FieldInfo FindInstanceField(Type type, string name)
        {
            return type.GetField(
                name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        private void ReportMissingCompatibilityMembers()
        {
            ReportMissingField(FlatFogWaitingField, "Fog.waiting");
            ReportMissingField(FlatFogWaitTimeField, "Fog.sinceStop");
            ReportMissingField(FlatFogCurrentStopField, "Fog.currentStop");
            ReportMissingField(FlatFogStopsField, "Fog.stops");
            ReportMissingField(LegacyLavaMovingField, "MovingLava.timeToMove");
            ReportMissingField(LavaBoundsField, "Lava.bounds");
            ReportMissingField(OrbFogSphereField, "OrbFogHandler.sphere");
            ReportMissingField(OrbFogOriginsField, "OrbFogHandler.origins");
            ReportMissingField(RisingFieldTypeField, "LavaRising.risingFieldType");
            ReportMissingField(RisingFieldRequiredSegmentField, "LavaRising.requiredSegment");
            ReportMissingField(RisingFieldWaitForEventField, "LavaRising.waitForEvent");
            ReportMissingMethod(RisingFieldReadyToStartMethod, "LavaRising.ReadyToStart()");
        }

        private void ReportMissingField(FieldInfo field, string displayName)
        {
            if (field == null)
            {
                _log.LogWarning(
                    "PEAK compatibility check: '" + displayName
                    + "' is unavailable; related HUD state may be hidden or use a compatibility fallback.");
            }
        }

        private void ReportMissingMethod(MethodInfo method, string displayName)
        {
            if (method == null)
            {
                _log.LogWarning(
                    "PEAK compatibility check: '" + displayName
                    + "' is unavailable; client-side rising countdown interpolation is disabled.");
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so each key is logged once per
        /// monitor, with the exception's type name and message.
        /// </summary>
        private void ReportOnce(string key, string message, Exception exception)
        {
            if (!_reportedErrors.Add(key))
            {
                return;
            }

            _log.LogWarning(message + " " + exception.GetType().Name + ": " + exception.Message);
        }

        /// <summary>
        /// None carries clearance 0, while UnavailableHazard carries NaN, which marks its clearance
        /// as unknown.
        /// </summary>
        private static HazardState EmptyHazard()
        {
            return new HazardState(HazardKind.None, HazardPhase.None, 0d, false, null, false);
        }

        private static HazardState UnavailableHazard(HazardKind kind)
        {
            return new HazardState(kind, HazardPhase.Unavailable, double.NaN, false, null, false);
        }

        private static HudSnapshot EmptySnapshot()
        {
            return new HudSnapshot(EmptyHazard(), new FireState(false, false, false, null), false);
        }
    }
}
