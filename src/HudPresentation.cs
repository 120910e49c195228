/*
 * Turns a hazard-and-fire snapshot into up to three localized HUD text rows, each with a color
 * tone. HudPresenter.Present works out the tones first, because they carry hysteresis memory from
 * one call to the next. It then builds tuple keys from the rounded display values and reformats
 * only the rows whose key changed. When nothing changed, it returns the previous HudPresentation
 * as is. Tone memory is cleared when the hazard kind changes, on Reset, and when UpdateOptions
 * gets different threshold settings; HudMath supplies unit conversion, second rounding and
 * reconciliation of a locally advanced elapsed timer against observed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeakFogDistance
{
    /// <summary>
    /// Immutable result of one Present call. Present sets a row's tone to Neutral whenever that
    /// row's text is empty, and sets Visible only when at least one row has text.
    /// </summary>
    public readonly struct HudPresentation
    {
        public HudPresentation(bool visible, string primaryText, string secondaryText, string fireText, HudTone primaryTone, HudTone secondaryTone, HudTone fireTone)
        {
            Visible = visible;
            PrimaryText = primaryText;
            SecondaryText = secondaryText;
            FireText = fireText;
            PrimaryTone = primaryTone;
            SecondaryTone = secondaryTone;
            FireTone = fireTone;
        }

        public bool Visible { get; }
        public string PrimaryText { get; }
        public string SecondaryText { get; }
        public string FireText { get; }
        public HudTone PrimaryTone { get; }
        public HudTone SecondaryTone { get; }
        public HudTone FireTone { get; }
    }

    public static class HudMath
    {
        /// <summary>
        /// Exactly 1 / 0.3048, the number of international feet in one meter.
        /// </summary>
        public const double FeetPerMeter = 3.280839895013123;

        /// <summary>
        /// Only the scale is validated; a NaN or infinite unityUnits passes straight through, so 12
        /// units at 0.5 gives 6 m.
        /// </summary>
        public static double UnityUnitsToMeters(double unityUnits, double metersPerUnityUnit)
        {
            if (!IsFinite(metersPerUnityUnit) || metersPerUnityUnit <= 0)
                throw new ArgumentOutOfRangeException(nameof(metersPerUnityUnit), "The Unity-units-to-meters scale must be finite and positive.");
            return unityUnits * metersPerUnityUnit;
        }

        public static double MetersToFeet(double meters) { return meters * FeetPerMeter; }

        /// <summary>
        /// Rounds up, so 0.2 s shows as 1 and 59.01 s as 60, and a countdown never shows 0 while
        /// time remains. NaN, zero and negative values give 0. Values at or above int.MaxValue
        /// saturate rather than overflow the cast.
        /// </summary>
        public static int CeilToDisplaySeconds(double seconds)
        {
            if (double.IsNaN(seconds) || seconds <= 0) return 0;
            if (double.IsPositiveInfinity(seconds) || seconds >= int.MaxValue) return int.MaxValue;
            return (int)Math.Ceiling(seconds);
        }

        /// <summary>
        /// Advances a local estimate by the elapsed time unless paused, and never lets it fall
        /// behind the observed value. Example: estimate 10, previous 9, observed 9.5, elapsed 0.1,
        /// not authoritative: 9.5 + 0.25 is not below 9, so the result is max(10.1, 9.5) = 10.1.
        /// </summary>
        public static double ReconcileSyncedElapsedTimer(
            double currentEstimate,
            double previousObserved,
            double observed,
            double elapsed,
            bool paused,
            bool authoritative,
            double maximum,
            double resetTolerance = 0.25)
        {
            // Every input that is not finite becomes 0 and negatives clamp to 0, so the arithmetic
            // below cannot yield NaN.
            var estimate = IsFinite(currentEstimate) ? Math.Max(0d, currentEstimate) : 0d;
            var previous = IsFinite(previousObserved) ? Math.Max(0d, previousObserved) : 0d;
            var value = IsFinite(observed) ? Math.Max(0d, observed) : 0d;
            var delta = IsFinite(elapsed) ? Math.Max(0d, elapsed) : 0d;
            var tolerance = IsFinite(resetTolerance) ? Math.Max(0d, resetTolerance) : 0d;
            // An authoritative sample, or an observed value that dropped more than the tolerance
            // below the previous one (a timer reset, e.g. 2 after 9), replaces the estimate
            // outright instead of being maxed with it.
            var reconciled = authoritative || value + tolerance < previous
                ? value
                : Math.Max(estimate + (paused ? 0d : delta), value);
            // A NaN, infinite or negative maximum disables the cap.
            return IsFinite(maximum) && maximum >= 0d ? Math.Min(reconciled, maximum) : reconciled;
        }

        public static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>
    /// Stateful: it keeps tone hysteresis and cached row text between calls, so Present results
    /// depend on earlier snapshots passed to the same instance.
    /// </summary>
    public sealed class HudPresenter
    {
        private HudPresenterOptions _options;
        /// <summary>
        /// Last seen hazard kind; Present clears tone memory when it changes, so a warning from one
        /// hazard does not linger into another.
        /// </summary>
        private HazardKind _previousHazardKind;
        /// <summary>
        /// The three previous tones are hysteresis memory: distance, moving-phase ETA, and
        /// countdown-to-start.
        /// </summary>
        private HudTone _previousDistanceTone;
        private HudTone _previousEtaTone;
        private HudTone _previousStartTone;

        private bool _hasCachedPresentation;
        private bool _cachedSpectating;
        /// <summary>
        /// Keys hold values as displayed (rounded distance, ceiled seconds), so changes finer than
        /// the display does not trigger reformatting.
        /// </summary>
        private (HazardKind Kind, bool IsDanger, bool IsInside, bool IsHeating, double Distance, HudTone Tone) _primaryKey;
        private (HazardKind Kind, HazardPhase Phase, bool IsDanger, bool IsInside, double Distance, int Seconds, HudTone Tone) _secondaryKey;
        private (bool Visible, bool IsOut, bool IsPaused, int Seconds) _fireKey;
        private string _primaryText = string.Empty;
        private string _secondaryText = string.Empty;
        private string _fireText = string.Empty;
        /// <summary>
        /// Set by FormatFire together with the fire text, so a cached fire row keeps its tone on
        /// later calls.
        /// </summary>
        private HudTone _fireTone;
        private HudPresentation _cachedPresentation;

        public HudPresenter() : this(new HudPresenterOptions()) { }

        public HudPresenter(HudPresenterOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Stored as a private copy, so later changes to the caller's object have no effect.
            _options = CopyOptions(options);
            Reset();
        }

        // Return a defensive copy; callers can never mutate the active presenter
        // state by changing the object returned from this property.
        public HudPresenterOptions Options => CopyOptions(_options);

        public void UpdateOptions(HudPresenterOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Compared before _options is overwritten. Only a threshold change resets hysteresis;
            // changing language or rows keeps the current tones.
            if (!SeverityOptionsEqual(_options, options)) ResetSeverity();
            _options = CopyOptions(options);
            // Language, unit and row toggles alter text without altering any key, so the cache
            // must be dropped explicitly.
            _hasCachedPresentation = false;
        }

        public HudPresentation Present(HudSnapshot snapshot)
        {
            var hazard = snapshot.Hazard;
            // Must run before the tones are calculated so they start from Neutral for the new
            // hazard.
            if (hazard.Kind != _previousHazardKind)
            {
                ResetSeverity();
                _previousHazardKind = hazard.Kind;
            }
            // Tones are computed on every call, even when the cached result is returned, because
            // these calls also update hysteresis memory.
            var distanceTone = CalculateDistanceTone(hazard);
            var etaTone = CalculateSecondaryTone(hazard);
            var inside = IsInside(hazard);
            // Inside, the shown distance is the depth to safety (negated clearance); outside, it
            // is the clearance. Both are rounded in the display unit. A NaN clearance stays NaN.
            var distance = DisplayDistance(Math.Max(0, inside ? -hazard.ClearanceMeters : hazard.ClearanceMeters));
            // The primary row shows no number when inside and the secondary row shows one only
            // when inside, so each key zeroes the distance its row does not display. NaN distances
            // still compare equal, since double.Equals treats NaN as equal to NaN.
            var primaryKey = (hazard.Kind, hazard.IsDanger, inside, hazard.IsHeating, inside ? 0d : distance, distanceTone);
            var secondaryKey = (hazard.Kind, hazard.Phase, hazard.IsDanger, inside, inside ? distance : 0d, DisplaySeconds(hazard.Seconds), etaTone);
            var fireKey = (snapshot.Fire.Visible, snapshot.Fire.IsOut, snapshot.Fire.IsPaused, DisplaySeconds(snapshot.Fire.Seconds));

            var primaryChanged = !_hasCachedPresentation || !_primaryKey.Equals(primaryKey);
            var secondaryChanged = !_hasCachedPresentation || !_secondaryKey.Equals(secondaryKey);
            var fireChanged = !_hasCachedPresentation || !_fireKey.Equals(fireKey);
            // The spectating prefix is added after caching, so a change in the spectating flag
            // alone also forces a rebuild.
            if (!primaryChanged && !secondaryChanged && !fireChanged && _cachedSpectating == snapshot.Spectating) return _cachedPresentation;
            if (primaryChanged)
            {
                _primaryText = _options.ShowPrimaryRow ? FormatPrimary(hazard, distanceTone) : string.Empty;
                _primaryKey = primaryKey;
            }
            if (secondaryChanged)
            {
                _secondaryText = _options.ShowSecondaryRow ? FormatSecondary(hazard, etaTone) : string.Empty;
                _secondaryKey = secondaryKey;
            }
            if (fireChanged)
            {
                // With the fire row disabled, the tone is still reset to Neutral via EmptyFire.
                _fireText = _options.ShowFireRow ? FormatFire(snapshot.Fire, out _fireTone) : EmptyFire(out _fireTone);
                _fireKey = fireKey;
            }
            // Works on copies so the spectating prefix never enters the cached row strings; each
            // rebuild prefixes fresh text.
            var primaryText = _primaryText;
            var secondaryText = _secondaryText;
            var fireText = _fireText;
            if (snapshot.Spectating && _options.ShowSpectatingIndicator)
                AddSpectatingPrefix(ref primaryText, ref secondaryText, ref fireText);
            var visible = primaryText.Length > 0 || secondaryText.Length > 0 || fireText.Length > 0;

            // Rows with empty text report Neutral whatever tone was computed for them.
            _cachedPresentation = new HudPresentation(
                visible,
                primaryText,
                secondaryText,
                fireText,
                primaryText.Length > 0 ? distanceTone : HudTone.Neutral,
                secondaryText.Length > 0 ? etaTone : HudTone.Neutral,
                fireText.Length > 0 ? _fireTone : HudTone.Neutral);
            _cachedSpectating = snapshot.Spectating;
            _hasCachedPresentation = true;
            return _cachedPresentation;
        }

        /// <summary>
        /// Clears the cache and all tone memory; row strings and keys remain but are ignored until
        /// the next Present rebuilds them.
        /// </summary>
        public void Reset()
        {
            _hasCachedPresentation = false;
            _previousHazardKind = HazardKind.None;
            ResetSeverity();
        }

        /// <summary>
        /// Touches only tone memory, not the cached presentation.
        /// </summary>
        private void ResetSeverity()
        {
            _previousDistanceTone = HudTone.Neutral;
            _previousEtaTone = HudTone.Neutral;
            _previousStartTone = HudTone.Neutral;
        }

        /// <summary>
        /// Checks run in priority order: no hazard, danger, unknown clearance, protected, heating,
        /// then threshold. Only the threshold branch uses hysteresis. Example with warning 50 and
        /// hysteresis 10: 48 gives Warning, then 55 stays Warning (55 ≤ 60), 61 gives Safe, and 55
        /// afterwards stays Safe.
        /// </summary>
        private HudTone CalculateDistanceTone(HazardState hazard)
        {
            if (hazard.Kind == HazardKind.None) { _previousDistanceTone = HudTone.Neutral; return HudTone.Neutral; }
            if (hazard.IsDanger) { _previousDistanceTone = HudTone.Danger; return HudTone.Danger; }
            if (!HudMath.IsFinite(hazard.ClearanceMeters)) { _previousDistanceTone = HudTone.Muted; return HudTone.Muted; }
            if (hazard.Phase == HazardPhase.Protected) { _previousDistanceTone = HudTone.Safe; return HudTone.Safe; }
            if (hazard.IsHeating) { _previousDistanceTone = HudTone.Warning; return HudTone.Warning; }

            var warning = NonNegative(_options.WarningDistanceMeters);
            var recovery = warning + NonNegative(_options.DistanceHysteresisMeters);
            var warningActive = _previousDistanceTone == HudTone.Warning || _previousDistanceTone == HudTone.Danger;
            var crossed = hazard.ClearanceMeters <= warning || (warningActive && hazard.ClearanceMeters <= recovery);
            var tone = crossed ? HudTone.Warning : HudTone.Safe;
            _previousDistanceTone = tone;
            return tone;
        }

        /// <summary>
        /// Danger returns Danger but stores Neutral, and inside returns Warning. Countdown uses the
        /// start threshold with a Neutral calm tone, and Moving uses the ETA threshold with a Safe
        /// calm tone. Other phases give Muted. Each branch clears the memory it is not tracking, so
        /// hysteresis does not carry across phases.
        /// </summary>
        private HudTone CalculateSecondaryTone(HazardState hazard)
        {
            if (hazard.Kind == HazardKind.None) { _previousEtaTone = HudTone.Neutral; return HudTone.Neutral; }
            if (hazard.IsDanger) { _previousEtaTone = HudTone.Neutral; _previousStartTone = HudTone.Neutral; return HudTone.Danger; }
            if (IsInside(hazard)) { _previousEtaTone = HudTone.Neutral; _previousStartTone = HudTone.Neutral; return HudTone.Warning; }

            if (hazard.Phase == HazardPhase.Countdown)
            {
                _previousEtaTone = HudTone.Neutral;
                _previousStartTone = ThresholdTone(hazard.Seconds, _options.WarningStartSeconds, _previousStartTone, HudTone.Neutral);
                return _previousStartTone;
            }

            _previousStartTone = HudTone.Neutral;
            if (hazard.Phase != HazardPhase.Moving) { _previousEtaTone = HudTone.Neutral; return HudTone.Muted; }
            if (!HasUsableSeconds(hazard.Seconds)) { _previousEtaTone = HudTone.Muted; return HudTone.Muted; }
            _previousEtaTone = ThresholdTone(hazard.Seconds, _options.WarningEtaSeconds, _previousEtaTone, HudTone.Safe);
            return _previousEtaTone;
        }

        /// <summary>
        /// Unusable seconds give the calm tone. Example with warning 30 and hysteresis 5: 29 gives
        /// Warning, 33 stays Warning after a Warning, and 36 gives calm. Countdown and ETA share
        /// EtaHysteresisSeconds.
        /// </summary>
        private HudTone ThresholdTone(double? seconds, double warningSeconds, HudTone previous, HudTone calmTone)
        {
            if (!HasUsableSeconds(seconds)) return calmTone;
            var value = seconds.GetValueOrDefault();
            var warning = NonNegative(warningSeconds);
            var recovery = warning + NonNegative(_options.EtaHysteresisSeconds);
            var warningActive = previous == HudTone.Warning;
            return value <= warning || (warningActive && value <= recovery) ? HudTone.Warning : calmTone;
        }

        /// <summary>
        /// A leading "! " marks the Warning tone in text as well as in color. A NaN clearance
        /// reaches FormatDistance and is shown as unknown.
        /// </summary>
        private string FormatPrimary(HazardState hazard, HudTone tone)
        {
            if (hazard.Kind == HazardKind.None) return string.Empty;
            var name = HazardName(hazard.Kind);
            if (hazard.IsDanger) return name + ": " + Text("DANGER", "ОПАСНО", "НЕБЕЗПЕКА");
            if (IsInside(hazard)) return "! " + name + ": " + Text("INSIDE", "ВНУТРИ", "ВСЕРЕДИНІ");
            var value = name + ": " + FormatDistance(Math.Max(0, hazard.ClearanceMeters));
            if (hazard.IsHeating) value += " · " + Text("HEAT", "ЖАР", "ЖАР");
            return tone == HudTone.Warning ? "! " + value : value;
        }

        /// <summary>
        /// Inside takes precedence over every phase and shows the distance to safety. A phase not
        /// listed in the switch yields an empty row.
        /// </summary>
        private string FormatSecondary(HazardState hazard, HudTone tone)
        {
            if (hazard.Kind == HazardKind.None) return string.Empty;
            if (IsInside(hazard))
            {
                var toSafety = Math.Max(0, -hazard.ClearanceMeters);
                return Text("TO SAFETY", "ДО БЕЗОПАСНОСТИ", "ДО БЕЗПЕКИ") + ": " + FormatDistance(toSafety);
            }
            string value;
            switch (hazard.Phase)
            {
                case HazardPhase.WaitingForTeam: value = Text("WAITING FOR TEAM", "ОЖИДАНИЕ ГРУППЫ", "ОЧІКУВАННЯ ГРУПИ"); break;
                case HazardPhase.WaitingForTrigger: value = Text("WAITING TO START", "ОЖИДАНИЕ СТАРТА", "ОЧІКУВАННЯ СТАРТУ"); break;
                case HazardPhase.Countdown: value = Text("START", "СТАРТ", "СТАРТ") + ": " + FormatOptionalTime(hazard.Seconds); break;
                case HazardPhase.Moving: value = EtaLabel() + ": " + FormatOptionalTime(hazard.Seconds); break;
                case HazardPhase.Receding: value = Text("RECEDING", "ОТСТУПАЕТ", "ВІДСТУПАЄ"); break;
                case HazardPhase.Paused: value = Text("START", "СТАРТ", "СТАРТ") + ": " + FormatOptionalTime(hazard.Seconds) + " · " + Text("PAUSED", "ПАУЗА", "ПАУЗА"); break;
                case HazardPhase.Stopped: value = Text("STOPPED", "НЕ ДВИЖЕТСЯ", "НЕ РУХАЄТЬСЯ"); break;
                case HazardPhase.Unavailable: value = EtaLabel() + ": " + Text("UNKNOWN", "НЕИЗВЕСТНО", "НЕВІДОМО"); break;
                case HazardPhase.OutOfReach: value = Text("NO CONTACT", "НЕ ДОСТИГНЕТ", "НЕ ДОСЯГНЕ"); break;
                case HazardPhase.Protected: value = Text("PROTECTED", "ПОД ЗАЩИТОЙ", "ПІД ЗАХИСТОМ"); break;
                default: return string.Empty;
            }
            return tone == HudTone.Warning ? "! " + value : value;
        }

        /// <summary>
        /// Out is checked before paused, so an extinguished fire shows OUT with Danger even if
        /// paused. A paused fire with unusable seconds shows "--:--".
        /// </summary>
        private string FormatFire(FireState fire, out HudTone tone)
        {
            if (!fire.Visible) { tone = HudTone.Neutral; return string.Empty; }
            var label = Text("FIRE", "КОСТЁР", "ВОГНИЩЕ");
            if (fire.IsOut) { tone = HudTone.Danger; return label + ": " + Text("OUT", "ПОГАС", "ЗГАСЛО"); }
            if (fire.IsPaused)
            {
                tone = HudTone.Muted;
                return label + ": " + FormatOptionalTime(fire.Seconds) + " · " + Text("PAUSED", "ПАУЗА", "ПАУЗА");
            }
            if (!HasUsableSeconds(fire.Seconds)) { tone = HudTone.Muted; return label + ": --:--"; }
            tone = HudTone.Safe;
            return label + ": " + FormatTime(fire.Seconds.GetValueOrDefault());
        }

        private static string EmptyFire(out HudTone tone) { tone = HudTone.Neutral; return string.Empty; }

        /// <summary>
        /// Only the first non-empty row gets the label, so it appears once.
        /// </summary>
        private void AddSpectatingPrefix(ref string primaryText, ref string secondaryText, ref string fireText)
        {
            var label = Text("SPECTATING", "НАБЛЮДЕНИЕ", "СПОСТЕРЕЖЕННЯ") + " · ";
            if (primaryText.Length > 0) { primaryText = label + primaryText; return; }
            if (secondaryText.Length > 0) { secondaryText = label + secondaryText; return; }
            if (fireText.Length > 0) fireText = label + fireText;
        }

        private string HazardName(HazardKind kind)
        {
            switch (kind)
            {
                case HazardKind.Fog: return Text("FOG", "ТУМАН", "ТУМАН");
                case HazardKind.Lava: return Text("LAVA", "ЛАВА", "ЛАВА");
                case HazardKind.Gloom: return Text("GLOOM", "МГЛА", "МОРОК");
                case HazardKind.LostSouls: return Text("LOST SOULS", "ПОТЕРЯННЫЕ ДУШИ", "ЗАБЛУКАЛІ ДУШІ");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Rounds to one decimal, halves away from zero; 10 m in feet becomes 32.8. A non-finite
        /// result becomes NaN, which FormatDistance shows as unknown.
        /// </summary>
        private double DisplayDistance(double meters)
        {
            var value = _options.DistanceUnit == HudDistanceUnit.Feet ? HudMath.MetersToFeet(meters) : meters;
            return HudMath.IsFinite(value) ? Math.Round(value, 1, MidpointRounding.AwayFromZero) : double.NaN;
        }

        /// <summary>
        /// -1 marks unusable seconds. Real values are never below 0, so the key still changes when
        /// the seconds become known.
        /// </summary>
        private static int DisplaySeconds(double? seconds) { return HasUsableSeconds(seconds) ? HudMath.CeilToDisplaySeconds(seconds.GetValueOrDefault()) : -1; }

        private string FormatDistance(double meters)
        {
            var value = DisplayDistance(meters);
            if (!HudMath.IsFinite(value)) return Text("UNKNOWN", "НЕИЗВЕСТНО", "НЕВІДОМО");
            var unit = _options.DistanceUnit == HudDistanceUnit.Feet ? Text("ft", "фт", "фт") : Text("m", "м", "м");
            // Formatted invariantly, then switched to a decimal comma for Russian and Ukrainian,
            // e.g. 12.5 m shows as "12,5 м".
            var number = value.ToString("0.0", CultureInfo.InvariantCulture);
            if (_options.Language != HudLanguage.English) number = number.Replace('.', ',');
            return number + " " + unit;
        }

        private string FormatOptionalTime(double? seconds) { return HasUsableSeconds(seconds) ? FormatTime(seconds.GetValueOrDefault()) : "--:--"; }

        /// <summary>
        /// Seconds are ceiled first: 125.2 gives 126, shown as "02:06". Minutes are not capped at
        /// 59, so 3600 s shows "60:00".
        /// </summary>
        private static string FormatTime(double seconds)
        {
            var whole = HudMath.CeilToDisplaySeconds(seconds);
            var minutes = whole / 60;
            var remainder = whole % 60;
            return minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + remainder.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any language other than Russian or Ukrainian falls back to English.
        /// </summary>
        private string Text(string english, string russian, string ukrainian)
        {
            switch (_options.Language)
            {
                case HudLanguage.Russian: return russian;
                case HudLanguage.Ukrainian: return ukrainian;
                default: return english;
            }
        }
        private string EtaLabel() { return Text("ETA", "ДО КОНТАКТА", "ДО КОНТАКТУ"); }
        /// <summary>
        /// Danger always counts as inside. A negative finite clearance means inside, while NaN or
        /// infinite clearance does not.
        /// </summary>
        private static bool IsInside(HazardState hazard) { return hazard.IsDanger || (HudMath.IsFinite(hazard.ClearanceMeters) && hazard.ClearanceMeters < 0); }
        /// <summary>
        /// Null, NaN, infinite and negative seconds are all treated as unknown.
        /// </summary>
        private static bool HasUsableSeconds(double? seconds) { return seconds.HasValue && HudMath.IsFinite(seconds.Value) && seconds.Value >= 0; }
        private static double NonNegative(double value) { return HudMath.IsFinite(value) ? Math.Max(0, value) : 0; }
        /// <summary>
        /// Only threshold fields are compared; these are the ones that decide tone hysteresis.
        /// </summary>
        private static bool SeverityOptionsEqual(HudPresenterOptions left, HudPresenterOptions right)
        {
            return left.WarningDistanceMeters.Equals(right.WarningDistanceMeters)
                && left.WarningEtaSeconds.Equals(right.WarningEtaSeconds)
                && left.WarningStartSeconds.Equals(right.WarningStartSeconds)
                && left.DistanceHysteresisMeters.Equals(right.DistanceHysteresisMeters)
                && left.EtaHysteresisSeconds.Equals(right.EtaHysteresisSeconds);
        }

        /// <summary>
        /// Copies property by property. A property added to HudPresenterOptions but not listed here
        /// falls back to its default in every copy.
        /// </summary>
        private static HudPresenterOptions CopyOptions(HudPresenterOptions source)
        {
            return new HudPresenterOptions
            {
                Language = source.Language,
                DistanceUnit = source.DistanceUnit,
                WarningDistanceMeters = source.WarningDistanceMeters,
                WarningEtaSeconds = source.WarningEtaSeconds,
                WarningStartSeconds = source.WarningStartSeconds,
                DistanceHysteresisMeters = source.DistanceHysteresisMeters,
                EtaHysteresisSeconds = source.EtaHysteresisSeconds,
                ShowPrimaryRow = source.ShowPrimaryRow,
                ShowSecondaryRow = source.ShowSecondaryRow,
                ShowFireRow = source.ShowFireRow,
                ShowSpectatingIndicator = source.ShowSpectatingIndicator
            };
        }
    }
}
