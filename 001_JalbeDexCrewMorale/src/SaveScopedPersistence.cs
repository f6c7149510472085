/*
 * Keeps the morale value and the player's PC balance per save file. The active save is identified
 * by a file name read through reflection from GameNetworkManager, and values are read and written
 * through Easy Save 3 methods found by reflection. When the save changes, all per-save state is
 * reset. Morale is loaded at once, while the PC balance is queued as a restore. Tick must run
 * repeatedly: it detects save and lobby changes, applies and re-verifies the queued balance after
 * a delay, and flushes values marked dirty once their debounce deadline passes. The two Harmony
 * patches at the end feed this class from round start and from the game's own save.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JalbeDex.CrewMorale
{
    /// <summary>
    /// Save-scoped persistence for Morale and the player's PC balance.
    ///
    /// Values are written through the Easy Save 3 API with fixed keys into the
    /// file named by the game's current save. On startup each key is read only
    /// when it exists in that save; missing keys initialize the new save from
    /// current in-game values instead of inheriting another save's state.
    ///
    /// Saves are debounced and also forced through GameNetworkManager.SaveGameValues.
    /// After a lobby appears, the stored PC balance is re-applied and verified for
    /// several seconds to correct late overwrites.
    /// </summary>
    internal static class SaveScopedPersistence
    {
        /// <summary>
        /// The same keys are used in every save; values are kept apart only by the file argument
        /// passed to Easy Save.
        /// </summary>
        private const string MoraleKey = "JalbeDex.CrewMorale.Morale";
        private const string PcKey = "JalbeDex.CrewMorale.PlayerCredits";

        private static Type _es3Type;
        private static MethodInfo _saveGeneric;
        private static MethodInfo _loadGeneric;
        private static MethodInfo _keyExists;
        /// <summary>
        /// Makes the Easy Save lookup a one-time attempt; a failed lookup is not repeated, and
        /// persistence stays unavailable afterwards.
        /// </summary>
        private static bool _scanned;

        private static string _activeSave;
        private static bool _loadedForActiveSave;
        private static bool _moraleDirty;
        private static bool _pcDirty;
        /// <summary>
        /// Balance that Tick keeps forcing onto the live balance until the verify window ends;
        /// while set, PC saves are held back.
        /// </summary>
        private static int? _pendingPcRestore;
        /// <summary>
        /// Set when the save has no stored balance, so Tick writes the current live balance into it
        /// once.
        /// </summary>
        private static bool _initializePcFromLgu;
        /// <summary>
        /// The timestamps use Time.unscaledTime, so pausing or time scaling does not stretch the
        /// delays.
        /// </summary>
        private static float _nextWriteAt;
        private static float _nextPcRestoreAttempt;
        private static float _pcRestoreNotBefore;
        private static float _pcRestoreVerifyUntil;
        private static int _pcRestoreCorrections;
        /// <summary>
        /// Instance ID of the last StartOfRound seen; a different nonzero ID counts as a new lobby.
        /// </summary>
        private static int _observedRoundInstanceId;

        /// <summary>
        /// Called after StartOfRound.Start. Unlike the save switch in Tick, this switch does not
        /// flush first, so dirty values are cleared rather than written to the old file.
        /// </summary>
        internal static void HandleRoundStart()
        {
            var save = TryGetSaveFileName();
            if (string.IsNullOrWhiteSpace(save))
                return;

            if (!string.Equals(_activeSave, save, StringComparison.Ordinal))
            {
                _activeSave = save;
                _loadedForActiveSave = false;
                _moraleDirty = false;
                _pcDirty = false;
                _pendingPcRestore = null;
                _initializePcFromLgu = false;
                _pcRestoreNotBefore = 0f;
                _pcRestoreVerifyUntil = 0f;
                _pcRestoreCorrections = 0;
            }

            // Morale stays in memory once loaded, so a save that is already loaded only needs its
            // PC restore queued again for the new round.
            if (!_loadedForActiveSave)
                LoadActiveSave();
            else
                QueuePcLoadForActiveSave();
        }

        internal static void Tick()
        {
            var save = TryGetSaveFileName();
            bool roundStartHandled = false;

            if (!string.IsNullOrWhiteSpace(save) && !string.Equals(_activeSave, save, StringComparison.Ordinal))
            {
                // Flushed before _activeSave changes, because FlushNow writes to _activeSave, so
                // pending values still reach the old file.
                FlushNow();
                _activeSave = save;
                _loadedForActiveSave = false;
                _moraleDirty = false;
                _pcDirty = false;
                _pendingPcRestore = null;
                _initializePcFromLgu = false;
                _pcRestoreNotBefore = 0f;
                _pcRestoreVerifyUntil = 0f;
                _pcRestoreCorrections = 0;
            }

            if (!_loadedForActiveSave && !string.IsNullOrWhiteSpace(_activeSave))
            {
                LoadActiveSave();
                // LoadActiveSave already queued the PC restore, so the lobby check below must not
                // queue it a second time in the same tick.
                roundStartHandled = true;
            }

            // A new StartOfRound instance for the active save means a fresh lobby:
            // queue the verified PC restore for it.
            int roundInstanceId = 0;
            try
            {
                var round = StartOfRound.Instance;
                if (round != null)
                    roundInstanceId = round.GetInstanceID();
            }
            catch { }

            if (roundInstanceId == 0)
            {
                // Zero means no round object exists, and clearing the ID lets the next round
                // instance be treated as new.
                _observedRoundInstanceId = 0;
            }
            else if (!string.IsNullOrWhiteSpace(_activeSave) && roundInstanceId != _observedRoundInstanceId)
            {
                _observedRoundInstanceId = roundInstanceId;
                if (!roundStartHandled)
                {
                    CrewMoralePlugin.PluginLogger?.LogInfo($"PC SESSION: detected new lobby instance {roundInstanceId} for {_activeSave}; queueing restore.");
                    QueuePcLoadForActiveSave();
                }
            }

            // Restore work waits for the not-before delay and then retries at most every 0.5s.
            if ((_pendingPcRestore.HasValue || _initializePcFromLgu) && Time.unscaledTime >= _pcRestoreNotBefore && Time.unscaledTime >= _nextPcRestoreAttempt)
            {
                _nextPcRestoreAttempt = Time.unscaledTime + 0.5f;

                if (_pendingPcRestore.HasValue)
                {
                    var expected = _pendingPcRestore.Value;
                    // If the live balance cannot be read, nothing changes and the attempt repeats
                    // after 0.5s.
                    if (LGUCurrencyIntegration.TryGetLocalBalance(out var current))
                    {
                        if (current != expected && LGUCurrencyIntegration.TrySetLocalBalance(expected))
                        {
                            _pcRestoreCorrections++;
                            CrewMoralePlugin.PluginLogger?.LogInfo($"PC LOAD: corrected late LGU overwrite {current} -> {expected} for {_activeSave}.");
                        }

                        // Corrections continue through the whole verify window. Example: queued at
                        // t=100, attempts start at 105, the window ends at 120, and the pending
                        // value is cleared at the first attempt at or after 120 that reads the
                        // expected balance.
                        if (Time.unscaledTime >= _pcRestoreVerifyUntil &&
                            LGUCurrencyIntegration.TryGetLocalBalance(out var finalValue) &&
                            finalValue == expected)
                        {
                            _pendingPcRestore = null;
                            CrewMoralePlugin.PluginLogger?.LogInfo($"PC LOAD: verified stable {expected} for {_activeSave} ({_pcRestoreCorrections} correction(s)).");
                        }
                    }
                }
                else if (_initializePcFromLgu && LGUCurrencyIntegration.TryGetLocalBalance(out var currentPc))
                {
                    // A negative live balance is stored as 0; the flag stays set and the write is
                    // retried if the save fails.
                    int normalized = Math.Max(0, currentPc);
                    if (TrySave(PcKey, normalized, _activeSave))
                    {
                        _initializePcFromLgu = false;
                        CrewMoralePlugin.PluginLogger?.LogInfo($"PC LOAD: initialized save-scoped value {normalized} for {_activeSave}.");
                    }
                }
            }

            // Debounced write: any dirty value is flushed once the earliest deadline has passed.
            if ((_moraleDirty || _pcDirty) && Time.unscaledTime >= _nextWriteAt)
                FlushNow();
        }

        /// <summary>
        /// Math.Min keeps the earlier deadline, so repeated marks never push a write later. With no
        /// deadline yet (0) the deadline is now plus 1.5s; an existing deadline 0.4s away is kept.
        /// </summary>
        internal static void MarkMoraleDirty(bool immediate = false)
        {
            _moraleDirty = true;
            if (immediate)
                FlushNow();
            else
                _nextWriteAt = Math.Min(_nextWriteAt <= 0f ? Time.unscaledTime + 1.5f : _nextWriteAt, Time.unscaledTime + 1.5f);
        }

        /// <summary>
        /// Same debounce as morale, but with a 1.0s window.
        /// </summary>
        internal static void MarkPcDirty(bool immediate = false)
        {
            _pcDirty = true;
            if (immediate)
                FlushNow();
            else
                _nextWriteAt = Math.Min(_nextWriteAt <= 0f ? Time.unscaledTime + 1.0f : _nextWriteAt, Time.unscaledTime + 1.0f);
        }

        internal static void FlushNow()
        {
            // Before any save is active, the live file name is used so a forced flush still has a
            // target.
            var save = !string.IsNullOrWhiteSpace(_activeSave) ? _activeSave : TryGetSaveFileName();
            if (string.IsNullOrWhiteSpace(save) || !EnsureEs3())
                return;

            if (_moraleDirty && TrySave(MoraleKey, CrewMoralePlugin.Morale, save))
            {
                _moraleDirty = false;
                CrewMoralePlugin.PluginLogger?.LogInfo($"MORALE SAVE: {CrewMoralePlugin.Morale:0.##} -> {save}");
            }

            // The balance is not saved while a restore is pending, so a temporary game value
            // cannot replace the stored one; _pcDirty stays true and the save happens after
            // verification.
            if (_pcDirty && !_pendingPcRestore.HasValue && LGUCurrencyIntegration.TryGetLocalBalance(out var pc) &&
                TrySave(PcKey, pc, save))
            {
                _pcDirty = false;
                CrewMoralePlugin.PluginLogger?.LogInfo($"PC SAVE: {pc} -> {save}");
            }

            // Set after every flush attempt, so a failed write is retried by Tick no sooner than
            // 1.5s later.
            _nextWriteAt = Time.unscaledTime + 1.5f;
        }

        private static void LoadActiveSave()
        {
            // Returns early while Easy Save is unavailable, which leaves the loaded flag false so
            // later Ticks try again.
            if (_loadedForActiveSave || string.IsNullOrWhiteSpace(_activeSave) || !EnsureEs3())
                return;

            // Marked loaded before reading, so a save whose key is missing or unreadable is not
            // reloaded on every Tick.
            _loadedForActiveSave = true;
            // 55 is used when the starting-morale config entry is null.
            float fallback = CrewMoralePlugin.StartingMorale?.Value ?? 55f;
            if (TryLoad(MoraleKey, _activeSave, fallback, out float morale, out bool moraleUnreadable))
            {
                CrewMoralePlugin.RestoreMoraleFromSave(morale);
                CrewMoralePlugin.PluginLogger?.LogInfo($"MORALE LOAD: restored {CrewMoralePlugin.Morale:0.##} from {_activeSave}.");
            }
            else
            {
                // Initialize truly new save data instead of silently inheriting
                // an unrelated file's in-memory morale.
                CrewMoralePlugin.RestoreMoraleFromSave(fallback);
                // Marked dirty and flushed below, so the new save gets a morale key immediately. A
                // stored value that could not be read is not overwritten with the fallback.
                _moraleDirty = !moraleUnreadable;
                CrewMoralePlugin.PluginLogger?.LogInfo($"MORALE LOAD: no saved value for {_activeSave}; initialized {CrewMoralePlugin.Morale:0.##}.");
            }

            QueuePcLoadForActiveSave();
            if (_moraleDirty)
                FlushNow();
        }

        private static void QueuePcLoadForActiveSave()
        {
            if (string.IsNullOrWhiteSpace(_activeSave) || !EnsureEs3())
                return;

            // TryLoad returns false both for a missing key and for a failed read; pcUnreadable
            // tells the two apart.
            if (TryLoad(PcKey, _activeSave, 0, out int pc, out bool pcUnreadable))
            {
                _pendingPcRestore = Math.Max(0, pc);
                _initializePcFromLgu = false;
                // The stored balance is first forced 5s from now, then checked until 20s from now.
                _pcRestoreNotBefore = Time.unscaledTime + 5f;
                _pcRestoreVerifyUntil = Time.unscaledTime + 20f;
                _pcRestoreCorrections = 0;
                _nextPcRestoreAttempt = _pcRestoreNotBefore;
                CrewMoralePlugin.PluginLogger?.LogInfo($"PC LOAD: queued {Math.Max(0, pc)} for post-LGU verification in {_activeSave}.");
            }
            else
            {
                _pendingPcRestore = null;
                // A stored value that could not be read is not overwritten with the live balance.
                _initializePcFromLgu = !pcUnreadable;
                // With no stored balance, the live balance is copied into the save after 10s.
                _pcRestoreNotBefore = Time.unscaledTime + 10f;
                _nextPcRestoreAttempt = _pcRestoreNotBefore;
            }
        }

        /// <summary>
        /// Tries three member names in order, checking the field before the property for each, and
        /// returns the first non-blank value. It returns null if none is found, if the network
        /// manager is missing or on any exception.
        /// </summary>
        private static string TryGetSaveFileName()
        {
            try
            {
                var network = GameNetworkManager.Instance;
                if (network == null) return null;
                var type = network.GetType();
                foreach (var name in new[] { "currentSaveFileName", "currentSaveFile", "saveFileName" })
                {
                    var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        var value = field.GetValue(network)?.ToString();
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                    var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (property != null)
                    {
                        var value = property.GetValue(network)?.ToString();
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Finds the Easy Save members by signature: generic Save(string, T, string), generic
        /// Load(string, string, T) and KeyExists(string, string). All four must be found for the
        /// result to be true.
        /// </summary>
        private static bool EnsureEs3()
        {
            if (_scanned)
                return _es3Type != null && _saveGeneric != null && _loadGeneric != null && _keyExists != null;
            _scanned = true;
            try
            {
                _es3Type = AccessTools.TypeByName("ES3");
                if (_es3Type == null)
                    return false;

                _saveGeneric = _es3Type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "Save" && m.IsGenericMethodDefinition &&
                        m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(string) &&
                        m.GetParameters()[2].ParameterType == typeof(string));

                _loadGeneric = _es3Type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "Load" && m.IsGenericMethodDefinition &&
                        m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(string) &&
                        m.GetParameters()[1].ParameterType == typeof(string) && m.GetParameters()[2].ParameterType.IsGenericParameter);

                _keyExists = _es3Type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "KeyExists" && m.GetParameters().Length == 2 &&
                        m.GetParameters()[0].ParameterType == typeof(string) && m.GetParameters()[1].ParameterType == typeof(string));

                CrewMoralePlugin.PluginLogger?.LogInfo(_saveGeneric != null && _loadGeneric != null && _keyExists != null
                    ? "SAVE PERSISTENCE: save-scoped ES3 backend ready."
                    : "SAVE PERSISTENCE: ES3 methods not found; persistence unavailable.");
            }
            catch (Exception ex)
            {
                CrewMoralePlugin.PluginLogger?.LogInfo("SAVE PERSISTENCE init failed: " + ex.GetBaseException().Message);
            }

            return _es3Type != null && _saveGeneric != null && _loadGeneric != null && _keyExists != null;
        }

        /// <summary>
        /// Closes the generic Save over T and invokes it statically; any exception is logged, and
        /// false is returned so the dirty flag stays set.
        /// </summary>
        private static bool TrySave<T>(string key, T value, string file)
        {
            try
            {
                _saveGeneric.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { key, value, file });
                return true;
            }
            catch (Exception ex)
            {
                CrewMoralePlugin.PluginLogger?.LogInfo($"SAVE WRITE FAILED [{key}] " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// value starts as the fallback. A missing key returns false with unreadable false, and an
        /// exception returns false with unreadable true. Callers use that to avoid overwriting a
        /// stored value they could not read.
        /// </summary>
        private static bool TryLoad<T>(string key, string file, T fallback, out T value, out bool unreadable)
        {
            value = fallback;
            unreadable = false;
            try
            {
                if (_keyExists != null && !Convert.ToBoolean(_keyExists.Invoke(null, new object[] { key, file })))
                    return false;

                var result = _loadGeneric.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { key, file, fallback });
                // A loaded value of another type is converted with Convert.ChangeType, which
                // throws and counts as unreadable if conversion fails.
                value = result is T typed ? typed : (T)Convert.ChangeType(result, typeof(T));
                return true;
            }
            catch (Exception ex)
            {
                CrewMoralePlugin.PluginLogger?.LogInfo($"SAVE LOAD FAILED [{key}] " + ex.GetBaseException().Message);
                unreadable = true;
                return false;
            }
        }
    }

    /// <summary>
    /// Runs after StartOfRound.Start: resets per-round kill tracking, then loads or re-queues
    /// values for the current save.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class RoundStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            EnemyKillIntegration.ResetRound();
            SaveScopedPersistence.HandleRoundStart();
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
    internal static class CrewMoraleSaveGameValuesPatch
    {
        /// <summary>
        /// Runs before the game saves. Both values are marked dirty and then flushed at once, so
        /// they are written with every game save even if unchanged. The currency integration is
        /// then asked to commit its own persistence.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            SaveScopedPersistence.MarkMoraleDirty(false);
            SaveScopedPersistence.MarkPcDirty(false);
            SaveScopedPersistence.FlushNow();
            LGUCurrencyIntegration.TryCommitNativePersistence();
        }
    }
}
