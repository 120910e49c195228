/*
 * Runs the HUD as a BepInEx plugin. Awake builds the config, monitor and presenter and hooks scene
 * events, and Update drives everything each frame. Monitoring starts or stops according to the
 * enabled setting, a session toggle key and gameplay readiness, and each start resets the monitor
 * and presenter. While active, it samples at a clamped rate: options are reapplied when the config
 * revision or resolved language changes, then a snapshot is captured, presented and handed to
 * HudController. A failed sample hides the HUD and retries with doubling backoff, and scene loads
 * or unloads reset all state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFogDistance
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("PEAK.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calvanor.peak.fogdistance";
        public const string PluginName = "PEAK Fog Distance";
        public const string PluginVersion = "1.6.0";

        /// <summary>
        /// Sampling is clamped to 1–30 Hz. Failure retries wait 0.5 s at first and double up to 8
        /// s.
        /// </summary>
        private const float MinimumUpdateRateHz = 1f;
        private const float MaximumUpdateRateHz = 30f;
        private const float DefaultUpdateRateHz = 10f;
        private const float InitialFailureBackoffSeconds = 0.5f;
        private const float MaximumFailureBackoffSeconds = 8f;

        /// <summary>
        /// Keys are built from exception types, so each type is logged once for the plugin's
        /// lifetime.
        /// </summary>
        private readonly HashSet<string> _reportedErrors = new HashSet<string>(StringComparer.Ordinal);
        private PluginConfig _settings;
        private HazardMonitor _monitor;
        private HudPresenter _presenter;
        private HudVisualSettings _visualSettings = HudVisualSettings.Default;
        private HudLanguage _appliedLanguage;
        private int _appliedConfigRevision = -1;
        private float _nextSampleAt;
        private float _failureBackoffSeconds = InitialFailureBackoffSeconds;
        /// <summary>
        /// Flipped by the toggle key and kept only in memory.
        /// </summary>
        private bool _sessionVisible = true;
        /// <summary>
        /// Whether the last successful presentation had any text; it is combined with UI gating on
        /// every frame.
        /// </summary>
        private bool _presentationVisible;
        private bool _monitoringActive;

        private void Awake()
        {
            _settings = new PluginConfig(Config, Logger);
            _monitor = new HazardMonitor(Logger);
            // The language and revision applied here are recorded so that Update can detect later
            // changes.
            _appliedLanguage = _settings.ResolveLanguage();
            _presenter = new HudPresenter(_settings.CreatePresenterOptions(_appliedLanguage));
            _visualSettings = _settings.CreateVisualSettings();
            _appliedConfigRevision = _settings.Revision;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Press " + _settings.ToggleKey.Value + " to toggle the HUD.");
        }

        private void Update()
        {
            var settings = _settings;
            var monitor = _monitor;
            var presenter = _presenter;
            // Guards frames that run before Awake has created these objects.
            if (settings == null || monitor == null || presenter == null) return;

            if (settings.ToggleKey.Value.IsDown())
            {
                _sessionVisible = !_sessionVisible;
                Logger.LogInfo("FogDistance HUD " + (_sessionVisible ? "shown" : "hidden") + " for this session.");
            }

            // Gameplay gating stops monitoring and resets state, while UI gating (pause menu,
            // blocked input) only hides the HUD and keeps hysteresis and cache intact.
            var gameplayAllowed = settings.Enabled.Value && _sessionVisible && IsGameplayReady();
            var uiAllowed = gameplayAllowed && IsAllowedByGameUi(settings);
            if (!gameplayAllowed)
            {
                // Resets happen only on the transition out of monitoring, not on every idle frame.
                if (_monitoringActive)
                {
                    monitor.ResetSceneState();
                    presenter.Reset();
                    _nextSampleAt = 0f;
                    _failureBackoffSeconds = InitialFailureBackoffSeconds;
                }
                _monitoringActive = false;
                _presentationVisible = false;
                HudController.SetVisible(false);
                return;
            }

            // Each new monitoring period starts from fresh monitor and presenter state, and
            // samples immediately because _nextSampleAt is 0.
            if (!_monitoringActive)
            {
                monitor.ResetSceneState();
                presenter.Reset();
                _nextSampleAt = 0f;
                _failureBackoffSeconds = InitialFailureBackoffSeconds;
                _presentationVisible = false;
                _monitoringActive = true;
            }

            // Applied before sampling so that a UI change hides the HUD at once, even on frames
            // that take no sample.
            HudController.SetVisible(_presentationVisible && uiAllowed);
            var now = Time.unscaledTime;
            if (now >= _nextSampleAt)
            {
                var requestedRate = settings.UpdateRateHz.Value;
                // A NaN or infinite rate falls back to 10 Hz. 60 clamps to 30, so the next sample
                // is 1/30 s later.
                var updateRate = Mathf.Clamp(float.IsFinite(requestedRate) ? requestedRate : DefaultUpdateRateHz, MinimumUpdateRateHz, MaximumUpdateRateHz);
                // Scheduled before the try block, so a successful sample waits one interval. The
                // catch replaces this time with the backoff.
                _nextSampleAt = now + 1f / updateRate;
                try
                {
                    var revision = settings.Revision;
                    var language = settings.ResolveLanguage();
                    // Either a new config revision or a different resolved language rebuilds
                    // options. UpdateOptions itself decides whether tone hysteresis resets.
                    if (_appliedConfigRevision != revision || _appliedLanguage != language)
                    {
                        presenter.UpdateOptions(settings.CreatePresenterOptions(language));
                        _visualSettings = settings.CreateVisualSettings();
                        _appliedConfigRevision = revision;
                        _appliedLanguage = language;
                    }
                    var snapshot = monitor.Capture(settings.FireOutMessageSeconds.Value);
                    var presentation = presenter.Present(snapshot);
                    HudController.Apply(presentation, _visualSettings);
                    _presentationVisible = presentation.Visible;
                    // One success returns the backoff to its initial 0.5 s.
                    _failureBackoffSeconds = InitialFailureBackoffSeconds;
                }
                catch (Exception exception)
                {
                    ReportOnce("sample:" + exception.GetType().FullName, "Could not refresh the FogDistance HUD; it will retry with backoff.", exception);
                    _presentationVisible = false;
                    _nextSampleAt = now + _failureBackoffSeconds;
                    // Successive failures wait 0.5, 1, 2, 4, then 8 s repeatedly.
                    _failureBackoffSeconds = Mathf.Min(MaximumFailureBackoffSeconds, _failureBackoffSeconds * 2f);
                }
            }
            // Applied again so the result of this frame's sample takes effect immediately.
            HudController.SetVisible(_presentationVisible && uiAllowed);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) { ResetForSceneChange(); }
        private void OnSceneUnloaded(Scene scene) { ResetForSceneChange(); }

        /// <summary>
        /// Unsubscribes the scene handlers registered in Awake and releases config and HUD
        /// resources.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            _settings?.Dispose();
            HudController.Cleanup();
        }

        /// <summary>
        /// Resets unconditionally and clears _monitoringActive, so the next allowed frame goes
        /// through the fresh-start path again.
        /// </summary>
        private void ResetForSceneChange()
        {
            _monitor?.ResetSceneState();
            _presenter?.Reset();
            _nextSampleAt = 0f;
            _failureBackoffSeconds = InitialFailureBackoffSeconds;
            _presentationVisible = false;
            _monitoringActive = false;
            HudController.SetVisible(false);
        }

        private static bool IsGameplayReady()
        {
            return GameHandler.IsInGameplayScene
                && GameHandler.IsOnIsland
                && Character.localCharacter != null;
        }

        /// <summary>
        /// The pause-menu check runs first. A missing GUIManager never blocks the HUD.
        /// </summary>
        private static bool IsAllowedByGameUi(PluginConfig settings)
        {
            var guiManager = GUIManager.instance;
            if (settings.HideInPauseMenu.Value && GUIManager.InPauseMenu) return false;
            return !settings.HideWhenInputIsBlocked.Value || guiManager == null || !guiManager.windowBlockingInput;
        }

        private void ReportOnce(string key, string message, Exception exception)
        {
            // HashSet.Add returns false for a key already present, which suppresses repeat
            // warnings.
            if (!_reportedErrors.Add(key)) return;
            Logger.LogWarning(message + " " + exception.GetType().Name + ": " + exception.Message);
        }
    }
}
