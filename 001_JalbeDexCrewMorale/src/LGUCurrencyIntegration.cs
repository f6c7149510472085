/*
 * Finds the LGU CurrencyManager type by reflection, caches its Instance accessors, its balance
 * property and an AddCurrencyAmount overload, and uses them to read, add to or set the local
 * player's credit wallet. The award, set, read and commit methods all call Initialize first.
 * Initialize scans for types at most once but tries again to resolve the live manager object on
 * every call, because the manager may not exist yet when the scan runs. An award reads the balance
 * before and after calling the add method to decide whether it worked. A confirmed increase marks
 * persistence dirty and calls the manager's own save-like methods. Reflection failures are caught
 * and become false or a log line.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JalbeDex.CrewMorale
{
    internal static class LGUCurrencyIntegration
    {
        /// <summary>
        /// Kept across calls, because Initialize only replaces it when it is given a non-null
        /// logger.
        /// </summary>
        private static ManualLogSource _logger;
        private static Type _currencyManagerType;
        /// <summary>
        /// The chosen AddCurrencyAmount overload. While it is null, TryAwardLocal and
        /// TrySetLocalBalance return false without trying anything.
        /// </summary>
        private static MethodInfo _addCurrencyMethod;
        private static PropertyInfo _currencyAmountProperty;
        private static FieldInfo _instanceField;
        private static PropertyInfo _instanceProperty;
        /// <summary>
        /// The last live manager object seen. It stays cached even if the static Instance later
        /// reads null.
        /// </summary>
        private static object _currencyManagerInstance;
        /// <summary>
        /// Set at the start of ScanType, so a scan that fails or finds nothing is never repeated.
        /// </summary>
        private static bool _typeScanned;

        /// <summary>
        /// Can be called any number of times. After the first scan, each call only refreshes the
        /// cached manager instance.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            _logger = logger ?? _logger;
            if (!_typeScanned)
                ScanType();
            ResolveInstance();
        }

        private static void ScanType()
        {
            _typeScanned = true;
            try
            {
                // The two known full type names are tried first, and the slower scan over every
                // loaded assembly runs only when both miss.
                _currencyManagerType = AccessTools.TypeByName("MoreShipUpgrades.Managers.CurrencyManager")
                    ?? AccessTools.TypeByName("MoreShipUpgrades.CurrencyManager");

                if (_currencyManagerType == null)
                {
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type[] types;
                        // When some types fail to load, ReflectionTypeLoadException still carries
                        // the ones that loaded, with null entries for the failures, so those are
                        // kept. Any other exception skips the whole assembly.
                        try { types = assembly.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                        catch { continue; }

                        // The name must be exactly CurrencyManager and the namespace must contain
                        // MoreShipUpgrades, ignoring case. The first match in assembly order wins.
                        _currencyManagerType = types.FirstOrDefault(t =>
                            t != null &&
                            t.Name == "CurrencyManager" &&
                            (t.Namespace?.IndexOf("MoreShipUpgrades", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);
                        if (_currencyManagerType != null)
                            break;
                    }
                }

                if (_currencyManagerType == null)
                {
                    _logger?.LogInfo("LGU Player Credits integration unavailable: CurrencyManager type not found.");
                    return;
                }

                // Both a static field and a static property named Instance are looked up.
                // ResolveInstance reads the property first and falls back to the field.
                _instanceField = _currencyManagerType.GetField("Instance",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _instanceProperty = _currencyManagerType.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _currencyAmountProperty = _currencyManagerType.GetProperty("CurrencyAmount",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Prefers the exact (int, bool) overload, which TryAwardLocal fills as [amount,
                // false].
                _addCurrencyMethod = _currencyManagerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "AddCurrencyAmount")
                            return false;
                        var p = m.GetParameters();
                        return p.Length == 2 && p[0].ParameterType == typeof(int) && p[1].ParameterType == typeof(bool);
                    });

                // Fallback: among AddCurrencyAmount overloads whose first parameter is int, the
                // one with the fewest parameters wins. For example, (int) is chosen over (int,
                // string).
                _addCurrencyMethod ??= _currencyManagerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                    .Where(m => m.Name == "AddCurrencyAmount")
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault(m =>
                    {
                        var p = m.GetParameters();
                        return p.Length >= 1 && p[0].ParameterType == typeof(int);
                    });

                if (_addCurrencyMethod == null)
                {
                    _logger?.LogInfo("LGU Player Credits integration unavailable: " + _currencyManagerType.FullName + ".AddCurrencyAmount(int...) not found.");
                    return;
                }

                // The type and method are found at this point, but the instance may still be null
                // until the game creates it.
                _logger?.LogInfo("LGU Player Credits integration located: " + _currencyManagerType.FullName + "." + _addCurrencyMethod.Name + ". Waiting for live CurrencyManager.Instance if needed.");
            }
            catch (Exception e)
            {
                _logger?.LogInfo("LGU Player Credits integration init failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the cached instance whenever the static accessor gives null. FindObjectOfType is
        /// only tried when nothing is cached and the add method needs a target. Exceptions are
        /// swallowed, so the caller just gets whatever is cached, possibly null.
        /// </summary>
        private static object ResolveInstance()
        {
            if (_currencyManagerType == null)
                return null;

            try
            {
                object instance = _instanceProperty?.GetValue(null) ?? _instanceField?.GetValue(null);
                if (instance != null)
                    _currencyManagerInstance = instance;

                if (_currencyManagerInstance == null && _addCurrencyMethod is { IsStatic: false })
                {
                    var found = UnityEngine.Object.FindObjectOfType(_currencyManagerType);
                    if (found != null)
                        _currencyManagerInstance = found;
                }
            }
            catch { }
            return _currencyManagerInstance;
        }

        /// <summary>
        /// Awards only when the credited player is this client's local player, matched by reference
        /// or by playerClientId. Credits for any other player return false without touching the
        /// wallet.
        /// </summary>
        internal static bool TryAwardToLocalPlayer(PlayerControllerB creditedPlayer, int amount, string reason)
        {
            if (creditedPlayer == null || amount <= 0)
                return false;

            PlayerControllerB localPlayer = null;
            // Wrapped so that a call made before the network manager exists returns false instead
            // of throwing.
            try { localPlayer = GameNetworkManager.Instance?.localPlayerController; } catch { }
            if (localPlayer == null)
                return false;

            bool samePlayer = creditedPlayer == localPlayer ||
                              creditedPlayer.playerClientId == localPlayer.playerClientId;
            if (!samePlayer)
                return false;

            return TryAwardLocal(amount, reason);
        }

        /// <summary>
        /// Returns true when an increase was seen, and also when the balance could not be read
        /// before or after. True therefore means "confirmed or unverifiable", not strictly
        /// "confirmed".
        /// </summary>
        internal static bool TryAwardLocal(int amount, string reason)
        {
            if (amount <= 0)
                return false;

            Initialize(CrewMoralePlugin.PluginLogger);
            if (_addCurrencyMethod == null)
                return false;

            try
            {
                // A static add method is invoked with a null target, so it needs no live instance.
                object instance = _addCurrencyMethod.IsStatic ? null : ResolveInstance();
                if (!_addCurrencyMethod.IsStatic && instance == null)
                {
                    _logger?.LogInfo("PC REWARD FAILED: " + reason + " | LGU CurrencyManager.Instance is not live yet.");
                    return false;
                }

                bool balanceBeforeReadable = TryGetLocalBalanceInternal(instance, out int balanceBefore);
                var parameters = _addCurrencyMethod.GetParameters();
                // The first argument is the amount. Each later bool parameter gets false. Other
                // parameters get their declared default, or the zero value for value types, or
                // null for reference types.
                object[] args = new object[parameters.Length];
                args[0] = amount;
                for (int i = 1; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(bool))
                        args[i] = false;
                    else if (parameters[i].HasDefaultValue)
                        args[i] = parameters[i].DefaultValue;
                    else if (parameters[i].ParameterType.IsValueType)
                        args[i] = Activator.CreateInstance(parameters[i].ParameterType);
                    else
                        args[i] = null;
                }

                _addCurrencyMethod.Invoke(instance, args);
                bool balanceReadable = TryGetLocalBalanceInternal(instance, out int balanceAfter);
                // Example: reads of 100 before and 150 after, with amount 50, give true and log
                // "100 -> 150". If either read fails, the result is true with no comparison made.
                bool observedIncrease = !balanceBeforeReadable || !balanceReadable || balanceAfter > balanceBefore;
                if (balanceBeforeReadable && balanceReadable)
                {
                    _logger?.LogInfo(observedIncrease
                        ? $"PC REWARD: {reason} +{amount} | {balanceBefore} -> {balanceAfter}"
                        : $"PC REWARD FAILED: {reason} +{amount} | wallet unchanged at {balanceBefore}");
                    // Only a confirmed increase sets the dirty flag and triggers the native save.
                    // Unverified awards do neither.
                    if (observedIncrease)
                    {
                        SaveScopedPersistence.MarkPcDirty(true);
                        TryCommitNativePersistence();
                    }
                }
                else if (CrewMoralePlugin.DebugV2Logging?.Value ?? false)
                {
                    _logger?.LogInfo($"PC REWARD INVOKED: {reason} +{amount} | wallet read unavailable");
                }
                return observedIncrease;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke throws, so
                // the log shows the real cause.
                _logger?.LogInfo("PC REWARD FAILED: " + reason + " | " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Reaches the desired balance by passing the difference to the add method. For example, a
        /// balance of 300 with desired 250 passes -50. A readable balance is required. It returns
        /// true only when a read after the call equals the desired value, and a zero difference
        /// returns true without invoking anything.
        /// </summary>
        internal static bool TrySetLocalBalance(int desired)
        {
            Initialize(CrewMoralePlugin.PluginLogger);
            if (_addCurrencyMethod == null)
                return false;
            try
            {
                object instance = _addCurrencyMethod.IsStatic ? null : ResolveInstance();
                if (!_addCurrencyMethod.IsStatic && instance == null)
                    return false;
                if (!TryGetLocalBalanceInternal(instance, out int before))
                    return false;
                int delta = desired - before;
                if (delta == 0)
                    return true;

                var parameters = _addCurrencyMethod.GetParameters();
                object[] args = new object[parameters.Length];
                args[0] = delta;
                for (int i = 1; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(bool))
                        args[i] = false;
                    else if (parameters[i].HasDefaultValue)
                        args[i] = parameters[i].DefaultValue;
                    else if (parameters[i].ParameterType.IsValueType)
                        args[i] = Activator.CreateInstance(parameters[i].ParameterType);
                    else
                        args[i] = null;
                }
                _addCurrencyMethod.Invoke(instance, args);
                return TryGetLocalBalanceInternal(instance, out int after) && after == desired;
            }
            catch (Exception e)
            {
                _logger?.LogInfo("PC RESTORE FAILED: " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Calls every zero-parameter instance method whose name contains "save" or "persist",
        /// ignoring case. Returns true if at least one call completed without throwing.
        /// </summary>
        internal static bool TryCommitNativePersistence()
        {
            Initialize(CrewMoralePlugin.PluginLogger);
            object instance = ResolveInstance();
            if (_currencyManagerType == null || instance == null)
                return false;

            bool invoked = false;
            try
            {
                // Each method is invoked inside its own try, so one that throws does not stop the
                // rest.
                foreach (var method in _currencyManagerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.GetParameters().Length != 0)
                        continue;
                    string name = method.Name ?? "";
                    if (name.IndexOf("save", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("persist", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // Skips property getters such as a get_Save... accessor, which would otherwise
                    // match the name filter.
                    if (name.StartsWith("get_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        method.Invoke(instance, null);
                        invoked = true;
                        _logger?.LogInfo("PC NATIVE SAVE: invoked LGU " + _currencyManagerType.Name + "." + method.Name + "().");
                    }
                    catch (Exception e)
                    {
                        if (CrewMoralePlugin.DebugV2Logging?.Value ?? false)
                            _logger?.LogDebug("PC NATIVE SAVE skipped " + method.Name + ": " + e.GetBaseException().Message);
                    }
                }
            }
            catch { }
            return invoked;
        }

        /// <summary>
        /// Returns false with balance 0 when the manager or its balance member cannot be read.
        /// </summary>
        internal static bool TryGetLocalBalance(out int balance)
        {
            balance = 0;
            Initialize(CrewMoralePlugin.PluginLogger);
            return TryGetLocalBalanceInternal(ResolveInstance(), out balance);
        }

        /// <summary>
        /// Tries the cached CurrencyAmount property first. Otherwise it checks each candidate name,
        /// property before field, accepting only int. Static members are read with a null target
        /// and so work without an instance. An instance member read with a null target throws, and
        /// that ends as false.
        /// </summary>
        private static bool TryGetLocalBalanceInternal(object target, out int balance)
        {
            balance = 0;
            if (_currencyManagerType == null)
                return false;
            try
            {
                if (_currencyAmountProperty != null && _currencyAmountProperty.PropertyType == typeof(int))
                {
                    balance = (int)_currencyAmountProperty.GetValue(_currencyAmountProperty.GetMethod.IsStatic ? null : target);
                    return true;
                }
                foreach (string name in new[] { "CurrencyAmount", "currencyAmount", "PlayerCredits", "playerCredits", "CurrentCurrency" })
                {
                    var prop = _currencyManagerType.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    if (prop != null && prop.PropertyType == typeof(int))
                    {
                        balance = (int)prop.GetValue(prop.GetMethod.IsStatic ? null : target);
                        return true;
                    }
                    var field = _currencyManagerType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    if (field != null && field.FieldType == typeof(int))
                    {
                        balance = (int)field.GetValue(field.IsStatic ? null : target);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
