/*
 * Keeps one shared crew morale value and applies its effects inside a single Unity plugin
 * behaviour. Awake binds the settings, rewrites a few specific stored values, seeds Morale from
 * StartingMorale and installs Harmony patches, including optional reflective hooks into
 * InsanityMod. Update runs a fixed 0.25-second tick that follows landing and departure edges to
 * rebuild the expedition roster and ship-scrap snapshot, charges deaths, injuries and departures,
 * pays reunion, quota and expedition rewards through ChangeMorale, and raises morale toward a
 * decoration-derived baseline. LateUpdate and OnGUI are display only: a falsified insanity
 * readout, brief screen interference pulses, the morale bar and a priority queue of event popups.
 * The internal static members let other types in the assembly read morale and trigger kill rewards
 * or Last Stand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JalbeDex.CrewMorale
{
    /// <summary>
    /// Both dependencies are soft, so the plugin loads without either one; TryPatchInsanityMod
    /// below looks up InsanityMod's types by name and attaches only the hooks whose methods it
    /// finds.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.insanitymod.lethalcompany", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class CrewMoralePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this ID.
        /// </summary>
        public const string Guid = "jalbedex.crewmorale";
        public const string Name = "JalbeDex Crew Morale";
        public const string Version = "2.2.0";

        /// <summary>
        /// Assigned first in Awake; the static helpers check it for null and skip logging, event
        /// popups or protection lookups while it is unset.
        /// </summary>
        internal static CrewMoralePlugin Instance;
        /// <summary>
        /// Every write goes through Clamp, so the value stays inside MinimumMorale..MaximumMorale;
        /// the 55 only holds until Awake replaces it with the clamped StartingMorale.
        /// </summary>
        internal static float Morale { get; private set; } = 55f;
        /// <summary>
        /// Target that passive recovery climbs toward, equal to StartingMorale plus the capped
        /// decoration bonus and recomputed each tick; while it is still 0, MoveTowardMorale sees a
        /// target at or below morale and does nothing.
        /// </summary>
        internal static float DecorationBaseline { get; private set; } = 0f;
        /// <summary>
        /// Number of decorations that passed the filters in the most recent
        /// RefreshDecorationBaseline scan.
        /// </summary>
        internal static int DecorationCount { get; private set; } = 0;

        internal static ManualLogSource PluginLogger
        { get { return Instance?.Logger; } }

        // ===== Configuration =====
        internal static ConfigEntry<float> StartingMorale;
        /// <summary>
        /// The entries are static so static helpers and patch methods can read them, and they stay
        /// null until Awake binds them, which is why many reads use ?. with a literal fallback.
        /// </summary>
        internal static ConfigEntry<float> MinimumMorale;
        internal static ConfigEntry<float> MaximumMorale;
        internal static ConfigEntry<float> DecorationPriceScaleCredits;
        internal static ConfigEntry<float> DecorationPriceExponent;
        internal static ConfigEntry<float> DecorationMaxMoraleEach;
        internal static ConfigEntry<float> DecorationBonusCap;
        internal static ConfigEntry<float> DeathPenalty;
        internal static ConfigEntry<float> ReunionReward;
        internal static ConfigEntry<float> SurvivorReward;
        internal static ConfigEntry<float> QuotaFulfilledReward;
        internal static ConfigEntry<float> FullCrewShipRecoveryPerSecond;
        internal static ConfigEntry<float> OrbitRecoveryPerSecond;
        internal static ConfigEntry<float> EmptyShipDecayPerSecond;
        internal static ConfigEntry<float> CriticalInjuryPenalty;
        internal static ConfigEntry<int> CriticalInjuryHealthThreshold;
        internal static ConfigEntry<int> CriticalInjuryResetHealth;
        internal static ConfigEntry<float> ZeroScrapExpeditionPenalty;
        internal static ConfigEntry<float> LeftBehindPenalty;
        internal static ConfigEntry<float> MonsterKillReward;
        internal static ConfigEntry<bool> PlayerCreditRewardsEnabled;
        internal static ConfigEntry<int> MonsterKillPlayerCredits;
        internal static ConfigEntry<float> MinorThreatMorale;
        internal static ConfigEntry<float> StandardThreatMorale;
        internal static ConfigEntry<float> DangerousThreatMorale;
        internal static ConfigEntry<float> ExtremeThreatMorale;
        internal static ConfigEntry<int> MinorThreatPc;
        internal static ConfigEntry<int> StandardThreatPc;
        internal static ConfigEntry<int> DangerousThreatPc;
        internal static ConfigEntry<int> ExtremeThreatPc;
        internal static ConfigEntry<string> MinorThreatEnemies;
        internal static ConfigEntry<string> DangerousThreatEnemies;
        internal static ConfigEntry<string> ExtremeThreatEnemies;
        internal static ConfigEntry<int> SuccessfulHaulTier1Credits;
        internal static ConfigEntry<int> SuccessfulHaulTier2Credits;
        internal static ConfigEntry<int> SuccessfulHaulTier3Credits;
        internal static ConfigEntry<int> SuccessfulHaulTier4Credits;
        internal static ConfigEntry<int> ApparatusRecoveryCredits;
        internal static ConfigEntry<int> FullCrewExtractionCredits;
        internal static ConfigEntry<int> AgainstOddsCredits;
        internal static ConfigEntry<int> AgainstOddsHealthThreshold;
        internal static ConfigEntry<int> DangerousMoonTier1Credits;
        internal static ConfigEntry<int> DangerousMoonTier2Credits;
        internal static ConfigEntry<int> DangerousMoonTier3Credits;
        internal static ConfigEntry<bool> HallucinationsEnabled;
        internal static ConfigEntry<float> HallucinationMinimumInsanity;
        internal static ConfigEntry<float> HallucinationCheckSeconds;
        internal static ConfigEntry<float> HallucinationBaseChance;
        internal static ConfigEntry<float> HallucinationGlobalCooldown;
        internal static ConfigEntry<bool> HallucinationAudioEnabled;
        internal static ConfigEntry<bool> HallucinationVisualEnabled;
        internal static ConfigEntry<bool> HallucinationEnvironmentEnabled;
        internal static ConfigEntry<float> HallucinationAudioThreshold;
        internal static ConfigEntry<float> HallucinationVisualThreshold;
        internal static ConfigEntry<float> HallucinationEnvironmentThreshold;
        internal static ConfigEntry<float> HighMoraleSanityGainMultiplier;
        internal static ConfigEntry<float> LowMoraleSanityGainMultiplier;
        internal static ConfigEntry<float> HighMoraleRecoveryMultiplier;
        internal static ConfigEntry<float> LowMoraleRecoveryMultiplier;
        internal static ConfigEntry<float> TZPRecoveryMultiplier;
        internal static ConfigEntry<bool> SanityDebuffsEnabled;
        internal static ConfigEntry<float> SanityDebuffTier1Threshold;
        internal static ConfigEntry<float> SanityDebuffTier2Threshold;
        internal static ConfigEntry<float> SanityDebuffTier3Threshold;
        internal static ConfigEntry<float> SanityDebuffTier1Percent;
        internal static ConfigEntry<float> SanityDebuffTier2Percent;
        internal static ConfigEntry<float> SanityDebuffTier3Percent;
        internal static ConfigEntry<bool> SanityVisualEffectsEnabled;
        internal static ConfigEntry<float> SanityVisualMinimumInsanity;
        internal static ConfigEntry<float> SanityVisualMinimumInterval;
        internal static ConfigEntry<float> SanityVisualMaximumInterval;
        internal static ConfigEntry<float> SanityVisualMaximumDuration;
        internal static ConfigEntry<float> SanityVisualIntensity;
        internal static ConfigEntry<float> SanityVisualHudJitterPixels;
        internal static ConfigEntry<bool> SanityVisualDebugForceEffect;
        internal static ConfigEntry<float> ConfidentLguBonus;
        internal static ConfigEntry<float> ThrivingLguBonus;
        internal static ConfigEntry<float> PeakLguBonus;
        internal static ConfigEntry<float> BrokenInteractionPercent;
        internal static ConfigEntry<float> ShakenInteractionPercent;
        internal static ConfigEntry<float> UneasyInteractionPercent;
        internal static ConfigEntry<float> StableInteractionPercent;
        internal static ConfigEntry<float> ConfidentInteractionPercent;
        internal static ConfigEntry<float> ThrivingInteractionPercent;
        internal static ConfigEntry<float> PeakInteractionPercent;
        internal static ConfigEntry<float> BrokenStaminaPercent;
        internal static ConfigEntry<float> ShakenStaminaPercent;
        internal static ConfigEntry<float> UneasyStaminaPercent;
        internal static ConfigEntry<float> StableStaminaPercent;
        internal static ConfigEntry<float> ConfidentStaminaPercent;
        internal static ConfigEntry<float> ThrivingStaminaPercent;
        internal static ConfigEntry<float> PeakStaminaPercent;
        internal static ConfigEntry<int> HallucinationAudioWeight;
        internal static ConfigEntry<int> HallucinationVisualWeight;
        internal static ConfigEntry<int> HallucinationEnvironmentWeight;
        internal static ConfigEntry<int> HallucinationDebugForceType;
        internal static ConfigEntry<bool> LastStandEnabled;
        internal static ConfigEntry<float> LastStandTriggerMorale;
        internal static ConfigEntry<float> LastStandAfterMorale;
        internal static ConfigEntry<float> LastStandProtectionSeconds;
        internal static ConfigEntry<int> LastStandMinimumHealth;
        internal static ConfigEntry<float> EventHudSeconds;
        internal static ConfigEntry<bool> DebugV2Logging;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<float> HudX;
        internal static ConfigEntry<float> HudY;
        internal static ConfigEntry<float> HudWidth;
        internal static ConfigEntry<float> HudHeight;
        internal static ConfigEntry<float> PlayerCreditsOffsetX;
        internal static ConfigEntry<float> PlayerCreditsOffsetY;
        internal static ConfigEntry<float> SanityHudRaisePixels;
        internal static ConfigEntry<bool> UseStatusColors;
        internal static ConfigEntry<bool> ShowTierDividers;
        internal static ConfigEntry<bool> FakeInsanityHudEnabled;
        internal static ConfigEntry<float> FakeInsanityStartThreshold;
        internal static ConfigEntry<float> FakeInsanityMaxOffset;
        internal static ConfigEntry<float> FakeInsanityUpdateInterval;
        internal static ConfigEntry<float> FakeInsanitySpikeChance;
        internal static ConfigEntry<float> FakeInsanityMaxDuration;
        internal static ConfigEntry<float> FakeInsanityReturnSpeed;

        // ===== Runtime =====
        private Harmony _harmony;
        /// <summary>
        /// Unscaled time at which the next 0.25-second state tick may run.
        /// </summary>
        private float _nextStateTick;
        /// <summary>
        /// Players alive and controlled at the landing edge; the expedition counters walk only this
        /// set, so a player who joins after landing never counts toward living, in-ship, dead or
        /// left-behind totals.
        /// </summary>
        private readonly HashSet<PlayerControllerB> _expeditionRoster = new HashSet<PlayerControllerB>();
        /// <summary>
        /// Roster members whose death has already been charged, so each death costs morale only
        /// once per expedition.
        /// </summary>
        private readonly HashSet<PlayerControllerB> _countedDeadPlayers = new HashSet<PlayerControllerB>();
        /// <summary>
        /// Players currently flagged as critically injured; membership is the hysteresis that stops
        /// the penalty from firing again until health rises above the reset level.
        /// </summary>
        private readonly HashSet<PlayerControllerB> _criticalInjuryActive = new HashSet<PlayerControllerB>();
        /// <summary>
        /// Recorded at the end of every world-state tick.
        /// </summary>
        private bool _wasFullLivingCrewInShip;
        private bool _wasLanded;
        /// <summary>
        /// Set the first time a living roster member is outside the ship while landed; it gates
        /// both the reunion reward and the zero-scrap penalty.
        /// </summary>
        private bool _someoneLeftShipThisExpedition;
        private bool _expeditionHadDeath;
        private bool _reunionAwardedThisExpedition;
        /// <summary>
        /// Roster size at landing, compared with living and returned counts for the reunion reward
        /// and the full-crew PC award.
        /// </summary>
        private int _expeditionStartingCrewCount;
        /// <summary>
        /// Becomes true once any scrap not present at landing is seen in the ship room; it stays
        /// true until the next landing edge.
        /// </summary>
        private bool _recoveredScrapThisExpedition;
        /// <summary>
        /// Instance IDs of scrap already in the ship at landing; items in this set are never
        /// treated as recovered during that expedition.
        /// </summary>
        private readonly HashSet<int> _shipScrapAtLanding = new HashSet<int>();
        /// <summary>
        /// Instance IDs already settled for the local player, either credited to them or claimed by
        /// another holder, so each item is weighed once.
        /// </summary>
        private readonly HashSet<int> _creditedLocalScrap = new HashSet<int>();
        /// <summary>
        /// Running total of scrap value credited to the local player this expedition, later
        /// converted into haul PC.
        /// </summary>
        private int _localRecoveredScrapValue;
        /// <summary>
        /// Set when the local player is seen outside the ship with health below 100; a precondition
        /// for the Against the Odds award.
        /// </summary>
        private bool _localTookFieldDamage;
        private bool _apparatusRecoveredByLocal;
        /// <summary>
        /// Earliest unscaled time for the next hallucination roll; it spaces rolls out even when
        /// they fail.
        /// </summary>
        private float _nextHallucinationCheck;
        /// <summary>
        /// Earliest time another hallucination may fire after a successful one.
        /// </summary>
        private float _hallucinationCooldownUntil;
        /// <summary>
        /// At most one shadow figure exists; a new one replaces this reference after destroying the
        /// old object.
        /// </summary>
        private GameObject _hallucinationVisual;
        private float _hallucinationVisualUntil;
        private Material _hallucinationMaterial;
        private float _hallucinationLightsUntil;
        /// <summary>
        /// Original intensities of lights dimmed by an environment hallucination, keyed by light,
        /// so they can be put back exactly.
        /// </summary>
        private readonly Dictionary<Light, float> _hallucinationLightIntensity = new Dictionary<Light, float>();
        /// <summary>
        /// Audio clips gathered once from loaded resources and reused for every phantom sound.
        /// </summary>
        private readonly List<Object> _hallucinationClips = new List<Object>();
        /// <summary>
        /// Value currently written into InsanityMod's HUD, which may differ from the real insanity.
        /// </summary>
        private float _fakeInsanityDisplayed;
        private float _nextFakeInsanityUpdate;
        private float _fakeInsanityUntil;
        /// <summary>
        /// False while real insanity is below the start threshold; the first frame above it seeds
        /// the display with the true value.
        /// </summary>
        private bool _fakeInsanityInitialized;
        /// <summary>
        /// Makes the "located" log line appear only once per session.
        /// </summary>
        private bool _insanityHudPresentationLocated;
        /// <summary>
        /// Separate System.Random for pulse timing, duration jitter and seeds, so pulse scheduling
        /// never consumes UnityEngine.Random values.
        /// </summary>
        private readonly System.Random _sanityVisualRandom = new System.Random();
        private float _nextSanityVisualEffect;
        private float _sanityVisualEffectStarted;
        private float _sanityVisualEffectUntil;
        /// <summary>
        /// Peak strength of the current pulse in 0..1 before the user Intensity scale.
        /// </summary>
        private float _sanityVisualSeverity;
        /// <summary>
        /// Per-pulse seed that fixes the layout of bars and gaps for the whole pulse.
        /// </summary>
        private int _sanityVisualSeed;
        /// <summary>
        /// The first quota read only records state, so a session that loads with the quota already
        /// met pays nothing.
        /// </summary>
        private bool _quotaStateInitialized;
        private bool _quotaWasFulfilled;
        /// <summary>
        /// -1 means no scan has run yet, so the first RefreshDecorationBaseline records the bonus
        /// without showing a popup.
        /// </summary>
        private float _previousDecorationBonus = -1f;
        private string _eventTitle = "";
        private string _eventDetail = "";
        /// <summary>
        /// Unscaled time when the popup on screen expires; the queue is only served after this
        /// passes.
        /// </summary>
        private float _eventUntil;
        private bool _eventRevealOutsideShip;
        /// <summary>
        /// Priority of the popup on screen; ShowEvent compares new events against it to decide
        /// whether to preempt or queue.
        /// </summary>
        private int _eventPriority;
        /// <summary>
        /// Waiting popups; ProcessHudEventQueue takes the highest priority one whose ship-only rule
        /// allows display.
        /// </summary>
        private readonly List<HudEvent> _eventQueue = new List<HudEvent>();
        /// <summary>
        /// Previous tick's quota-failure flag, used to reset morale only on the rising edge.
        /// </summary>
        private bool _wasQuotaFailureSequence;
        /// <summary>
        /// Unscaled end time of each player's Last Stand grace period; expired entries are pruned
        /// by the tick.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, float> _lastStandProtectedUntil = new Dictionary<PlayerControllerB, float>();
        private GUIStyle _labelStyle, _smallStyle, _pcStyle, _buffStyle, _eventTitleStyle, _eventDetailStyle;
        /// <summary>
        /// One-pixel white texture tinted through GUI.color for every rectangle the HUD and the
        /// screen effect draw.
        /// </summary>
        private Texture2D _pixel;


        /// <summary>
        /// The order matters: every Config.Bind must run before the migrations that rewrite those
        /// entries, before Morale is clamped against the bound range, and before the patches that
        /// read settings at run time.
        /// </summary>
        private void Awake()
        {
            // Set before anything else so Logger-backed helpers and static methods reached from
            // patches find the instance.
            Instance = this;

            // Config.Bind returns the stored value when the key already exists, so each default
            // here applies only to a new config; changing a default does not affect existing
            // files, which is why the migration methods rewrite specific stored values.
            StartingMorale = Config.Bind("Morale", "StartingMorale", 55f,
                "Morale at the beginning of a session.");
            MinimumMorale = Config.Bind("Morale", "MinimumMorale", 0f,
                "Minimum morale.");
            MaximumMorale = Config.Bind("Morale", "MaximumMorale", 100f,
                "Maximum morale.");
            DecorationPriceScaleCredits = Config.Bind("Decorations", "PriceScaleCredits", 200f,
                "Price divisor used by the decoration morale curve.");
            DecorationPriceExponent = Config.Bind("Decorations", "PriceExponent", 1.15f,
                "Exponent used by the decoration morale curve. Values above 1 make expensive decorations more efficient.");
            DecorationMaxMoraleEach = Config.Bind("Decorations", "MaxMoralePerDecoration", 10f,
                "Maximum morale a single decoration can contribute regardless of price.");
            DecorationBonusCap = Config.Bind("Decorations", "DecorationBonusCap", 20f,
                "Maximum total baseline morale supplied by all decorations.");
            DeathPenalty = Config.Bind("Events", "DeathPenalty", 20f,
                "Immediate morale loss per crew death.");
            ReunionReward = Config.Bind("Events", "PerfectReunionReward", 10f,
                "Morale gained when everyone who started the expedition returns to the ship alive after someone has left it.");
            SurvivorReward = Config.Bind("Events", "SurvivorRewardPerPlayer", 2f,
                "Morale gained per surviving member of the expedition starting roster when the expedition ends.");
            QuotaFulfilledReward = Config.Bind("Events", "QuotaFulfilledReward", 15f,
                "Morale gained once when the current quota becomes fulfilled.");
            FullCrewShipRecoveryPerSecond = Config.Bind("Events", "FullCrewShipRecoveryPerSecond",
                0.004166667f, "Passive morale recovery while the full living crew is together inside the ship (+0.25 morale/minute before decor scaling).");
            OrbitRecoveryPerSecond = Config.Bind("Events", "OrbitRecoveryPerSecond",
                0.004166667f, "Additional passive morale recovery while the ship is safely in orbit (+0.25 morale/minute before decor scaling).");
            EmptyShipDecayPerSecond = Config.Bind("Events", "EmptyShipDecayPerSecond",
                0f, "Legacy setting retained for config compatibility. TEST 2 disables passive empty-ship morale decay.");
            CriticalInjuryPenalty = Config.Bind("Events", "CriticalInjuryPenalty", 5f,
                "Morale lost when a living crew member first drops into critical condition.");
            CriticalInjuryHealthThreshold = Config.Bind("Events", "CriticalInjuryHealthThreshold", 25,
                "Health at or below which a living player enters the critical-injury morale state.");
            CriticalInjuryResetHealth = Config.Bind("Events", "CriticalInjuryResetHealth", 50,
                "Health above which that player can trigger a future critical-injury morale event again.");
            ZeroScrapExpeditionPenalty = Config.Bind("Events", "ZeroScrapExpeditionPenalty", 10f,
                "Morale lost when an expedition ends with survivors but no newly recovered scrap brought aboard.");
            LeftBehindPenalty = Config.Bind("Events", "LeftBehindPenalty", 15f,
                "Morale lost per living crew member left outside when the ship departs.");
            MonsterKillReward = Config.Bind("Events", "MonsterKillReward", 10f,
                "Morale gained when a player directly kills an enemy, awarded once per enemy instance.");

            PlayerCreditRewardsEnabled = Config.Bind("V2 - LGU Player Credits", "Enabled", true,
                "Award LGU Player Credits from Crew Morale gameplay events.");
            MonsterKillPlayerCredits = Config.Bind("V2 - LGU Player Credits", "MonsterKillCredits", 5,
                "Legacy flat monster-kill PC value retained for config compatibility; threat tiers are authoritative.");

            MinorThreatMorale = Config.Bind("V2 - Threat Rewards", "MinorMorale", 2f,
                "Morale for a Minor threat kill.");
            MinorThreatPc = Config.Bind("V2 - Threat Rewards", "MinorPC", 1,
                "Personal PC for a Minor threat kill.");
            StandardThreatMorale = Config.Bind("V2 - Threat Rewards", "StandardMorale", 5f,
                "Morale for a Standard/unclassified threat kill.");
            StandardThreatPc = Config.Bind("V2 - Threat Rewards", "StandardPC", 2,
                "Personal PC for a Standard/unclassified threat kill.");
            DangerousThreatMorale = Config.Bind("V2 - Threat Rewards", "DangerousMorale", 8f,
                "Morale for a Dangerous threat kill.");
            DangerousThreatPc = Config.Bind("V2 - Threat Rewards", "DangerousPC", 4,
                "Personal PC for a Dangerous threat kill.");
            ExtremeThreatMorale = Config.Bind("V2 - Threat Rewards", "ExtremeMorale", 12f,
                "Morale for an Extreme threat kill.");
            ExtremeThreatPc = Config.Bind("V2 - Threat Rewards", "ExtremePC", 6,
                "Personal PC for an Extreme threat kill.");
            // Matched by ThreatListContains with partial, case-insensitive comparison in both
            // directions, and Extreme is checked before Dangerous before Minor, so a name that
            // fits several lists takes the highest tier.
            MinorThreatEnemies = Config.Bind("V2 - Threat Rewards", "MinorEnemies",
                "Hoarding bug,Centipede,Snare flea,Spore lizard,Manticoil,Roaming locust",
                "Comma-separated Minor enemy names.");
            DangerousThreatEnemies = Config.Bind("V2 - Threat Rewards", "DangerousEnemies",
                "Flowerman,Bracken,Nutcracker,Butler,Masked,Thumper,Crawler,Baboon hawk",
                "Comma-separated Dangerous enemy names.");
            ExtremeThreatEnemies = Config.Bind("V2 - Threat Rewards", "ExtremeEnemies",
                "Old Bird,ForestGiant,Forest Keeper,Earth Leviathan,Jester",
                "Comma-separated Extreme enemy names. Unlisted enemies are Standard.");
            SuccessfulHaulTier1Credits = Config.Bind("V2 - LGU Player Credits", "SuccessfulHaul100Credits", 1,
                "PC for personally recovering at least 100 credits of unique scrap.");
            SuccessfulHaulTier2Credits = Config.Bind("V2 - LGU Player Credits", "SuccessfulHaul200Credits", 2,
                "PC for personally recovering at least 200 credits of unique scrap.");
            SuccessfulHaulTier3Credits = Config.Bind("V2 - LGU Player Credits", "SuccessfulHaul350Credits", 3,
                "PC for personally recovering at least 350 credits of unique scrap.");
            SuccessfulHaulTier4Credits = Config.Bind("V2 - LGU Player Credits", "SuccessfulHaul500Credits", 5,
                "PC for personally recovering at least 500 credits of unique scrap.");
            ApparatusRecoveryCredits = Config.Bind("V2 - LGU Player Credits", "ApparatusRecoveryCredits", 3,
                "PC for personally recovering the apparatus to the ship.");
            FullCrewExtractionCredits = Config.Bind("V2 - LGU Player Credits", "FullCrewExtractionCredits", 2,
                "PC awarded to each surviving player when the full starting crew extracts alive.");
            AgainstOddsCredits = Config.Bind("V2 - LGU Player Credits", "AgainstTheOddsCredits", 3,
                "PC for extracting at critical health after taking damage away from the ship.");
            AgainstOddsHealthThreshold = Config.Bind("V2 - LGU Player Credits", "AgainstTheOddsHealthThreshold", 25,
                "Maximum extraction health for Against the Odds.");
            DangerousMoonTier1Credits = Config.Bind("V2 - LGU Player Credits", "DangerousMoonTier1Credits", 1,
                "PC for surviving a moderately dangerous moon (risk C/B).");
            DangerousMoonTier2Credits = Config.Bind("V2 - LGU Player Credits", "DangerousMoonTier2Credits", 2,
                "PC for surviving a high-danger moon (risk A/S).");
            DangerousMoonTier3Credits = Config.Bind("V2 - LGU Player Credits", "DangerousMoonTier3Credits", 3,
                "PC for surviving an extreme moon (risk S+/X or equivalent).");
            HallucinationsEnabled = Config.Bind("V2 - Hallucinations", "Enabled", true,
                "Enable client-side psychological hallucination events driven by InsanityMod.");
            HallucinationMinimumInsanity = Config.Bind("V2 - Hallucinations", "MinimumInsanity", 45f,
                "Insanity below this value cannot trigger custom hallucinations.");
            HallucinationCheckSeconds = Config.Bind("V2 - Hallucinations", "CheckSeconds", 5f,
                "Minimum seconds between custom hallucination opportunities. Opportunities are driven by InsanityMod insanity updates, not a separate Crew Morale scheduler.");
            HallucinationBaseChance = Config.Bind("V2 - Hallucinations", "BaseChance", 0.12f,
                "Base chance per InsanityMod-driven opportunity at maximum insanity before morale scaling.");
            HallucinationGlobalCooldown = Config.Bind("V2 - Hallucinations", "GlobalCooldownSeconds", 18f,
                "Minimum time between custom hallucinations.");
            HallucinationAudioEnabled = Config.Bind("V2 - Hallucinations", "AudioEnabled", true,
                "Allow local phantom spatial audio events.");
            HallucinationVisualEnabled = Config.Bind("V2 - Hallucinations", "VisualEnabled", true,
                "Allow local peripheral/doorway shadow events.");
            HallucinationEnvironmentEnabled = Config.Bind("V2 - Hallucinations", "EnvironmentEnabled", true,
                "Allow local camera/environment disturbance events.");
            HallucinationAudioThreshold = Config.Bind("V2 - Hallucinations", "AudioMinimumInsanity", 45f,
                "Minimum insanity for phantom audio.");
            HallucinationVisualThreshold = Config.Bind("V2 - Hallucinations", "VisualMinimumInsanity", 58f,
                "Minimum insanity for shadow/silhouette events.");
            HallucinationEnvironmentThreshold = Config.Bind("V2 - Hallucinations", "EnvironmentMinimumInsanity", 72f,
                "Minimum insanity for environmental disturbances.");
            HallucinationAudioWeight = Config.Bind("V2 - Hallucinations", "AudioWeight", 2,
                "Relative selection weight for phantom-audio events when eligible.");
            HallucinationVisualWeight = Config.Bind("V2 - Hallucinations", "VisualWeight", 1,
                "Relative selection weight for shadow/silhouette events when eligible.");
            HallucinationEnvironmentWeight = Config.Bind("V2 - Hallucinations", "EnvironmentWeight", 1,
                "Relative selection weight for environmental events when eligible.");
            HallucinationDebugForceType = Config.Bind("V2 - Hallucinations", "DebugForceEventType", 0,
                "Testing only: 0=random, 1=audio, 2=visual, 3=environment. Use with BaseChance=1 and a short cooldown to verify an event category.");
            // Runs here because it touches only the Morale and Events entries, all bound above;
            // the effect migration must wait until the interaction and stamina entries exist.
            MigrateLegacyBalanceValues();

            HighMoraleSanityGainMultiplier = Config.Bind("Sanity",
                "HighMoraleSanityGainMultiplier", 0.15f,
                "Legacy endpoint retained for compatibility. v2.0.5 uses status-driven sanity gain; Peak is x0.15.");
            LowMoraleSanityGainMultiplier = Config.Bind("Sanity",
                "LowMoraleSanityGainMultiplier", 3.0f,
                "Legacy endpoint retained for compatibility. v2.0.5 uses status-driven sanity gain; Broken is x3.00.");
            // Recovery at high morale is 60% faster while the penalty at low morale
            // is about 35% slower.
            HighMoraleRecoveryMultiplier = Config.Bind("Sanity",
                "HighMoraleRecoveryMultiplier", 1.6f,
                "At 100 morale, negative insanity change (recovery) is multiplied by this.");
            LowMoraleRecoveryMultiplier = Config.Bind("Sanity",
                "LowMoraleRecoveryMultiplier", 0.65f,
                "At 0 morale, negative insanity change (recovery) is multiplied by this.");
            TZPRecoveryMultiplier = Config.Bind("Sanity",
                "TZPRecoveryMultiplier", 1.765f,
                "Multiplier applied specifically to InsanityMod TZP recovery. The default changes a standard full effect from roughly 17 to 30 raw insanity points before morale scaling.");
            SanityDebuffsEnabled = Config.Bind("V2.2 - Sanity Debuffs", "Enabled", true,
                "Add progressive insanity penalties to interaction speed and stamina efficiency. These stack directly with morale and are shown in the existing INT/STAM HUD values.");
            SanityDebuffTier1Threshold = Config.Bind("V2.2 - Sanity Debuffs", "Tier1Threshold", 60f,
                "Insanity at which the first sanity penalty begins.");
            SanityDebuffTier2Threshold = Config.Bind("V2.2 - Sanity Debuffs", "Tier2Threshold", 75f,
                "Insanity at which the second sanity penalty begins.");
            SanityDebuffTier3Threshold = Config.Bind("V2.2 - Sanity Debuffs", "Tier3Threshold", 90f,
                "Insanity at which the critical sanity penalty begins.");
            SanityDebuffTier1Percent = Config.Bind("V2.2 - Sanity Debuffs", "Tier1Percent", -10f,
                "Interaction and stamina percentage added at Tier 1 insanity.");
            SanityDebuffTier2Percent = Config.Bind("V2.2 - Sanity Debuffs", "Tier2Percent", -25f,
                "Interaction and stamina percentage added at Tier 2 insanity.");
            SanityDebuffTier3Percent = Config.Bind("V2.2 - Sanity Debuffs", "Tier3Percent", -50f,
                "Interaction and stamina percentage added at critical insanity. With default Broken morale, the natural combined total is -150%.");
            SanityVisualEffectsEnabled = Config.Bind("V2.2 - Sanity Visuals", "Enabled", true,
                "Enable short local-only screen/HUD interference pulses driven by real InsanityMod insanity. Disable this for a clean HUD.");
            SanityVisualMinimumInsanity = Config.Bind("V2.2 - Sanity Visuals", "MinimumInsanity", 60f,
                "Real insanity at which intermittent screen/HUD interference can begin.");
            SanityVisualMinimumInterval = Config.Bind("V2.2 - Sanity Visuals", "MinimumIntervalSeconds", 5f,
                "Shortest gap between interference pulses at maximum insanity.");
            SanityVisualMaximumInterval = Config.Bind("V2.2 - Sanity Visuals", "MaximumIntervalSeconds", 24f,
                "Longest gap between interference pulses near the starting threshold.");
            SanityVisualMaximumDuration = Config.Bind("V2.2 - Sanity Visuals", "MaximumDurationSeconds", 0.9f,
                "Maximum duration of a high-insanity interference pulse.");
            SanityVisualIntensity = Config.Bind("V2.2 - Sanity Visuals", "Intensity", 1f,
                "Overall screen/HUD interference strength. Use 0 for no visible effect, 0.5 for reduced intensity or 1 for the intended default.");
            SanityVisualHudJitterPixels = Config.Bind("V2.2 - Sanity Visuals", "MoraleHudJitterPixels", 6f,
                "Maximum brief movement of the Crew Morale HUD during severe interference pulses.");
            SanityVisualDebugForceEffect = Config.Bind("V2.2 - Sanity Visuals", "DebugForceEffect", false,
                "Testing only: continuously trigger the strongest interference pulse regardless of current insanity.");
            ConfidentLguBonus = Config.Bind("V2 - LGU", "ConfidentEffectivenessBonus", 0.05f,
                "Extra effectiveness applied to supported active LGU effects at 70-84 morale.");
            ThrivingLguBonus = Config.Bind("V2 - LGU", "ThrivingEffectivenessBonus", 0.10f,
                "Extra effectiveness applied to supported active LGU effects at 85-99 morale.");
            PeakLguBonus = Config.Bind("V2 - LGU", "PeakEffectivenessBonus", 0.15f,
                "Extra effectiveness applied to supported active LGU effects at 100 morale.");
            BrokenInteractionPercent = Config.Bind("V2 - Interaction Speed", "BrokenPercent", -100f,
                "Interaction contribution at Broken morale. Negative totals use hold-duration scaling, so values below -100 remain meaningful without reaching zero speed.");
            ShakenInteractionPercent = Config.Bind("V2 - Interaction Speed", "ShakenPercent", -50f,
                "Interaction speed change at Shaken morale.");
            UneasyInteractionPercent = Config.Bind("V2 - Interaction Speed", "UneasyPercent", -25f,
                "Interaction speed change at Uneasy morale.");
            StableInteractionPercent = Config.Bind("V2 - Interaction Speed", "StablePercent", 0f,
                "Interaction speed change at Stable morale.");
            ConfidentInteractionPercent = Config.Bind("V2 - Interaction Speed", "ConfidentPercent", 25f,
                "Interaction speed change at Confident morale.");
            ThrivingInteractionPercent = Config.Bind("V2 - Interaction Speed", "ThrivingPercent", 50f,
                "Interaction speed change at Thriving morale.");
            PeakInteractionPercent = Config.Bind("V2 - Interaction Speed", "PeakPercent", 100f,
                "Interaction speed change at Peak morale.");
            BrokenStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "BrokenPercent", -100f,
                "Stamina efficiency change at Broken morale. Negative values increase drain and slow recovery.");
            ShakenStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "ShakenPercent", -50f,
                "Stamina efficiency change at Shaken morale.");
            UneasyStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "UneasyPercent", -25f,
                "Stamina efficiency change at Uneasy morale.");
            StableStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "StablePercent", 0f,
                "Stamina efficiency change at Stable morale.");
            ConfidentStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "ConfidentPercent", 25f,
                "Stamina efficiency change at Confident morale.");
            ThrivingStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "ThrivingPercent", 50f,
                "Stamina efficiency change at Thriving morale.");
            PeakStaminaPercent = Config.Bind("V2 - Stamina Efficiency", "PeakPercent", 100f,
                "Stamina efficiency change at Peak morale. Positive values reduce drain and improve recovery.");
            // Placed after all fourteen interaction and stamina entries are bound, since it reads
            // and rewrites every one of them.
            MigrateV22EffectDefaults();
            LastStandEnabled = Config.Bind("V2 - Last Stand", "Enabled", true,
                "At peak morale, prevent one lethal event and consume peak morale.");
            LastStandTriggerMorale = Config.Bind("V2 - Last Stand", "TriggerMorale", 100f,
                "Morale required for Last Stand to be ready.");
            LastStandAfterMorale = Config.Bind("V2 - Last Stand", "MoraleAfterActivation", 70f,
                "Morale immediately after Last Stand activates.");
            LastStandProtectionSeconds = Config.Bind("V2 - Last Stand", "ProtectionSeconds", 3f,
                "Invulnerability grace period after Last Stand activates.");
            LastStandMinimumHealth = Config.Bind("V2 - Last Stand", "MinimumHealthAfterSave", 20,
                "Minimum health restored when Last Stand prevents death.");
            EventHudSeconds = Config.Bind("V2 - HUD", "EventPopupSeconds", 5f,
                "How long contextual morale event HUD remains visible outside the ship.");
            DebugV2Logging = Config.Bind("V2 - Debug", "VerboseLogging", true,
                "Log LGU hooks, Last Stand triggers/protection, and v2 integration state.");

            ShowHud = Config.Bind("HUD", "ShowMoraleBar", true,
                "Show Crew Morale while the local player is in the ship.");
            // Both are screen fractions: X is the horizontal centre of the bar and Y the top edge
            // of the bar, with labels drawn above it and the effects grid below.
            HudX = Config.Bind("HUD", "X", 0.5f, "Horizontal screen anchor (0 to 1).");
            HudY = Config.Bind("HUD", "Y", 0.76f, "Vertical screen anchor (0 to 1).");
            HudWidth = Config.Bind("HUD", "Width", 260f, "Morale bar width in pixels.");
            HudHeight = Config.Bind("HUD", "Height", 14f, "Morale bar height in pixels.");
            PlayerCreditsOffsetX = Config.Bind("HUD", "PCOffsetX", -180f,
                "Fine horizontal offset for PC on the far-right side of the Decor/Sanity information row.");
            PlayerCreditsOffsetY = Config.Bind("HUD", "PCOffsetY", 0f,
                "Fine vertical offset for PC on the Decor/Sanity information row.");
            // Added to a fixed base of 130 by AdjustInsanityHudPosition, so the default places the
            // ring's anchored Y at 490.
            SanityHudRaisePixels = Config.Bind("HUD", "SanityHudRaisePixels", 360f,
                "Moves InsanityMod's bottom-right sanity ring upward by this many pixels.");
            UseStatusColors = Config.Bind("HUD", "UseStatusColors", true,
                "Color the morale status text and current bar fill by morale tier.");
            ShowTierDividers = Config.Bind("HUD", "ShowTierDividers", true,
                "Draw status-threshold dividers on the morale bar at 20, 35, 50, 70 and 85.");
            FakeInsanityHudEnabled = Config.Bind("Insanity HUD Fake Values", "Enabled", true,
                "At high insanity, make InsanityMod's displayed HUD value drift or lie without changing the real insanity value.");
            FakeInsanityStartThreshold = Config.Bind("Insanity HUD Fake Values", "StartThreshold", 60f,
                "Real insanity where HUD deception begins.");
            FakeInsanityMaxOffset = Config.Bind("Insanity HUD Fake Values", "MaxFakeOffset", 20f,
                "Maximum displayed-value deviation near 100 insanity.");
            FakeInsanityUpdateInterval = Config.Bind("Insanity HUD Fake Values", "UpdateInterval", 0.35f,
                "Seconds between fake-value target changes.");
            FakeInsanitySpikeChance = Config.Bind("Insanity HUD Fake Values", "SpikeChance", 15f,
                "Percent chance per update for a stronger false spike at high insanity.");
            FakeInsanityMaxDuration = Config.Bind("Insanity HUD Fake Values", "MaxFakeDuration", 1.5f,
                "Maximum time a fake target is held before drifting back.");
            FakeInsanityReturnSpeed = Config.Bind("Insanity HUD Fake Values", "ReturnSpeed", 18f,
                "Displayed insanity points per second used when drifting back toward the real value.");

            // MinimumMorale and MaximumMorale are bound by now, so Clamp uses the configured range
            // instead of the 0/100 fallbacks.
            Morale = Clamp(StartingMorale.Value);

            // PatchAll applies the attribute-based patches in this assembly first; each TryPatch
            // call after it attaches optional hooks found by reflection and is expected to cope
            // with the target being absent.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            TryPatchInsanityMod();
            InsanityEventThresholdIntegration.TryPatch(_harmony, Logger);
            LGUIntegration.TryPatch(_harmony, Logger);
            InteractionSpeedIntegration.TryPatch(_harmony, Logger);
            StaminaEfficiencyIntegration.TryPatch(_harmony, Logger);
            MoraleResetIntegration.TryPatch(_harmony, Logger);
            LGUCurrencyIntegration.Initialize(Logger);
            EnemyKillIntegration.TryPatch(_harmony, Logger);

            Logger.LogInfo($"{Name} {Version} loaded. Starting morale: {Morale:0}");
        }

        /// <summary>
        /// Rewrites only stored values that exactly match known earlier defaults, leaving any other
        /// custom value alone; the rewrites run in two passes.
        /// </summary>
        private void MigrateLegacyBalanceValues()
        {
            // Mathf.Approximately is used because the stored floats come back from text and may
            // not compare exactly equal.
            if (Mathf.Approximately(DeathPenalty.Value, 12f))
            {
                DeathPenalty.Value = 18f;
                Logger.LogInfo("Migrated legacy DeathPenalty 12 -> 18.");
            }

            // Any of three known older per-second rates is replaced by the intermediate rate,
            // which the second pass then lowers again.
            if (Mathf.Approximately(FullCrewShipRecoveryPerSecond.Value, 0.2f) ||
                Mathf.Approximately(FullCrewShipRecoveryPerSecond.Value, 0.07f) ||
                Mathf.Approximately(FullCrewShipRecoveryPerSecond.Value, 0.03f))
            {
                FullCrewShipRecoveryPerSecond.Value = 0.00833333f;
                Logger.LogInfo("Migrated legacy full-crew passive recovery -> +0.5 morale/minute.");
            }
            if (Mathf.Approximately(OrbitRecoveryPerSecond.Value, 0.35f) ||
                Mathf.Approximately(OrbitRecoveryPerSecond.Value, 0.12f) ||
                Mathf.Approximately(OrbitRecoveryPerSecond.Value, 0.05f))
            {
                OrbitRecoveryPerSecond.Value = 0.0166667f;
                Logger.LogInfo("Migrated legacy orbit passive recovery -> +1 morale/minute.");
            }

            // Second pass: a stored 12 became 18 above and now becomes 20 in the same call, and a
            // stored 0.2 goes to 0.00833333 and then to 0.004166667, so every known older value
            // ends at the current default in one startup.
            if (Mathf.Approximately(DeathPenalty.Value, 18f))
                DeathPenalty.Value = 20f;
            if (Mathf.Approximately(FullCrewShipRecoveryPerSecond.Value, 0.00833333f))
                FullCrewShipRecoveryPerSecond.Value = 0.004166667f;
            if (Mathf.Approximately(OrbitRecoveryPerSecond.Value, 0.0166667f))
                OrbitRecoveryPerSecond.Value = 0.004166667f;
            // Any positive decay value is reset to 0 at every startup, so a user-entered decay
            // does not persist.
            if (EmptyShipDecayPerSecond.Value > 0f)
                EmptyShipDecayPerSecond.Value = 0f;
        }

        /// <summary>
        /// All seven percentages of one group must match the -15, -10, -5, 0, 5, 10, 15 set before
        /// that group is rewritten; changing even one value keeps the whole group as configured,
        /// and interaction and stamina are checked independently.
        /// </summary>
        private void MigrateV22EffectDefaults()
        {
            // v2.1 shipped +/-15/10/5/0. v2.2 deliberately uses a larger
            // authoritative scale; migrate only those symmetric legacy
            // defaults so custom configurations are not overwritten.
            if (Mathf.Approximately(BrokenInteractionPercent.Value, -15f) &&
                Mathf.Approximately(ShakenInteractionPercent.Value, -10f) &&
                Mathf.Approximately(UneasyInteractionPercent.Value, -5f) &&
                Mathf.Approximately(StableInteractionPercent.Value, 0f) &&
                Mathf.Approximately(ConfidentInteractionPercent.Value, 5f) &&
                Mathf.Approximately(ThrivingInteractionPercent.Value, 10f) &&
                Mathf.Approximately(PeakInteractionPercent.Value, 15f))
            {
                BrokenInteractionPercent.Value = -100f;
                ShakenInteractionPercent.Value = -50f;
                UneasyInteractionPercent.Value = -25f;
                StableInteractionPercent.Value = 0f;
                ConfidentInteractionPercent.Value = 25f;
                ThrivingInteractionPercent.Value = 50f;
                PeakInteractionPercent.Value = 100f;
                Logger.LogInfo("Migrated v2.1 interaction defaults to -100/-50/-25/0/+25/+50/+100.");
            }

            if (Mathf.Approximately(BrokenStaminaPercent.Value, -15f) &&
                Mathf.Approximately(ShakenStaminaPercent.Value, -10f) &&
                Mathf.Approximately(UneasyStaminaPercent.Value, -5f) &&
                Mathf.Approximately(StableStaminaPercent.Value, 0f) &&
                Mathf.Approximately(ConfidentStaminaPercent.Value, 5f) &&
                Mathf.Approximately(ThrivingStaminaPercent.Value, 10f) &&
                Mathf.Approximately(PeakStaminaPercent.Value, 15f))
            {
                BrokenStaminaPercent.Value = -100f;
                ShakenStaminaPercent.Value = -50f;
                UneasyStaminaPercent.Value = -25f;
                StableStaminaPercent.Value = 0f;
                ConfidentStaminaPercent.Value = 25f;
                ThrivingStaminaPercent.Value = 50f;
                PeakStaminaPercent.Value = 100f;
                Logger.LogInfo("Migrated v2.1 stamina defaults to -100/-50/-25/0/+25/+50/+100.");
            }
        }

        /// <summary>
        /// Empties the roster and death record before the first tick, so no deaths are charged
        /// until a landing edge captures a roster.
        /// </summary>
        private void Start()
        {
            _expeditionRoster.Clear();
            _countedDeadPlayers.Clear();
        }

        /// <summary>
        /// State logic runs on a 0.25-second throttle rather than every frame, which keeps the
        /// reflection scans and FindObjectsOfType calls to four per second.
        /// </summary>
        private void Update()
        {
            // Unscaled time keeps the tick running even when the game's time scale is paused or
            // slowed.
            if (Time.unscaledTime < _nextStateTick) return;
            // dt is the fixed tick length, not the measured time since the last tick, so recovery
            // per tick is the same whatever the frame rate; a long frame still counts as 0.25
            // seconds.
            float dt = 0.25f;
            _nextStateTick = Time.unscaledTime + dt;

            // These three run before the StartOfRound check, so HUD placement, protection expiry
            // and persistence still tick outside a round.
            AdjustInsanityHudPosition();
            CleanupExpiredLastStandProtection();
            SaveScopedPersistence.Tick();

            // Last Stand protection is cleaned up even if the world-state
            // block below exits early.
            if (StartOfRound.Instance == null) return;
            // The baseline is refreshed before ApplyWorldState so passive recovery in the same
            // tick aims at the current decoration total.
            RefreshDecorationBaseline();
            ApplyWorldState(dt);
            // Checked after world state, so a reset on the failure sequence overrides any reward
            // applied earlier in the same tick.
            UpdateQuotaFailureReset();
            // Runs last so events raised in this tick can already appear if nothing is on screen.
            ProcessHudEventQueue();
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the HUD text written here replaces
        /// values that other Update code set in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            UpdateInsanityHudDeception();
            UpdateSanityVisualEffects();
        }

        // Screen/HUD interference is intentionally cosmetic only. It reads
        // the real InsanityMod value but does not change it.
        private void UpdateSanityVisualEffects()
        {
            // Disabling clears both timers so re-enabling starts with an immediate pulse instead
            // of a stale schedule.
            if (SanityVisualEffectsEnabled?.Value != true)
            {
                _sanityVisualEffectUntil = 0f;
                _nextSanityVisualEffect = 0f;
                return;
            }

            // Reading the local player is wrapped because the manager can be missing or
            // mid-teardown between scenes.
            PlayerControllerB local = null;
            try { local = GameNetworkManager.Instance?.localPlayerController; }
            catch { }
            // A dead or missing player ends any pulse at once; the schedule is kept so pulses
            // resume on the old timing after respawn.
            if (local == null || local.isPlayerDead)
            {
                _sanityVisualEffectUntil = 0f;
                return;
            }
            try
            {
                // Pulses stop while the quick menu is open, matching OnGUI, which draws nothing in
                // that state.
                if (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen)
                {
                    _sanityVisualEffectUntil = 0f;
                    return;
                }
            }
            catch { }

            bool forced = SanityVisualDebugForceEffect?.Value == true;
            float insanity;
            // Without a readable insanity value no pulse runs, unless the debug flag is on, in
            // which case the value is treated as 100.
            if (!InsanityManagerBridge.TryReadInsanity(out insanity))
            {
                if (!forced) return;
                insanity = 100f;
            }
            // Capped at 99 so the InverseLerp span up to 100 is never zero.
            float minimum = Mathf.Clamp(SanityVisualMinimumInsanity?.Value ?? 60f, 0f, 99f);
            if (!forced && insanity < minimum)
            {
                _sanityVisualEffectUntil = 0f;
                // Dropping below the threshold zeroes the schedule, so crossing back above it
                // starts a pulse on the very next frame.
                _nextSanityVisualEffect = 0f;
                return;
            }

            // 0 at the threshold, 1 at 100; with the default 60, insanity 80 gives 0.5.
            float ratio = forced ? 1f : Mathf.InverseLerp(minimum, 100f, insanity);
            float now = Time.unscaledTime;
            // Forced mode chains full-strength 0.75-second pulses back to back and ignores the gap
            // schedule.
            if (forced && now >= _sanityVisualEffectUntil)
            {
                BeginSanityVisualEffect(now, 1f, 0.75f);
                return;
            }
            // A new pulse only starts once the previous one has ended and the gap has passed.
            // Worked example at ratio 0.5: gap = Lerp(24, 5, 0.5) = 14.5 s scaled by 0.82..1.18,
            // so 11.9..17.1 s; duration = Lerp(0.2, 0.9, 0.5) = 0.55 s scaled by 0.82..1.08;
            // severity = Lerp(0.28, 1, 0.5) = 0.64.
            if (!forced && now >= _sanityVisualEffectUntil && now >= _nextSanityVisualEffect)
            {
                // Floors keep the gap at least 1 s, keep the maximum gap from falling below the
                // minimum, and keep the maximum duration at least 0.15 s whatever the config says.
                float minimumGap = Mathf.Max(1f, SanityVisualMinimumInterval?.Value ?? 5f);
                float maximumGap = Mathf.Max(minimumGap, SanityVisualMaximumInterval?.Value ?? 24f);
                float gap = Mathf.Lerp(maximumGap, minimumGap, ratio) * RandomRange(0.82f, 1.18f);
                float maximumDuration = Mathf.Max(0.15f, SanityVisualMaximumDuration?.Value ?? 0.9f);
                float duration = Mathf.Lerp(0.2f, maximumDuration, ratio) * RandomRange(0.82f, 1.08f);
                BeginSanityVisualEffect(now, Mathf.Lerp(0.28f, 1f, ratio), duration);
                // The next pulse is measured from the end of this one, so the gap is quiet time
                // rather than start-to-start time.
                _nextSanityVisualEffect = now + duration + gap;
            }
        }

        /// <summary>
        /// Records the pulse window and draws a fresh seed; the duration floor of 0.12 s keeps even
        /// the shortest pulse visible for a few frames.
        /// </summary>
        private void BeginSanityVisualEffect(float now, float severity, float duration)
        {
            _sanityVisualEffectStarted = now;
            _sanityVisualEffectUntil = now + Mathf.Max(0.12f, duration);
            _sanityVisualSeverity = Mathf.Clamp01(severity);
            // The seed starts at 1 and changes the bar and gap layout for each pulse, while
            // staying fixed within it.
            _sanityVisualSeed = _sanityVisualRandom.Next(1, int.MaxValue);
            if (DebugV2Logging?.Value == true)
                Logger.LogInfo($"SANITY VISUAL: strength {_sanityVisualSeverity:0.00} | duration {_sanityVisualEffectUntil - now:0.00}s");
        }

        /// <summary>
        /// Draws uniformly between the bounds using the pulse-specific random source.
        /// </summary>
        private float RandomRange(float minimum, float maximum)
        {
            return Mathf.Lerp(minimum, maximum, (float)_sanityVisualRandom.NextDouble());
        }

        // 0 before/after a pulse. Inside a pulse it fades in, peaks once and
        // fades out, so the effect always has a clear beginning and end.
        private float CurrentSanityVisualStrength()
        {
            // Strength follows half a sine wave across the window: with severity 0.64 and
            // Intensity 1, it is 0 at the start, 0.64 at the midpoint and 0 again at the end.
            float now = Time.unscaledTime;
            if (now >= _sanityVisualEffectUntil) return 0f;
            float span = Mathf.Max(0.01f, _sanityVisualEffectUntil - _sanityVisualEffectStarted);
            float progress = Mathf.Clamp01((now - _sanityVisualEffectStarted) / span);
            float envelope = Mathf.Sin(progress * Mathf.PI);
            // Negative intensities count as 0; values above 1 are allowed, and the result is
            // capped at 1.5.
            float scale = Mathf.Max(0f, SanityVisualIntensity?.Value ?? 1f);
            // A user value of 0.5 yields half-strength effects.
            return Mathf.Clamp(_sanityVisualSeverity * envelope * scale, 0f, 1.5f);
        }

        /// <summary>
        /// Returns the fractional part of a scaled sine, a value in [0,1) that depends only on the
        /// pulse seed and the index, so each bar keeps its place for the whole pulse and moves only
        /// when a new seed is drawn.
        /// </summary>
        private float SanityVisualNoise(int index)
        {
            float n = Mathf.Sin((_sanityVisualSeed + index * 92821) * 0.0001234f) * 43758.5453f;
            return n - Mathf.Floor(n);
        }

        /// <summary>
        /// Draws the full-screen tint, the edge vignette, the scan bars and the dark gaps for the
        /// current pulse; all alpha values scale with strength, so weak pulses near the threshold
        /// stay faint.
        /// </summary>
        private void DrawSanityScreenEffect()
        {
            float effect = CurrentSanityVisualStrength();
            // Below 0.001 nothing is drawn and EnsureGui is not called, so frames without a pulse
            // cost almost nothing.
            if (effect <= 0.001f) return;
            EnsureGui();

            Color previousColor = GUI.color;
            int previousDepth = GUI.depth;
            // A lower GUI.depth draws above other OnGUI scripts, so the interference overlays
            // other GUI drawn this way; the previous depth and colour are restored at the end.
            GUI.depth = -1000;
            float width = Screen.width;
            float height = Screen.height;
            // Border thickness grows with strength: at 0.5 the top and bottom bands are Lerp(18,
            // 82, 0.5) = 50 px, and the side bands are 65 % of that.
            float inset = Mathf.Lerp(18f, 82f, Mathf.Clamp01(effect));

            // Subtle tint + vignette. Thicker or wider bars are clearly visible
            // during brief peaks, but the minimum-threshold pulses remain very weak.
            GUI.color = new Color(0.04f, 0.20f, 0.22f, 0.035f * effect);
            GUI.DrawTexture(new Rect(0f, 0f, width, height), _pixel);
            GUI.color = new Color(0f, 0f, 0f, 0.16f * effect);
            GUI.DrawTexture(new Rect(0f, 0f, width, inset), _pixel);
            GUI.DrawTexture(new Rect(0f, height - inset, width, inset), _pixel);
            GUI.DrawTexture(new Rect(0f, inset, inset * 0.65f, height - inset * 2f), _pixel);
            GUI.DrawTexture(new Rect(width - inset * 0.65f, inset, inset * 0.65f, height - inset * 2f), _pixel);

            // Between 3 and 10 bars: strength 0.5 gives 3 + round(3.5) = 7 (Unity rounds halves to
            // even, so 4 is added).
            int lines = 3 + Mathf.RoundToInt(7f * Mathf.Clamp01(effect));
            for (int i = 0; i < lines; i++)
            {
                float y = SanityVisualNoise(i) * height;
                // Each bar draws three layers from the same noise: a dark band offset to one side,
                // a cyan sliver offset the other way and a red sliver below, giving a colour-split
                // look that widens with strength.
                float thickness = Mathf.Lerp(1f, 10f, SanityVisualNoise(i + 31)) * Mathf.Lerp(0.5f, 1f, effect);
                float x = SanityVisualNoise(i + 63) * width * 0.18f;
                // The 20 px floor keeps a bar visible even if the indent approaches half the
                // screen width.
                float w = Mathf.Max(20f, width - x * 2f);
                float offset = Mathf.Lerp(2f, 18f, SanityVisualNoise(i + 97)) * effect;

                GUI.color = new Color(0f, 0f, 0f, (0.08f + SanityVisualNoise(i + 121) * 0.10f) * effect);
                GUI.DrawTexture(new Rect(x + offset, y, w, thickness), _pixel);
                GUI.color = new Color(0.15f, 0.95f, 1f, 0.065f * effect);
                GUI.DrawTexture(new Rect(x - offset, y - 1f, w * 0.72f, 1f + thickness * 0.35f), _pixel);
                GUI.color = new Color(1f, 0.12f, 0.28f, 0.052f * effect);
                GUI.DrawTexture(new Rect(x + offset * 1.4f, y + thickness, w * 0.58f, 1f + thickness * 0.25f), _pixel);
            }

            // Dark horizontal gaps appear only in strong pulses; at strength 0.55 there are 2 +
            // round(2.2) = 4 of them.
            if (effect >= 0.55f)
            {
                int doorways = 2 + Mathf.RoundToInt(4f * Mathf.Clamp01(effect));
                for (int i = 0; i < doorways; i++)
                {
                    float gapWidth = Mathf.Lerp(45f, width * 0.30f, SanityVisualNoise(i + 211));
                    float gapHeight = Mathf.Lerp(2f, 14f, SanityVisualNoise(i + 243));
                    // The X position is limited so a gap never starts past the right edge of the
                    // screen.
                    float x = SanityVisualNoise(i + 277) * Mathf.Max(1f, width - gapWidth);
                    float y = SanityVisualNoise(i + 309) * height;
                    GUI.color = new Color(0f, 0f, 0f, 0.18f * effect);
                    GUI.DrawTexture(new Rect(x, y, gapWidth, gapHeight), _pixel);
                }
            }

            // Restores the GUI colour and depth so the HUD drawn after this in OnGUI is
            // unaffected.
            GUI.color = previousColor;
            GUI.depth = previousDepth;
        }

        // Display-only deception inside InsanityMod's HUD. The true value is left
        // to drive the existing gameplay/hallucination logic; only nearby presentation
        // components are changed while the HUD object remains active.
        private void UpdateInsanityHudDeception()
        {
            // Runs every frame from LateUpdate; only the HUD's text and fill are rewritten, never
            // the value read through InsanityManagerBridge.
            if (FakeInsanityHudEnabled?.Value != true) return;
            float actual;
            if (!InsanityManagerBridge.TryReadInsanity(out actual)) return;

            // GameObject.Find only returns active objects, so nothing is rewritten while
            // InsanityMod's HUD root is inactive or absent.
            GameObject root = GameObject.Find("InsanityHud_Root");
            if (root == null) return;

            float start = Mathf.Clamp(FakeInsanityStartThreshold?.Value ?? 60f, 0f, 99f);
            // Below the threshold the real value is written straight through and the state is
            // reset, so the next crossing starts from the true value rather than an old fake one.
            if (actual < start)
            {
                _fakeInsanityInitialized = false;
                ApplyInsanityHudPresentation(root, actual);
                return;
            }

            // 0 at the start threshold and 1 at 100; with the default 60, actual 80 gives 0.5.
            float intensity = Mathf.InverseLerp(start, 100f, actual);
            if (!_fakeInsanityInitialized)
            {
                _fakeInsanityDisplayed = actual;
                _fakeInsanityInitialized = true;
                _nextFakeInsanityUpdate = 0f;
                _fakeInsanityUntil = 0f;
            }

            // A new false target is drawn each interval. At actual 80: maximum offset = Lerp(3,
            // 20, 0.5) = 11.5, so the target lies within ±11.5. Spikes need actual ≥ 75; at 90 the
            // spike chance is 0.15 × 0.75 = 11.25 %, and a spike lands between 65 % and 100 % of
            // the maximum offset, upward 65 % of the time.
            if (Time.unscaledTime >= _nextFakeInsanityUpdate)
            {
                float maximum = Mathf.Lerp(3f, Mathf.Max(3f, FakeInsanityMaxOffset?.Value ?? 20f), intensity);
                float offset = UnityEngine.Random.Range(-maximum, maximum);
                float spikeChance = Mathf.Clamp01((FakeInsanitySpikeChance?.Value ?? 15f) / 100f) * intensity;
                if (actual >= 75f && UnityEngine.Random.value < spikeChance)
                    offset = (UnityEngine.Random.value < 0.35f ? -1f : 1f) * UnityEngine.Random.Range(maximum * 0.65f, maximum);

                // The displayed floor rises with real insanity: 70 at 90 or above, 55 at 75 or
                // above, otherwise 8 below the threshold (52 by default), so the readout never
                // shows a calm value during severe insanity.
                float lowest = actual >= 90f ? 70f : actual >= 75f ? 55f : Mathf.Max(0f, start - 8f);
                _fakeInsanityDisplayed = Mathf.Clamp(actual + offset, lowest, 100f);
                float interval = Mathf.Max(0.08f, FakeInsanityUpdateInterval?.Value ?? 0.35f);
                _nextFakeInsanityUpdate = Time.unscaledTime + interval;
                float maxDuration = Mathf.Max(0.25f, FakeInsanityMaxDuration?.Value ?? 1.5f);
                // The target is held 0.2 s to MaxFakeDuration; a new target replaces it at the
                // next interval, so the drift below only runs when the hold is shorter than the
                // interval.
                _fakeInsanityUntil = Time.unscaledTime + UnityEngine.Random.Range(0.2f, maxDuration);
            }

            // After the hold, the display moves toward the real value at ReturnSpeed points per
            // second; at 18, one 60 fps frame moves it 0.3 points.
            if (Time.unscaledTime >= _fakeInsanityUntil)
            {
                float speed = Mathf.Max(1f, FakeInsanityReturnSpeed?.Value ?? 18f);
                _fakeInsanityDisplayed = Mathf.MoveTowards(_fakeInsanityDisplayed, actual, speed * Time.unscaledDeltaTime);
            }

            ApplyInsanityHudPresentation(root, _fakeInsanityDisplayed);
        }

        /// <summary>
        /// Walks every component under the HUD root through reflection, so no text or UI assembly
        /// has to be referenced, and writes the displayed value into numeric text and into fills
        /// whose object name suggests a bar.
        /// </summary>
        private void ApplyInsanityHudPresentation(GameObject root, float displayed)
        {
            bool applied = false;
            try
            {
                // The true argument includes inactive children, so texts that are hidden at the
                // moment are kept in step as well.
                Component[] components = root.GetComponentsInChildren<Component>(true);
                foreach (Component c in components)
                {
                    if (c == null) continue;
                    Type type = c.GetType();

                    // Covers UI.Text, TMPro.TMP_Text and similar display text
                    // without hard-referencing either optional text system.
                    PropertyInfo textProperty = type.GetProperty("text",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    // Only writable string properties called text qualify, and only when the
                    // current text already looks like a bare number, so labels with words are left
                    // alone.
                    if (textProperty != null && textProperty.CanWrite && textProperty.CanRead &&
                        textProperty.PropertyType == typeof(string))
                    {
                        string current = textProperty.GetValue(c) as string;
                        if (LooksLikeNumericHudValue(current))
                        {
                            // The existing format is kept: "64.2" becomes "71.4" when 71.37 is
                            // displayed, and "64%" becomes "71%".
                            string suffix = current.Trim().EndsWith("%", StringComparison.Ordinal) ? "%" : "";
                            string updated = displayed.ToString(current.Contains(".") ? "0.0" : "0") + suffix;
                            textProperty.SetValue(c, updated);
                            applied = true;
                        }
                    }

                    // Also address a fill amount used by a native HUD bar.
                    PropertyInfo fill = type.GetProperty("fillAmount",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    // Matches any float fillAmount on a component whose object name contains
                    // "fill" or "progress"; the value is the displayed insanity divided by 100 and
                    // clamped to 0..1.
                    if (fill != null && fill.CanWrite && fill.PropertyType == typeof(float))
                    {
                        string objectName = c.name != null ? c.name.ToLowerInvariant() : "";
                        if (objectName.Contains("fill") || objectName.Contains("progress"))
                        {
                            fill.SetValue(c, Mathf.Clamp01(displayed / 100f));
                            applied = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugV2Logging?.Value == true)
                    Logger.LogDebug("INSANITY HUD deception note: " + ex.Message);
            }

            // Logs a single confirmation the first time any text or fill was rewritten, then stays
            // quiet.
            if (applied && !_insanityHudPresentationLocated)
            {
                _insanityHudPresentationLocated = true;
                Logger.LogInfo("Insanity HUD deception located a presentation value/fill. Real InsanityMod insanity remains untouched.");
            }
        }

        /// <summary>
        /// Accepts short numeric strings with an optional trailing percent: "73%", "73.5" and "100"
        /// pass; "SAN 73" fails on the letters, "-" has no digit, "1.2.3" fails parsing and "150"
        /// is out of range.
        /// </summary>
        private static bool LooksLikeNumericHudValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            if (trimmed.EndsWith("%", StringComparison.Ordinal)) trimmed = trimmed.Substring(0, trimmed.Length - 1).Trim();
            // Seven characters is the longest accepted body after trimming, such as "-100.00".
            if (trimmed.Length == 0 || trimmed.Length > 7) return false;
            bool hasDigit = false;
            foreach (char c in trimmed)
            {
                if (char.IsDigit(c)) hasDigit = true;
                else if (c != '.' && c != '-' && c != '+') return false;
            }
            if (!hasDigit) return false;
            float parsed;
            // The -1..101 window leaves room for rounding just outside 0..100 while rejecting
            // other numbers such as counters or timers.
            return float.TryParse(trimmed, out parsed) && parsed >= -1f && parsed <= 101f;
        }

        // Runtime-only placement adjustment for InsanityMod's bottom-right
        // sanity ring. This does not edit InsanityMod or create a duplicate HUD.
        private static void AdjustInsanityHudPosition()
        {
            // Runs every tick and only writes when the Y position differs by more than 0.1, so the
            // target is reapplied whenever something else moves the ring.
            GameObject root = GameObject.Find("InsanityHud_Root");
            if (root == null) return;
            RectTransform rt = root.GetComponent<RectTransform>();
            if (rt == null) return;

            // The ring's anchored Y is set to 130 plus the raise; the X position is kept as it is.
            float origin = 130f;
            float raise = Mathf.Max(0f, SanityHudRaisePixels?.Value ?? 360f);
            float target = origin + raise;
            Vector2 position = rt.anchoredPosition;
            if (Mathf.Abs(position.y - target) > 0.1f)
                rt.anchoredPosition = new Vector2(position.x, target);
        }

        /// <summary>
        /// Compares the landed flag with the previous tick to detect landing and departure edges,
        /// then applies deaths, injuries, scrap tracking, reunion, quota and passive recovery in
        /// that order; the two edge flags are stored at the end for the next tick.
        /// </summary>
        private void ApplyWorldState(float dt)
        {
            var start = StartOfRound.Instance;
            // A missing StartOfRound counts as not landed, so losing it while landed also looks
            // like a departure edge.
            bool landed = start != null && start.shipHasLanded;

            // Landing edge: the roster and every per-expedition flag are reset before anything
            // else reads them, and the ship scrap present now becomes the exclusion snapshot.
            if (landed && !_wasLanded)
            {
                CaptureExpeditionRoster();
                // Taken right after the roster capture, so it counts only players alive and
                // controlled at touchdown.
                _expeditionStartingCrewCount = _expeditionRoster.Count;
                _someoneLeftShipThisExpedition = false;
                _expeditionHadDeath = false;
                _reunionAwardedThisExpedition = false;
                _recoveredScrapThisExpedition = false;
                _creditedLocalScrap.Clear();
                _localRecoveredScrapValue = 0;
                _localTookFieldDamage = false;
                _apparatusRecoveredByLocal = false;
                _criticalInjuryActive.Clear();
                CaptureShipScrapAtLanding();
            }

            // Departure edge: departure rewards and penalties read the roster and flags before any
            // of them are reset, which only happens at the next landing.
            if (!landed && _wasLanded)
            {
                HandleExpeditionDeparture();
            }

            // Runs every tick, in orbit too, but only roster members can be counted, and each
            // once.
            int newlyDead = DetectNewExpeditionDeaths();
            if (newlyDead > 0)
            {
                _expeditionHadDeath = true;
                // Deaths found in one tick are charged together: two deaths at the default 20 cost
                // 40.
                float deathLoss = DeathPenalty.Value * newlyDead;
                // At peak morale ChangeMorale blocks the loss and returns false, so no popup
                // appears, although the death still marks the expedition and rules out the
                // reunion.
                if (ChangeMorale(-deathLoss, "crew death"))
                {
                    // The loss shows at once if the local player is inside the ship; otherwise it
                    // waits in the queue as ship-only and appears after they board.
                    PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                    if (local != null && IsPlayerInShip(local))
                        ShowEvent("CREW MEMBER LOST", $"-{deathLoss:0.#} MORALE", priority: 10);
                    else QueueEvent("CREW MEMBER LOST", $"-{deathLoss:0.#} MORALE", shipOnly: true, priority: 10);
                }
            }

            // Runs whether or not the ship is landed, so health drops after departure still count
            // against the roster.
            UpdateCriticalInjuries();
            // Scrap scans run only while landed, so both the team recovery flag and the local
            // credit stop changing after departure.
            if (landed)
            {
                UpdateRecoveredScrap();
                UpdateLocalPersonalRecoveryTracking();
            }

            int living = CountLivingExpeditionPlayers();
            int livingInShip = CountLivingExpeditionPlayersInShip();
            // Zero living roster members never counts as a full crew, so an empty or wiped roster
            // earns no ship recovery.
            bool fullLivingCrewInShip = living > 0 && livingInShip == living;

            // Set once and never cleared during the expedition, so a crew that steps out and back
            // still has left the ship.
            if (landed && living > 0 && livingInShip < living &&
                !_someoneLeftShipThisExpedition)
            {
                _someoneLeftShipThisExpedition = true;
            }

            // Example: four players land, one walks out and returns, nobody dies; once all four
            // are alive in the ship, +10 is paid once. A solo crew never qualifies because the
            // starting count must exceed 1.
            if (landed &&
                _someoneLeftShipThisExpedition &&
                !_expeditionHadDeath &&
                !_reunionAwardedThisExpedition &&
                _expeditionStartingCrewCount > 1 &&
                living == _expeditionStartingCrewCount &&
                fullLivingCrewInShip)
            {
                // The reward is not blocked at peak; at maximum morale it simply clamps to no
                // change, but the popup still shows.
                ChangeMorale(ReunionReward.Value, "perfect crew reunion");
                ShowEvent("CREW REUNITED", $"+{ReunionReward.Value:0.#} MORALE", revealOutsideShip: true, priority: 50);
                _reunionAwardedThisExpedition = true;
            }

            // Quota is checked on every tick, landed or not.
            UpdateQuotaReward();

            // Empty-ship morale decay is disabled because it undermined the
            // intended stranding/survival experience while the player is alone outside.

            bool inOrbit = IsInOrbit();
            // The two sources add up, so in orbit with the full living crew aboard both rates
            // apply.
            float recovery = 0f;
            if (fullLivingCrewInShip) recovery += FullCrewShipRecoveryPerSecond.Value;
            if (inOrbit) recovery += OrbitRecoveryPerSecond.Value;

            if (recovery > 0f)
            {
                // More decor increases passive recovery, but cannot move morale
                // above the recorded decoration baseline.
                float scalableDecorationBonus = Mathf.Max(0f, DecorationBaseline - StartingMorale.Value);
                // Worked example: decorations worth 12 give a baseline of 67, so strength = 1 +
                // 12/20 = 1.6; with both default rates (0.00833 per second) a tick adds 0.00833 ×
                // 1.6 × 0.25 ≈ 0.0033, about 0.8 morale per minute, and stops at 67.
                float cap = Mathf.Max(0.01f, DecorationBonusCap.Value);
                float decorStrength = 1f + Mathf.Clamp01(scalableDecorationBonus / cap);
                // MoveTowardMorale only raises morale; above the baseline, for example 85 after a
                // quota reward, morale is held there and does not drift down.
                MoveTowardMorale(DecorationBaseline, recovery * decorStrength * dt);
            }

            _wasFullLivingCrewInShip = fullLivingCrewInShip;
            _wasLanded = landed;
        }

        /// <summary>
        /// Walks the roster every tick and uses a two-level hysteresis per player. With defaults:
        /// health 20 triggers the penalty once; healing to 40 keeps the flag; passing 50 clears it;
        /// falling to 25 or below again charges the penalty again.
        /// </summary>
        private void UpdateCriticalInjuries()
        {
            foreach (PlayerControllerB player in _expeditionRoster)
            {
                if (player == null || player.isPlayerDead) continue;
                int health = ReadPlayerHealth(player);
                // -1 means health could not be read, and that player is skipped for this tick
                // without changing their flag.
                if (health < 0) continue;

                if (health <= CriticalInjuryHealthThreshold.Value && !_criticalInjuryActive.Contains(player))
                {
                    // The flag is set even when peak morale blocks the loss, so the injury is not
                    // re-charged after morale drops below peak.
                    _criticalInjuryActive.Add(player);
                    float before = Morale;
                    bool changed = ChangeMorale(-CriticalInjuryPenalty.Value, "critical injury");
                    bool local = false;
                    try
                    {
                        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
                        // Client IDs are compared as well as references, so the local player is
                        // still matched if the roster holds a different object reference for them.
                        local = me != null && (me == player || me.playerClientId == player.playerClientId);
                    }
                    catch { }
                    // The popup shows only if morale actually fell; it also shows outside the ship
                    // when the injured player is the local player.
                    if (changed)
                        ShowEvent("CRITICAL INJURY",
                            $"-{CriticalInjuryPenalty.Value:0.#} MORALE", revealOutsideShip: local, priority: 50);
                    // The debug line reports a blocked change too, which helps separate peak
                    // protection from a missing event.
                    if (DebugV2Logging?.Value == true)
                        Logger.LogInfo($"CRITICAL INJURY: player {player.playerClientId} | HP {health} | " +
                            (changed ? $"morale {before:0.#} -> {Morale:0.#}" : $"blocked at morale {before:0.#}"));
                }
                else if (health > CriticalInjuryResetHealth.Value && _criticalInjuryActive.Contains(player))
                {
                    // Only removal happens here; crossing back above the reset level neither
                    // returns morale nor shows a popup.
                    _criticalInjuryActive.Remove(player);
                    if (DebugV2Logging?.Value == true)
                        Logger.LogInfo($"CRITICAL INJURY RESET: player {player.playerClientId} | HP {health}");
                }
            }
        }

        /// <summary>
        /// Reads the health field by reflection and returns -1 when the field is missing or
        /// unreadable, so every caller has to treat negative results as unknown.
        /// </summary>
        private static int ReadPlayerHealth(PlayerControllerB player)
        {
            try
            {
                FieldInfo health = AccessTools.Field(typeof(PlayerControllerB), "health");
                if (health != null) return Convert.ToInt32(health.GetValue(player));
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Runs once on the departure edge and settles the expedition in a fixed order: personal PC
        /// first, then the survivor reward, left-behind penalty and zero-scrap penalty.
        /// </summary>
        private void HandleExpeditionDeparture()
        {
            // The company moon is exempt from departure rewards and penalties altogether.
            if (IsCompanyMoon()) return;

            int living = CountLivingExpeditionPlayers();
            // A wiped roster gets no survivor reward, no left-behind charge and no zero-scrap
            // charge.
            if (living <= 0) return;
            // Survivors are the living back in the ship; those still outside count as left behind.
            int returned = CountLivingExpeditionPlayersInShip();
            // PC is settled first so its priority-70 popup takes the screen and the later
            // priority-50 morale popups wait in the queue behind it.
            AwardPersonalExpeditionCredits(returned);

            // Survivors who returned are rewarded once for the expedition.
            float survivorMorale = SurvivorReward.Value * returned;
            // Example: four roster players, three back aboard and one alive outside: +6 morale at
            // the default 2 per survivor, then -15 for the player left behind.
            if (survivorMorale > 0f)
            {
                ChangeMorale(survivorMorale, "expedition survivors");
                ShowEvent(returned == 1 ? "1 SURVIVOR RETURNED" : $"{returned} SURVIVORS RETURNED",
                    $"+{survivorMorale:0.#} MORALE", revealOutsideShip: true, priority: 50);
            }

            // Counts living roster members still outside the ship at the moment the edge is seen;
            // dead players count for neither group.
            int left = 0;
            foreach (PlayerControllerB player in _expeditionRoster)
            {
                if (player != null && !player.isPlayerDead && !IsPlayerInShip(player)) left++;
            }

            // Like other losses, this is blocked at peak morale, and then no popup appears.
            if (left > 0)
            {
                float leftLoss = LeftBehindPenalty.Value * left;
                if (ChangeMorale(-leftLoss, "crew left behind"))
                    ShowEvent(left == 1 ? "CREW MEMBER LEFT BEHIND" : "CREW LEFT BEHIND",
                        $"-{leftLoss:0.#} MORALE", revealOutsideShip: true, priority: 50);
            }

            // Penalise only expeditions where someone left the ship and no
            // newly recovered scrap came aboard.
            if (_someoneLeftShipThisExpedition && !_recoveredScrapThisExpedition)
            {
                // Applies only if someone actually went outside and no scrap absent at landing was
                // seen aboard; expeditions where nobody left the ship are never charged.
                if (ChangeMorale(-ZeroScrapExpeditionPenalty.Value, "zero-scrap expedition"))
                    ShowEvent("EXPEDITION CAME BACK EMPTY",
                        $"-{ZeroScrapExpeditionPenalty.Value:0.#} MORALE", revealOutsideShip: true, priority: 50);
            }
        }

        // Credits newly recovered ship scrap to the local player unless another
        // player carried it aboard; scrap already aboard at landing is excluded.
        private void UpdateLocalPersonalRecoveryTracking()
        {
            // Runs each landed tick; the company moon and a dead or missing local player skip it,
            // so nothing is credited in those states.
            if (IsCompanyMoon()) return;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || local.isPlayerDead) return;

            // Damage is only noted while the local player is outside the ship, so injuries taken
            // aboard do not count toward Against the Odds.
            if (!IsPlayerInShip(local))
            {
                int health = ReadPlayerHealth(local);
                if (health >= 0 && health < 100) _localTookFieldDamage = true;
            }

            try
            {
                // Types and fields are looked up by name so this works without a compile-time
                // reference to the item class; FindObjectsOfType only returns active objects.
                Type grabbable = AccessTools.TypeByName("GrabbableObject");
                if (grabbable == null) return;
                foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(grabbable))
                {
                    if (obj == null) continue;
                    Type type = obj.GetType();
                    FieldInfo inShip = AccessTools.Field(type, "isInShipRoom");
                    if (inShip == null || !Convert.ToBoolean(inShip.GetValue(obj))) continue;

                    int id = obj.GetInstanceID();
                    // Items present at landing or already settled are skipped, so each item is
                    // weighed at most once per expedition.
                    if (_shipScrapAtLanding.Contains(id) || _creditedLocalScrap.Contains(id)) continue;

                    // If the first holder field is empty, the second one is read before the item
                    // is judged unheld.
                    object holder = AccessTools.Field(type, "playerHeldBy")?.GetValue(obj);
                    if (holder == null)
                        holder = AccessTools.Field(type, "heldByPlayerOnServer")?.GetValue(obj);
                    PlayerControllerB heldBy = holder as PlayerControllerB;
                    // Scrap another player holds aboard is marked as theirs, so it is not credited
                    // to the local player once they drop it.
                    if (heldBy != null && heldBy != local) { _creditedLocalScrap.Add(id); continue; }

                    // Items without properties or not flagged as scrap are skipped without being
                    // recorded, so they are checked again on later ticks.
                    FieldInfo propertiesField = AccessTools.Field(type, "itemProperties");
                    object properties = propertiesField?.GetValue(obj);
                    if (properties == null) continue;
                    FieldInfo isScrapField = AccessTools.Field(properties.GetType(), "isScrap");
                    if (isScrapField == null || !Convert.ToBoolean(isScrapField.GetValue(properties))) continue;

                    int value = 0;
                    FieldInfo scrapValue = AccessTools.Field(type, "scrapValue");
                    // Negative values are floored to 0; an item without a scrapValue field still
                    // marks the expedition as having recovered scrap.
                    if (scrapValue != null) value = Math.Max(0, Convert.ToInt32(scrapValue.GetValue(obj)));
                    _creditedLocalScrap.Add(id);
                    _localRecoveredScrapValue += value;
                    _recoveredScrapThisExpedition = true;

                    // Any item whose name contains "apparatus", in any letter case, also earns the
                    // apparatus PC on departure.
                    FieldInfo nameField = AccessTools.Field(properties.GetType(), "itemName");
                    string itemName = nameField?.GetValue(properties)?.ToString() ?? "";
                    if (itemName.IndexOf("apparatus", StringComparison.OrdinalIgnoreCase) >= 0)
                        _apparatusRecoveredByLocal = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Personal recovery tracking compatibility note: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the local haul total to a single tier, highest first, with no stacking: 360 returns
        /// the 350 tier (3 PC by default) and 99 returns 0.
        /// </summary>
        private int SuccessfulHaulCreditsForValue(int value)
        {
            if (value >= 500) return SuccessfulHaulTier4Credits.Value;
            if (value >= 350) return SuccessfulHaulTier3Credits.Value;
            if (value >= 200) return SuccessfulHaulTier2Credits.Value;
            if (value >= 100) return SuccessfulHaulTier1Credits.Value;
            return 0;
        }

        /// <summary>
        /// Builds a list of award labels and one PC sum for the local player on departure, and pays
        /// it in a single call, so one popup lists every award.
        /// </summary>
        private void AwardPersonalExpeditionCredits(int returned)
        {
            // The check compares against true, so a null entry before binding also disables the
            // awards.
            if (PlayerCreditRewardsEnabled?.Value != true) return;
            if (IsCompanyMoon()) return; // no return haul/extraction on Gordion

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Only a living local player who was on the landing roster and is aboard at departure
            // earns anything; late joiners and anyone left outside get nothing.
            if (local == null || local.isPlayerDead || !_expeditionRoster.Contains(local) || !IsPlayerInShip(local)) return;

            int credits = 0;
            List<string> awards = new List<string>();

            // Example: a 360-credit haul (+3), an A-rated moon (+2) and a full crew (+2) add up to
            // 7 PC, shown as "HAUL +3 • DANGEROUS MOON +2 • FULL CREW +2 = +7 PC".
            int haul = SuccessfulHaulCreditsForValue(_localRecoveredScrapValue);
            if (haul > 0) { credits += haul; awards.Add($"HAUL +{haul}"); }

            int danger = DangerousMoonCredits();
            if (danger > 0) { credits += danger; awards.Add($"DANGEROUS MOON +{danger}"); }

            if (_apparatusRecoveredByLocal && ApparatusRecoveryCredits.Value > 0)
            {
                credits += ApparatusRecoveryCredits.Value;
                awards.Add($"APPARATUS +{ApparatusRecoveryCredits.Value}");
            }

            // Careful-player rewards: all starting-roster players must be back.
            if (returned == _expeditionStartingCrewCount && FullCrewExtractionCredits.Value > 0)
            {
                credits += FullCrewExtractionCredits.Value;
                awards.Add($"FULL CREW +{FullCrewExtractionCredits.Value}");
            }

            // Health is read at departure; with the defaults, extracting at 25 HP or less after
            // damage outside the ship adds 3 PC.
            int health = ReadPlayerHealth(local);
            if (_localTookFieldDamage && health >= 0 && health <= AgainstOddsHealthThreshold.Value &&
                AgainstOddsCredits.Value > 0)
            {
                credits += AgainstOddsCredits.Value;
                awards.Add($"AGAINST ODDS +{AgainstOddsCredits.Value}");
            }

            // The popup appears only when the award call reports success, so a failed payout shows
            // nothing.
            if (credits > 0 && LGUCurrencyIntegration.TryAwardLocal(credits, "expedition performance"))
            {
                ShowEvent("EXPEDITION PERFORMANCE",
                    string.Join("   •   ", awards) + $"   = +{credits} PC",
                    revealOutsideShip: true, priority: 70);
            }
        }

        /// <summary>
        /// Reads the current level's risk label by reflection, trying a field first and then a
        /// property, and maps it to a PC tier; any failure or an unmatched label returns 0.
        /// </summary>
        private int DangerousMoonCredits()
        {
            if (IsCompanyMoon()) return 0;
            try
            {
                object level = StartOfRound.Instance?.currentLevel;
                string risk = AccessTools.Field(level?.GetType(), "riskLevel")?.GetValue(level)?.ToString();
                if (risk == null)
                    risk = AccessTools.Property(level?.GetType(), "riskLevel")?.GetValue(level)?.ToString() ?? "";
                string value = risk.Trim().ToUpperInvariant();
                // The order matters because "S+" also starts with "S": "S+" and "X" give tier 3,
                // "S" and "A" give tier 2, "B" and "C" give tier 1, and "D" or an empty label
                // gives 0.
                if (value.StartsWith("X") || value.StartsWith("S+") || value.Contains("S++"))
                    return DangerousMoonTier3Credits.Value;
                if (value.StartsWith("S") || value.StartsWith("A"))
                    return DangerousMoonTier2Credits.Value;
                if (value.StartsWith("B") || value.StartsWith("C"))
                    return DangerousMoonTier1Credits.Value;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Dangerous moon compatibility note: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// This class's own tick never calls it; each call is one roll opportunity, limited by the
        /// check spacing and the global cooldown, and each call first cleans up expired figures and
        /// lights.
        /// </summary>
        internal void TryTriggerAddedHallucination()
        {
            // When hallucinations are disabled this returns before cleanup, so a figure or dimmed
            // lights left from earlier stay until OnDestroy or the next enabled call.
            if (HallucinationsEnabled?.Value != true) return;
            // Destroy finite local visuals, also once the player has died or the ship has left.
            if (_hallucinationVisual != null && Time.unscaledTime >= _hallucinationVisualUntil)
            {
                // A figure is only removed when a call arrives at or after its end time, so it may
                // stay on screen longer than its set lifetime.
                Destroy(_hallucinationVisual);
                _hallucinationVisual = null;
            }
            // Dimmed lights are restored here once their window has passed, again only when a call
            // arrives.
            RestoreHallucinationLightsIfNeeded();

            // Rolls need a living local player on a landed ship away from the company moon.
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || local.isPlayerDead || StartOfRound.Instance == null ||
                !StartOfRound.Instance.shipHasLanded || IsCompanyMoon())
                return;

            if (Time.unscaledTime < _nextHallucinationCheck ||
                Time.unscaledTime < _hallucinationCooldownUntil)
                return;
            // The next check is scheduled before insanity is read, so a failed read or a low value
            // still uses up the opportunity.
            _nextHallucinationCheck = Time.unscaledTime + Mathf.Max(1f, HallucinationCheckSeconds.Value);

            float insanity;
            // Unreadable insanity counts as below the minimum.
            if (!InsanityManagerBridge.TryReadInsanity(out insanity) || insanity < HallucinationMinimumInsanity.Value)
                return;

            // Worked example with defaults at insanity 80: intensity = (80 − 45)/55 ≈ 0.64, and
            // with a frequency of 1 the chance is 0.12 × 0.64 ≈ 7.6 % per opportunity.
            float intensity = Mathf.InverseLerp(HallucinationMinimumInsanity.Value, 100f, insanity);
            float frequency = InsanityIntegration.EventFrequencyMultiplier();
            float chance = Mathf.Clamp01(HallucinationBaseChance.Value * intensity * frequency);
            float roll = UnityEngine.Random.value;
            if (DebugV2Logging?.Value == true)
                Logger.LogInfo($"HALLUCINATION ROLL: insanity {insanity:0.#} | morale {Morale:0.#} | freq x{frequency:0.00} | chance {chance * 100f:0.#}% | roll {roll * 100f:0.#}%");
            // A roll equal to the chance still triggers; only a strictly larger roll fails.
            if (roll > chance) return;

            TriggerHallucination(local, insanity);
            // The cooldown starts only after a trigger and is at least 3 seconds whatever the
            // setting.
            _hallucinationCooldownUntil = Time.unscaledTime + Mathf.Max(3f, HallucinationGlobalCooldown.Value);
            if (DebugV2Logging?.Value == true)
                Logger.LogInfo($"HALLUCINATION TRIGGERED: insanity {insanity:0.#} | morale {Morale:0.#}");
        }

        /// <summary>
        /// Builds a weighted list of event types that are enabled and above their insanity
        /// threshold, then picks one uniformly from it. Example at insanity 60 with defaults: audio
        /// twice, visual once, environment not yet eligible, so audio is chosen two times in three.
        /// </summary>
        private void TriggerHallucination(PlayerControllerB local, float insanity)
        {
            List<int> eligible = new List<int>();
            // Values outside 0..3 are clamped, so 7 acts as 3.
            int forced = Mathf.Clamp(HallucinationDebugForceType?.Value ?? 0, 0, 3);
            // If the forced type is disabled or below its threshold, none of the forced branches
            // matches and the normal weighted selection runs instead.
            if (forced == 1 && HallucinationAudioEnabled.Value && insanity >= HallucinationAudioThreshold.Value) eligible.Add(0);
            else if (forced == 2 && HallucinationVisualEnabled.Value && insanity >= HallucinationVisualThreshold.Value) eligible.Add(1);
            else if (forced == 3 && HallucinationEnvironmentEnabled.Value && insanity >= HallucinationEnvironmentThreshold.Value) eligible.Add(2);
            else
            {
                if (HallucinationAudioEnabled.Value && insanity >= HallucinationAudioThreshold.Value)
                    for (int i = 0; i < Mathf.Max(0, HallucinationAudioWeight.Value); i++) eligible.Add(0);
                if (HallucinationVisualEnabled.Value && insanity >= HallucinationVisualThreshold.Value)
                    for (int i = 0; i < Mathf.Max(0, HallucinationVisualWeight.Value); i++) eligible.Add(1);
                if (HallucinationEnvironmentEnabled.Value && insanity >= HallucinationEnvironmentThreshold.Value)
                    for (int i = 0; i < Mathf.Max(0, HallucinationEnvironmentWeight.Value); i++) eligible.Add(2);
            }
            // Nothing happens if every type is disabled, below threshold or weighted 0; the
            // caller's cooldown still starts.
            if (eligible.Count == 0) return;

            int type = eligible[UnityEngine.Random.Range(0, eligible.Count)];
            if (type == 0) TriggerPhantomAudio(local, insanity);
            else if (type == 1) TriggerShadowFigure(local, insanity);
            else TriggerCameraDisturbance(local, insanity);
        }

        /// <summary>
        /// Plays one existing game clip from a temporary spatial source near the camera; if the
        /// audio types, the clips or PlayOneShot cannot be found, it falls back to a shadow figure.
        /// </summary>
        private void TriggerPhantomAudio(PlayerControllerB local, float insanity)
        {
            Camera cam = local.gameplayCamera;
            if (cam == null) return;

            // Both audio types are resolved by name and set through reflection, so any missing
            // piece falls back to a figure instead of throwing.
            Type clipType = AccessTools.TypeByName("UnityEngine.AudioClip");
            Type sourceType = AccessTools.TypeByName("UnityEngine.AudioSource");
            if (clipType == null || sourceType == null)
            {
                TriggerShadowFigure(local, insanity);
                return;
            }

            // No assets are shipped; matching game clips are collected by name.
            if (_hallucinationClips.Count == 0)
            {
                // The scan only runs while the cache is empty; Resources.FindObjectsOfTypeAll also
                // returns loaded assets that are not placed in the scene, and an empty result is
                // retried on the next audio event.
                try
                {
                    foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(clipType))
                    {
                        if (obj == null || string.IsNullOrEmpty(obj.name)) continue;
                        string n = obj.name.ToLowerInvariant();
                        if (n.Contains("footstep") || n.Contains("step") || n.Contains("run") ||
                            n.Contains("door") || n.Contains("metal") || n.Contains("creak") ||
                            n.Contains("bang") || n.Contains("vent") || n.Contains("radio") ||
                            n.Contains("static") || n.Contains("walkie") || n.Contains("growl") ||
                            n.Contains("roar") || n.Contains("breath") || n.Contains("scream") ||
                            n.Contains("snarl"))
                            _hallucinationClips.Add(obj);
                        // The cache stops at 48 clips, so the pool is whichever matching clips the
                        // scan meets first.
                        if (_hallucinationClips.Count >= 48) break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("Hallucination audio discovery note: " + ex.Message);
                }
            }
            if (_hallucinationClips.Count == 0)
            {
                TriggerShadowFigure(local, insanity);
                return;
            }

            // The source lands up to 8 units to either side and from 3 units behind to 10 ahead of
            // the camera, so sounds can come from behind the player.
            Vector3 direction = cam.transform.right * UnityEngine.Random.Range(-8f, 8f);
            Vector3 position = cam.transform.position + cam.transform.forward * UnityEngine.Random.Range(-3f, 10f) + direction;
            GameObject source = new GameObject("JalbeDex_PhantomAudio");
            source.transform.position = position;
            // Full spatial blend with a 1.5-to-24 unit falloff makes the sound come from that
            // point in the world.
            Component audio = source.AddComponent(sourceType);
            AccessTools.Property(sourceType, "spatialBlend")?.SetValue(audio, 1f, null);
            AccessTools.Property(sourceType, "minDistance")?.SetValue(audio, 1.5f, null);
            AccessTools.Property(sourceType, "maxDistance")?.SetValue(audio, 24f, null);
            // Volume grows with insanity from 0.28 to 0.62: insanity 72.5 is halfway and gives
            // 0.45.
            AccessTools.Property(sourceType, "volume")?.SetValue(audio, Mathf.Lerp(0.28f, 0.62f, Mathf.InverseLerp(45f, 100f, insanity)), null);

            List<Object> selectionPool = _hallucinationClips;
            // At 72 or above, clips matching only metal, creak or bang are dropped from the pool,
            // unless nothing else remains.
            if (insanity >= 72f)
            {
                List<Object> severePool = _hallucinationClips.Where(obj =>
                {
                    string n = obj != null ? obj.name.ToLowerInvariant() : "";
                    return n.Contains("footstep") || n.Contains("step") || n.Contains("run") ||
                           n.Contains("door") || n.Contains("vent") || n.Contains("radio") ||
                           n.Contains("static") || n.Contains("walkie") || n.Contains("growl") ||
                           n.Contains("roar") || n.Contains("breath") || n.Contains("scream") ||
                           n.Contains("snarl");
                }).ToList();
                if (severePool.Count > 0) selectionPool = severePool;
            }
            Object clip = selectionPool[UnityEngine.Random.Range(0, selectionPool.Count)];
            // Without PlayOneShot the empty source is destroyed straight away and a figure is
            // shown instead.
            MethodInfo playOneShot = AccessTools.Method(sourceType, "PlayOneShot", new Type[] { clipType });
            if (playOneShot == null)
            {
                UnityEngine.Object.Destroy(source);
                TriggerShadowFigure(local, insanity);
                return;
            }
            playOneShot.Invoke(audio, new object[] { clip });

            // Falls back to 2 seconds if the clip length cannot be read.
            float length = 2f;
            try
            {
                object lengthObj = AccessTools.Property(clipType, "length")?.GetValue(clip, null);
                if (lengthObj != null) length = Convert.ToSingle(lengthObj);
            }
            catch { }
            // The source is destroyed a quarter second after the clip ends, never sooner than 2
            // seconds, so short clips are not cut off.
            UnityEngine.Object.Destroy(source, Mathf.Max(2f, length + 0.25f));
            Logger.LogDebug($"Hallucination: phantom audio '{clip.name}' at insanity {insanity:0.#}.");
        }

        /// <summary>
        /// Builds a black capsule-and-sphere figure near the camera, standing on the ground and
        /// facing the player, and keeps it as the single current hallucination visual with a short
        /// lifetime.
        /// </summary>
        private void TriggerShadowFigure(PlayerControllerB local, float insanity)
        {
            Camera cam = local.gameplayCamera;
            if (cam == null) return;
            // An earlier figure is destroyed first, so at most one exists.
            if (_hallucinationVisual != null)
            {
                Destroy(_hallucinationVisual);
                _hallucinationVisual = null;
            }

            // At high insanity the silhouette is closer and more often
            // overlaps the view centre.
            float ratio = Mathf.InverseLerp(58f, 100f, insanity);
            // The chance of a centred figure rises from 45 % at insanity 58 to 75 % at 100.
            bool center = UnityEngine.Random.value < Mathf.Lerp(0.45f, 0.75f, ratio);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The distance range tightens and moves closer with insanity: 3.4–5.2 m at ratio 0 and
            // 2.1–3.8 m at ratio 1.
            float distance = UnityEngine.Random.Range(
                Mathf.Lerp(3.4f, 2.1f, ratio),
                Mathf.Lerp(5.2f, 3.8f, ratio));
            // Centred figures sit within 0.65 m of the view line; peripheral ones sit 1.2–2.7 m to
            // a randomly chosen side.
            float lateral = center ? UnityEngine.Random.Range(-0.65f, 0.65f) : side * UnityEngine.Random.Range(1.2f, 2.7f);
            Vector3 origin = cam.transform.position + cam.transform.forward * distance + cam.transform.right * lateral;
            try
            {
                RaycastHit hit;
                // A downward ray from 3 m above the spot, up to 8 m long, finds the floor and sets
                // the figure's centre 1.28 m above it; a miss or an exception falls back to the
                // player's own height.
                if (Physics.Raycast(origin + Vector3.up * 3f, Vector3.down, out hit, 8f))
                    origin = hit.point + Vector3.up * 1.28f;
                else
                    origin.y = local.transform.position.y + 1.28f;
            }
            catch
            {
                origin.y = local.transform.position.y + 1.28f;
            }

            GameObject root = new GameObject("JalbeDex_LocalHallucination");
            root.transform.position = origin;
            // The facing direction is flattened onto the horizontal plane, so the figure stays
            // upright while it turns toward the camera.
            root.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(cam.transform.position - origin, Vector3.up).normalized, Vector3.up);

            // The figure scales from 1.05 at the visual threshold to 1.38 at 100.
            float scale = Mathf.Lerp(1.05f, 1.38f, ratio);
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "HallucinationBody";
            body.transform.SetParent(root.transform, false);
            body.transform.localScale = new Vector3(0.62f * scale, 1.05f * scale, 0.40f * scale);
            // Every primitive's collider is removed so the figure cannot block movement, stop
            // raycasts or be touched.
            Collider bodyCollider = body.GetComponent<Collider>();
            if (bodyCollider != null) Destroy(bodyCollider);

            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "HallucinationHead";
            head.transform.SetParent(root.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.38f * scale, 0f);
            head.transform.localScale = new Vector3(0.58f * scale, 0.62f * scale, 0.52f * scale);
            Collider headCollider = head.GetComponent<Collider>();
            if (headCollider != null) Destroy(headCollider);

            // Long visible arms make the event deliberately unmistakable rather
            // than a faint piece of peripheral clutter.
            GameObject armL = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            armL.name = "HallucinationArmL";
            armL.transform.SetParent(root.transform, false);
            armL.transform.localPosition = new Vector3(-0.46f * scale, 0.25f * scale, 0f);
            armL.transform.localScale = new Vector3(0.18f * scale, 0.86f * scale, 0.18f * scale);
            armL.transform.localRotation = Quaternion.Euler(0f, 0f, -8f);
            Collider armLCollider = armL.GetComponent<Collider>();
            if (armLCollider != null) Destroy(armLCollider);

            GameObject armR = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            armR.name = "HallucinationArmR";
            armR.transform.SetParent(root.transform, false);
            armR.transform.localPosition = new Vector3(0.46f * scale, 0.25f * scale, 0f);
            armR.transform.localScale = new Vector3(0.18f * scale, 0.86f * scale, 0.18f * scale);
            armR.transform.localRotation = Quaternion.Euler(0f, 0f, 8f);
            Collider armRCollider = armR.GetComponent<Collider>();
            if (armRCollider != null) Destroy(armRCollider);

            // If the unlit shader is not found, the primitives keep their default material.
            Shader unlit = Shader.Find("Unlit/Color");
            if (unlit != null)
            {
                // One material is made once and shared by every figure, so repeated figures leak none.
                if (_hallucinationMaterial == null) _hallucinationMaterial = new Material(unlit);
                _hallucinationMaterial.color = new Color(0.001f, 0.001f, 0.001f, 1f);
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (r != null) r.material = _hallucinationMaterial;
            }

            _hallucinationVisual = root;
            // Visible for 0.55 s at the threshold up to 1.15 s at 100, counted from now.
            _hallucinationVisualUntil = Time.unscaledTime + Mathf.Lerp(0.55f, 1.15f, ratio);
            Logger.LogInfo($"HALLUCINATION VISUAL: obvious figure | insanity {insanity:0.#} | distance {distance:0.0}m | {(center ? "center" : "peripheral")}");
        }

        /// <summary>
        /// Briefly dims up to five nearby lights and records their original intensities for
        /// restoration; if no light qualifies or the search throws, a shadow figure is shown
        /// instead.
        /// </summary>
        private void TriggerCameraDisturbance(PlayerControllerB local, float insanity)
        {
            Camera cam = local.gameplayCamera;
            if (cam == null) return;
            // Any earlier dimming is undone first, so the saved values below are true originals
            // and not already-dimmed ones.
            RestoreHallucinationLightsNow();

            try
            {
                // Only enabled lights brighter than 0.01 within 24 units count, nearest first;
                // FindObjectsOfType skips inactive objects.
                List<Light> candidates = FindObjectsOfType<Light>()
                    .Where(l => l != null && l.enabled && l.intensity > 0.01f &&
                        Vector3.Distance(l.transform.position, cam.transform.position) <= 24f)
                    .OrderBy(l => Vector3.Distance(l.transform.position, cam.transform.position))
                    .Take(5)
                    .ToList();
                foreach (Light light in candidates)
                {
                    // The original is saved before the light is scaled to 2–18 % of its
                    // brightness.
                    _hallucinationLightIntensity[light] = light.intensity;
                    light.intensity *= UnityEngine.Random.Range(0.02f, 0.18f);
                }
                if (candidates.Count == 0)
                {
                    TriggerShadowFigure(local, insanity);
                    return;
                }
                // The dimming lasts 0.16 s at insanity 72 up to 0.42 s at 100.
                _hallucinationLightsUntil = Time.unscaledTime + Mathf.Lerp(0.16f, 0.42f, Mathf.InverseLerp(72f, 100f, insanity));
                Logger.LogDebug($"Hallucination: local light flicker ({candidates.Count} lights) at insanity {insanity:0.#}.");
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Hallucination environment fallback: " + ex.Message);
                TriggerShadowFigure(local, insanity);
            }
        }

        /// <summary>
        /// Restores only once the window has passed; earlier calls leave the lights dimmed.
        /// </summary>
        private void RestoreHallucinationLightsIfNeeded()
        {
            if (_hallucinationLightIntensity.Count == 0 || Time.unscaledTime < _hallucinationLightsUntil) return;
            RestoreHallucinationLightsNow();
        }

        /// <summary>
        /// Also called from OnDestroy so lights are not left dimmed when the plugin is destroyed.
        /// </summary>
        private void RestoreHallucinationLightsNow()
        {
            if (_hallucinationLightIntensity.Count == 0) return;
            // Iterates a copy of the pairs; lights destroyed in the meantime compare equal to null
            // and are skipped.
            foreach (KeyValuePair<Light, float> pair in _hallucinationLightIntensity.ToList())
            {
                if (pair.Key != null)
                {
                    try { pair.Key.intensity = pair.Value; }
                    catch { }
                }
            }
            _hallucinationLightIntensity.Clear();
            _hallucinationLightsUntil = 0f;
        }

        /// <summary>
        /// Reads the level's planet name, by field then by property, and its scene name by
        /// reflection, and matches them against fixed substrings; a missing level or any exception
        /// counts as not the company moon.
        /// </summary>
        private static bool IsCompanyMoon()
        {
            try
            {
                object level = StartOfRound.Instance?.currentLevel;
                if (level == null) return false;
                string name = AccessTools.Field(level.GetType(), "PlanetName")?.GetValue(level)?.ToString();
                if (name == null)
                    name = AccessTools.Property(level.GetType(), "PlanetName")?.GetValue(level)?.ToString() ?? "";
                string scene = AccessTools.Field(level.GetType(), "sceneName")?.GetValue(level)?.ToString() ?? "";
                return name.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       name.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       scene.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces the snapshot with the IDs of scrap in the ship at this moment; called on the
        /// landing edge.
        /// </summary>
        private void CaptureShipScrapAtLanding()
        {
            _shipScrapAtLanding.Clear();
            foreach (int id in GetCurrentShipScrapInstanceIds())
                _shipScrapAtLanding.Add(id);
        }

        /// <summary>
        /// Stops scanning as soon as the flag is set, so later ticks of the same expedition skip
        /// the scene search.
        /// </summary>
        private void UpdateRecoveredScrap()
        {
            if (_recoveredScrapThisExpedition) return;
            foreach (int id in GetCurrentShipScrapInstanceIds())
            {
                if (!_shipScrapAtLanding.Contains(id))
                {
                    _recoveredScrapThisExpedition = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns instance IDs of active scrap items in the ship room, judged by their own flag
        /// or, when that field is missing, by the inner-room bounds; an exception returns the IDs
        /// gathered so far.
        /// </summary>
        private static IEnumerable<int> GetCurrentShipScrapInstanceIds()
        {
            List<int> ids = new List<int>();
            try
            {
                Type grabbableType = AccessTools.TypeByName("GrabbableObject");
                if (grabbableType == null) return ids;

                UnityEngine.Object[] objects = UnityEngine.Object.FindObjectsOfType(grabbableType);
                foreach (UnityEngine.Object obj in objects)
                {
                    if (obj == null) continue;
                    Type type = obj.GetType();

                    FieldInfo itemPropertiesField = AccessTools.Field(type, "itemProperties");
                    object itemProperties = itemPropertiesField?.GetValue(obj);
                    if (itemProperties == null) continue;

                    FieldInfo isScrapField = AccessTools.Field(itemProperties.GetType(), "isScrap");
                    if (isScrapField == null || !Convert.ToBoolean(isScrapField.GetValue(itemProperties))) continue;

                    bool inShipRoom = false;
                    FieldInfo inShipField = AccessTools.Field(type, "isInShipRoom");
                    if (inShipField != null)
                    {
                        inShipRoom = Convert.ToBoolean(inShipField.GetValue(obj));
                    }
                    else
                    {
                        Component component = obj as Component;
                        if (component != null)
                        {
                            inShipRoom = StartOfRound.Instance != null &&
                                StartOfRound.Instance.shipInnerRoomBounds != null &&
                                StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(component.transform.position);
                        }
                    }

                    if (inShipRoom) ids.Add(obj.GetInstanceID());
                }
            }
            catch (Exception ex)
            {
                Instance?.Logger.LogDebug("Ship scrap scan compatibility note: " + ex.Message);
            }

            return ids;
        }


        /// <summary>
        /// Chooses the most specific label available: the enemy type's enemyName, then its name,
        /// each tried as field and then property, then the GameObject name, then the class name; an
        /// exception gives the class name or "Unknown".
        /// </summary>
        private static string GetEnemyRewardName(object enemy)
        {
            try
            {
                Type enemyType = enemy.GetType();
                object info = AccessTools.Field(enemyType, "enemyType")?.GetValue(enemy) ??
                              AccessTools.Property(enemyType, "enemyType")?.GetValue(enemy);
                if (info != null)
                {
                    foreach (string field in new string[] { "enemyName", "name" })
                    {
                        string value = AccessTools.Field(info.GetType(), field)?.GetValue(info)?.ToString();
                        if (!string.IsNullOrWhiteSpace(value)) return value;

                        value = AccessTools.Property(info.GetType(), field)?.GetValue(info)?.ToString();
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                }
                Component component = enemy as Component;
                if (component != null && component.gameObject != null)
                    return component.gameObject.name;
                return enemyType.Name;
            }
            catch { return enemy?.GetType().Name ?? "Unknown"; }
        }

        /// <summary>
        /// Strips "(Clone)" and "Enemy" from the name and matches each trimmed token
        /// case-insensitively, either by equality or by one string containing the other, so
        /// "Crawler(Clone)" matches the token "Crawler" and "MaskedPlayerEnemy" matches "Masked".
        /// </summary>
        private static bool ThreatListContains(string csv, string name)
        {
            // A blank list or a blank name never matches.
            if (string.IsNullOrWhiteSpace(csv) || string.IsNullOrWhiteSpace(name)) return false;
            string clean = name.Replace("(Clone)", "").Replace("Enemy", "").Trim();
            foreach (string token in csv.Split(','))
            {
                string configured = token.Trim();
                // Empty tokens from doubled commas are skipped.
                if (configured.Length == 0) continue;
                if (clean.Equals(configured, StringComparison.OrdinalIgnoreCase) ||
                    clean.IndexOf(configured, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    configured.IndexOf(clean, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Standard is the tier for any enemy that no list matches.
        /// </summary>
        private enum ThreatTier { Minor, Standard, Dangerous, Extreme }

        /// <summary>
        /// Checks the lists from the highest tier down, so an enemy matching both Dangerous and
        /// Minor is Dangerous.
        /// </summary>
        private static ThreatTier ClassifyThreat(object enemy, out string name)
        {
            name = GetEnemyRewardName(enemy);
            if (ThreatListContains(ExtremeThreatEnemies?.Value, name)) return ThreatTier.Extreme;
            if (ThreatListContains(DangerousThreatEnemies?.Value, name)) return ThreatTier.Dangerous;
            if (ThreatListContains(MinorThreatEnemies?.Value, name)) return ThreatTier.Minor;
            return ThreatTier.Standard;
        }

        /// <summary>
        /// Pays the tier's morale and PC once per enemy instance, then shows a single popup
        /// describing whatever actually changed.
        /// </summary>
        internal static void AwardMonsterKill(object enemyInstance, PlayerControllerB killer)
        {
            if (Instance == null || enemyInstance == null || killer == null) return;

            int id;
            try
            {
                UnityEngine.Object unityObject = enemyInstance as UnityEngine.Object;
                // Unity objects use their instance ID; anything else falls back to its hash code.
                id = unityObject != null ? unityObject.GetInstanceID() : enemyInstance.GetHashCode();
            }
            catch { return; }
            // Returns early when this enemy ID was already rewarded, so repeated kill reports pay
            // nothing.
            if (!EnemyKillIntegration.TryMarkRewarded(id)) return;

            string name;
            ThreatTier tier = ClassifyThreat(enemyInstance, out name);
            float morale;
            switch (tier)
            {
                case ThreatTier.Extreme: morale = ExtremeThreatMorale.Value; break;
                case ThreatTier.Dangerous: morale = DangerousThreatMorale.Value; break;
                case ThreatTier.Minor: morale = MinorThreatMorale.Value; break;
                default: morale = StandardThreatMorale.Value; break;
            }
            int pc;
            switch (tier)
            {
                case ThreatTier.Extreme: pc = ExtremeThreatPc.Value; break;
                case ThreatTier.Dangerous: pc = DangerousThreatPc.Value; break;
                case ThreatTier.Minor: pc = MinorThreatPc.Value; break;
                default: pc = StandardThreatPc.Value; break;
            }

            // A zero or negative setting skips the morale change; at peak morale a gain clamps to
            // no change and counts as not changed.
            bool moraleChanged = morale > 0f && ChangeMorale(morale,
                $"{tier} threat {name} killed by player {killer.playerClientId}");
            // PC goes through a call that receives the killer, and only a successful award counts.
            bool pcAwarded = PlayerCreditRewardsEnabled?.Value == true && pc > 0 &&
                LGUCurrencyIntegration.TryAwardToLocalPlayer(killer, pc,
                    $"{tier} threat kill ({name})");

            if (moraleChanged || pcAwarded)
            {
                string title = tier.ToString().ToUpperInvariant() + " THREAT";
                // Example: an Extreme kill at peak morale with PC awarded shows only "EXTREME
                // THREAT • +6 PC", because the morale part did not change.
                string detail = moraleChanged && pcAwarded
                    ? $"{title}   •   +{morale:0.#} MORALE   •   +{pc} PC"
                    : moraleChanged ? $"{title}   •   +{morale:0.#} MORALE" : $"{title}   •   +{pc} PC";
                Instance.ShowEvent("THREAT ELIMINATED", detail, priority: 80);
            }

            if (DebugV2Logging?.Value == true)
                PluginLogger?.LogInfo($"THREAT REWARD: {name} -> {tier} | morale +{morale:0.#} | PC +{pc}");
        }

        /// <summary>
        /// Pays the quota reward on the rising edge of a fulfilled quota; the first successful read
        /// only stores the state.
        /// </summary>
        private void UpdateQuotaReward()
        {
            try
            {
                // The scene search for the time component runs on every tick.
                TimeOfDay tod = UnityEngine.Object.FindObjectOfType<TimeOfDay>();
                if (tod == null) return;

                FieldInfo fulfilled = AccessTools.Field(typeof(TimeOfDay), "quotaFulfilled");
                FieldInfo quota = AccessTools.Field(typeof(TimeOfDay), "profitQuota");
                if (fulfilled == null || quota == null) return;

                int fulfilledValue = Convert.ToInt32(fulfilled.GetValue(tod));
                // The quota is floored at 1 so a zero quota cannot read as met; with 130 fulfilled
                // and a 130 quota the edge fires.
                int quotaValue = Math.Max(1, Convert.ToInt32(quota.GetValue(tod)));
                bool isFulfilled = fulfilledValue >= quotaValue;

                if (!_quotaStateInitialized)
                {
                    _quotaStateInitialized = true;
                    _quotaWasFulfilled = isFulfilled;
                    return;
                }

                // A quota that stays met pays nothing more; it pays again only after it first
                // reads as unmet.
                if (isFulfilled && !_quotaWasFulfilled)
                {
                    ChangeMorale(QuotaFulfilledReward.Value, "quota fulfilled");
                    ShowEvent("QUOTA FULFILLED", $"+{QuotaFulfilledReward.Value:0.#} MORALE",
                        revealOutsideShip: true, priority: 50);
                }

                _quotaWasFulfilled = isFulfilled;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Quota morale check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a popup at once, or queues it when a popup of equal or higher priority is on
        /// screen; a higher priority one takes over and puts the interrupted popup back in the
        /// queue with its remaining time.
        /// </summary>
        private void ShowEvent(string title, string detail, float seconds = -1f, bool revealOutsideShip = false, int priority = 50)
        {
            float duration = seconds > 0f ? seconds : (EventHudSeconds?.Value ?? 5f);
            float now = Time.unscaledTime;
            if (now < _eventUntil)
            {
                // Equal priority does not interrupt, so same-level events wait in order.
                if (priority <= _eventPriority)
                {
                    QueueEvent(title, detail, revealOutsideShip, false, priority, duration);
                    return;
                }
                // The interrupted popup is requeued with at least 0.5 seconds: a priority-50 event
                // with 3 s left comes back for 3 s after a Last Stand popup.
                float remaining = Mathf.Max(0.5f, _eventUntil - now);
                QueueEvent(_eventTitle, _eventDetail, _eventRevealOutsideShip, false, _eventPriority, remaining);
            }
            _eventTitle = title ?? "";
            _eventDetail = detail ?? "";
            _eventRevealOutsideShip = revealOutsideShip;
            _eventPriority = priority;
            _eventUntil = now + duration;
        }

        /// <summary>
        /// Adds a popup to the queue; a non-positive duration uses the configured popup time, and
        /// ship-only entries wait until the local player is aboard.
        /// </summary>
        private void QueueEvent(string title, string detail, bool revealOutsideShip = false,
            bool shipOnly = false, int priority = 20, float seconds = -1f)
        {
            _eventQueue.Add(new HudEvent
            {
                Title = title ?? "",
                Detail = detail ?? "",
                Duration = seconds > 0f ? seconds : (EventHudSeconds?.Value ?? 5f),
                RevealOutsideShip = revealOutsideShip,
                ShipOnly = shipOnly,
                Priority = priority
            });
        }


        /// <summary>
        /// One queued popup: its texts, its display time, whether it can appear outside the ship,
        /// whether it waits for the ship, and its priority.
        /// </summary>
        private sealed class HudEvent
        {
            internal string Title;
            internal string Detail;
            internal float Duration;
            internal bool RevealOutsideShip;
            internal bool ShipOnly;
            internal int Priority;
        }

        /// <summary>
        /// When the screen is free, picks the highest priority queued popup that may show now,
        /// removes it from the queue and shows it for its stored duration.
        /// </summary>
        private void ProcessHudEventQueue()
        {
            if (Time.unscaledTime < _eventUntil || _eventQueue.Count == 0) return;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            bool inShip = local != null && IsPlayerInShip(local);
            int selected = -1;
            int best = int.MinValue;
            for (int i = 0; i < _eventQueue.Count; i++)
            {
                HudEvent e = _eventQueue[i];
                if (e == null || (e.ShipOnly && !inShip)) continue;
                // Strict greater-than means the earliest entry wins a tie, so equal priorities
                // show in arrival order.
                if (e.Priority > best) { best = e.Priority; selected = i; }
            }
            // If every entry is ship-only and the player is outside, the queue waits as it is.
            if (selected < 0) return;
            HudEvent next = _eventQueue[selected];
            _eventQueue.RemoveAt(selected);
            _eventTitle = next.Title;
            _eventDetail = next.Detail;
            _eventRevealOutsideShip = next.RevealOutsideShip;
            _eventPriority = next.Priority;
            _eventUntil = Time.unscaledTime + next.Duration;
        }

        /// <summary>
        /// Looks for any of three boolean fields or properties on StartOfRound that indicate a
        /// firing sequence and resets morale once when one of them turns true.
        /// </summary>
        private void UpdateQuotaFailureReset()
        {
            bool failureSequence = false;
            try
            {
                object start = StartOfRound.Instance;
                if (start != null)
                {
                    foreach (string candidate in new string[]
                    {
                        "firingPlayersCutsceneRunning", "firingPlayersCutscene", "playersBeingFired"
                    })
                    {
                        FieldInfo fi = AccessTools.Field(start.GetType(), candidate);
                        if (fi != null && fi.FieldType == typeof(bool) && Convert.ToBoolean(fi.GetValue(start)))
                        {
                            failureSequence = true;
                            break;
                        }
                        PropertyInfo pi = AccessTools.Property(start.GetType(), candidate);
                        if (pi != null && pi.PropertyType == typeof(bool) && Convert.ToBoolean(pi.GetValue(start)))
                        {
                            failureSequence = true;
                            break;
                        }
                    }
                }
            }
            catch { /* Conservative: unavailable member simply means no reset. */ }

            // Only the rising edge resets, so a sequence lasting many ticks resets once.
            if (failureSequence && !_wasQuotaFailureSequence)
                ResetMoraleToStarting("quota failure");
            _wasQuotaFailureSequence = failureSequence;
        }

        /// <summary>
        /// Sets morale to the clamped starting value, passing true to the dirty mark, unlike the
        /// false used by ordinary changes.
        /// </summary>
        internal static void ResetMoraleToStarting(string reason)
        {
            float before = Morale;
            Morale = Clamp(StartingMorale?.Value ?? 55f);
            SaveScopedPersistence.MarkMoraleDirty(true);
            if (Instance != null)
                Instance.Logger.LogInfo($"MORALE RESET: {before:0.#} -> {Morale:0.#} ({reason})");
        }

        /// <summary>
        /// Only clamps the loaded value; unlike the other setters it does not mark anything dirty.
        /// </summary>
        internal static void RestoreMoraleFromSave(float value)
        {
            Morale = Clamp(value);
        }

        /// <summary>
        /// Returns a bonus fraction by tier: 0.15 at peak, 0.10 from 85, 0.05 from 70, otherwise 0;
        /// negative settings are floored to 0.
        /// </summary>
        internal static float CurrentLguBonus()
        {
            if (Morale >= 99.999f) return Mathf.Max(0f, PeakLguBonus?.Value ?? 0.15f);
            if (Morale >= 85f) return Mathf.Max(0f, ThrivingLguBonus?.Value ?? 0.10f);
            if (Morale >= 70f) return Mathf.Max(0f, ConfidentLguBonus?.Value ?? 0.05f);
            return 0f;
        }

        /// <summary>
        /// True only while the player's grace period is running; players without an entry are not
        /// protected.
        /// </summary>
        internal static bool IsLastStandProtected(PlayerControllerB player)
        {
            if (Instance == null || player == null) return false;
            float until;
            if (!Instance._lastStandProtectedUntil.TryGetValue(player, out until)) return false;
            return Time.unscaledTime < until;
        }

        /// <summary>
        /// Remaining grace in seconds, or 0 when there is no entry or it has expired.
        /// </summary>
        internal static float LastStandProtectionRemaining(PlayerControllerB player)
        {
            if (Instance == null || player == null) return 0f;
            float until;
            if (!Instance._lastStandProtectedUntil.TryGetValue(player, out until)) return 0f;
            return Mathf.Max(0f, until - Time.unscaledTime);
        }

        /// <summary>
        /// Collects expired or destroyed keys first and removes them afterwards, because removing
        /// entries while enumerating a dictionary throws.
        /// </summary>
        private void CleanupExpiredLastStandProtection()
        {
            if (_lastStandProtectedUntil.Count == 0) return;
            float now = Time.unscaledTime;
            var expired = _lastStandProtectedUntil
                .Where(kv => kv.Key == null || now >= kv.Value)
                .Select(kv => kv.Key)
                .ToList();
            foreach (var player in expired)
            {
                if (player != null && DebugV2Logging.Value)
                    Logger.LogInfo("Last Stand protection expired.");
                _lastStandProtectedUntil.Remove(player);
            }
        }

        /// <summary>
        /// Returns true both when it activates and while a grace period is still running, and false
        /// when disabled or when morale is below the trigger.
        /// </summary>
        internal static bool TryTriggerLastStand(PlayerControllerB player)
        {
            if (Instance == null || player == null || !LastStandEnabled.Value) return false;
            // During the grace period it returns true without spending morale again, so repeated
            // lethal events in that window are all covered by one activation.
            if (IsLastStandProtected(player)) return true;
            // The 0.001 tolerance lets a value stored as 99.9995 still meet a trigger of 100.
            if (Morale + 0.001f < LastStandTriggerMorale.Value) return false;

            float before = Morale;
            // Worked example with defaults: morale 100 changes by 70 − 100 = −30 to 70, and
            // allowPeakBreak lets this loss through the peak protection that blocks every other
            // loss.
            ChangeMorale(LastStandAfterMorale.Value - Morale, "Last Stand", allowPeakBreak: true);
            // The grace period is at least 0.25 s; the default gives 3 s.
            float protection = Mathf.Max(0.25f, LastStandProtectionSeconds.Value);
            Instance._lastStandProtectedUntil[player] = Time.unscaledTime + protection;

            // Restore a minimum health and clear the critical-injury flag.
            try
            {
                FieldInfo health = AccessTools.Field(typeof(PlayerControllerB), "health");
                if (health != null)
                {
                    int current = Convert.ToInt32(health.GetValue(player));
                    // Health is only raised, never lowered: 0 HP becomes 20, while 35 HP stays 35.
                    health.SetValue(player, Mathf.Max(current, LastStandMinimumHealth.Value));
                }
                FieldInfo critical = AccessTools.Field(typeof(PlayerControllerB), "criticallyInjured");
                if (critical != null && critical.FieldType == typeof(bool))
                    critical.SetValue(player, false);
            }
            catch (Exception ex)
            {
                Instance.Logger.LogDebug("Last Stand health recovery compatibility note: " + ex.Message);
            }

            Instance.ShowEvent(
                "★ LAST STAND ACTIVATED ★",
                $"CREW SAVED  •  MORALE {before:0} → {Morale:0}  •  PROTECTED {protection:0.0}s",
                revealOutsideShip: true,
                priority: 100
            );
            if (DebugV2Logging.Value)
                Instance.Logger.LogWarning($"LAST STAND: prevented death; morale {before:0.0}->{Morale:0.0}; protection {protection:0.0}s.");
            // True is returned even if the health write failed.
            return true;
        }

        /// <summary>
        /// The single entry point for morale changes. Losses are blocked at peak unless
        /// allowPeakBreak is set; the result is clamped; true means the value moved by at least
        /// 0.01, which is what callers use to decide whether to show a popup.
        /// </summary>
        internal static bool ChangeMorale(float amount, string reason = null, bool allowPeakBreak = false)
        {
            float before = Morale;
            float max = MaximumMorale?.Value ?? 100f;
            // Example: at 100, a −5 critical injury returns false and changes nothing; at 99.5 the
            // same loss goes through to 94.5.
            if (amount < 0f && before >= max - 0.001f && !allowPeakBreak)
            {
                if (Instance != null && reason != null)
                    Instance.Logger.LogDebug(
                        $"Peak morale blocked loss of {-amount:0.0} ({reason})");
                return false;
            }

            Morale = Clamp(Morale + amount);
            // Changes under 0.01, such as a gain at the maximum, count as no change and mark
            // nothing dirty.
            bool changed = Mathf.Abs(Morale - before) >= 0.01f;
            if (changed) SaveScopedPersistence.MarkMoraleDirty(false);
            if (Instance != null && changed && reason != null)
            {
                Instance.Logger.LogDebug(
                    $"Morale {before:0.0} -> {Morale:0.0} ({reason})");
            }
            return changed;
        }

        /// <summary>
        /// Moves morale up toward a target by at most maxDelta and never moves it down, so a
        /// baseline below current morale has no effect.
        /// </summary>
        private static void MoveTowardMorale(float target, float maxDelta)
        {
            target = Clamp(target);
            if (target <= Morale) return;
            float before = Morale;
            Morale = Mathf.MoveTowards(Morale, target, Mathf.Max(0f, maxDelta));
            if (Mathf.Abs(Morale - before) >= 0.01f) SaveScopedPersistence.MarkMoraleDirty(false);
        }

        /// <summary>
        /// The range comes from the config, or 0..100 while the entries are still null.
        /// </summary>
        private static float Clamp(float value)
        {
            return Mathf.Clamp(value,
                MinimumMorale?.Value ?? 0f,
                MaximumMorale?.Value ?? 100f);
        }

        /// <summary>
        /// Recomputes the decoration bonus from every owned, placed decoration, updates the
        /// baseline and count, and shows a popup when the bonus changes by 0.1 or more since the
        /// last scan.
        /// </summary>
        private void RefreshDecorationBaseline()
        {
            try
            {
                StartOfRound start = StartOfRound.Instance;
                if (start?.unlockablesList?.unlockables == null) return;

                // Every owned decoration contributes, whatever its price.
                int owned = 0;
                float scalableBonus = 0f;

                foreach (UnlockableItem unlockable in start.unlockablesList.unlockables)
                {
                    if (unlockable == null) continue;
                    // Decorations only, excluding default unlocks and stored items.
                    if (unlockable.unlockableType != 1) continue;
                    // Items unlocked by default are skipped, so the starting furniture adds
                    // nothing.
                    if (unlockable.alreadyUnlocked) continue;
                    if (!unlockable.hasBeenUnlockedByPlayer || unlockable.inStorage) continue;

                    // Items without a shop node are priced at 0 and then contribute 0, though they
                    // still count toward DecorationCount.
                    int cost = 0;
                    if (unlockable.shopSelectionNode != null)
                        cost = Mathf.Max(0, unlockable.shopSelectionNode.itemCost);

                    // Smooth, anti-inflationary contribution. Exponent above 1
                    // rewards expensive decorations more than linear scaling.
                    float normalized = Mathf.Max(0f, cost) /
                        Mathf.Max(1f, DecorationPriceScaleCredits.Value);
                    float exponent = Mathf.Max(0.01f, DecorationPriceExponent.Value);
                    // Worked example with defaults: a 200-credit item gives (200/200)^1.15 = 1,
                    // 400 gives about 2.22, and 1000 gives about 6.37 morale.
                    float contribution = Mathf.Pow(normalized, exponent);
                    // No single decoration can give more than MaxMoralePerDecoration, 10 by
                    // default.
                    contribution = Mathf.Clamp(contribution, 0f, DecorationMaxMoraleEach.Value);

                    scalableBonus += contribution;
                    owned++;
                }

                DecorationCount = owned;
                // The total is capped: items summing to 26 give only 20, and the baseline becomes
                // 55 + 20 = 75 before clamping.
                float bonus = Mathf.Min(DecorationBonusCap.Value, scalableBonus);
                DecorationBaseline = Clamp(StartingMorale.Value + bonus);

                // The first scan only records the bonus; later changes of 0.1 or more show a gain
                // or a removal popup with the new total.
                if (_previousDecorationBonus >= 0f && Mathf.Abs(bonus - _previousDecorationBonus) >= 0.1f)
                {
                    float decorationChange = bonus - _previousDecorationBonus;
                    if (decorationChange > 0f)
                        ShowEvent("SHIP DECOR IMPROVED",
                            $"+{decorationChange:0.##} MORALE  •  DECOR {bonus:0.##}/{DecorationBonusCap.Value:0}", priority: 50);
                    else
                        ShowEvent("DECORATION REMOVED",
                            $"{decorationChange:0.##} MORALE  •  DECOR {bonus:0.##}/{DecorationBonusCap.Value:0}", priority: 50);
                }

                _previousDecorationBonus = bonus;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Decoration scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the roster from living, controlled players and clears the death record, so
        /// deaths before touchdown are never charged.
        /// </summary>
        private void CaptureExpeditionRoster()
        {
            _expeditionRoster.Clear();
            _countedDeadPlayers.Clear();

            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return;

            foreach (PlayerControllerB player in players)
            {
                // Uncontrolled slots and players already dead at touchdown are left out and never
                // count toward this expedition.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                _expeditionRoster.Add(player);
            }

            Logger.LogInfo($"Captured expedition roster: {_expeditionRoster.Count} crew member(s).");
        }

        /// <summary>
        /// Counts roster members who are dead and not yet recorded, and records them so the same
        /// death is not counted on the next tick.
        /// </summary>
        private int DetectNewExpeditionDeaths()
        {
            int newlyDead = 0;

            foreach (PlayerControllerB player in _expeditionRoster)
            {
                if (player == null) continue;
                if (!player.isPlayerDead) continue;
                if (_countedDeadPlayers.Contains(player)) continue;

                _countedDeadPlayers.Add(player);
                newlyDead++;

                Logger.LogInfo(
                    $"Crew death detected from expedition roster. Counted deaths: {_countedDeadPlayers.Count}/{_expeditionRoster.Count}"
                );
            }

            return newlyDead;
        }

        /// <summary>
        /// Living roster members, wherever they are.
        /// </summary>
        private int CountLivingExpeditionPlayers()
        {
            int living = 0;

            foreach (PlayerControllerB player in _expeditionRoster)
            {
                if (player != null && !player.isPlayerDead)
                {
                    living++;
                }
            }

            return living;
        }

        /// <summary>
        /// Living roster members inside the ship according to IsPlayerInShip.
        /// </summary>
        private int CountLivingExpeditionPlayersInShip()
        {
            int count = 0;

            foreach (PlayerControllerB player in _expeditionRoster)
            {
                if (player == null) continue;
                if (player.isPlayerDead) continue;
                if (IsPlayerInShip(player)) count++;
            }

            return count;
        }

        /// <summary>
        /// Counts over all player scripts rather than the landing roster, requiring each to be
        /// controlled and alive.
        /// </summary>
        private static int CountLivingPlayers()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return 0;

            int count = 0;

            foreach (PlayerControllerB player in players)
            {
                if (player == null) continue;
                if (!player.isPlayerControlled) continue;
                if (player.isPlayerDead) continue;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Controlled players who are dead, taken from all player scripts rather than the roster.
        /// </summary>
        private static int CountDeadPlayers()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return 0;

            int count = 0;

            foreach (PlayerControllerB player in players)
            {
                if (player == null) continue;
                if (!player.isPlayerControlled) continue;
                if (!player.isPlayerDead) continue;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Controlled, living players inside the ship, taken from all player scripts rather than
        /// the roster.
        /// </summary>
        private static int CountLivingPlayersInShip()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return 0;

            int count = 0;

            foreach (PlayerControllerB player in players)
            {
                if (player == null) continue;
                if (!player.isPlayerControlled) continue;
                if (player.isPlayerDead) continue;
                if (!IsPlayerInShip(player)) continue;
                count++;
            }

            return count;
        }

        /// <summary>
        /// A player counts as aboard if the game's own hangar flag is set or their position lies
        /// inside the inner room bounds or the ship bounds; any one test is enough.
        /// </summary>
        internal static bool IsPlayerInShip(PlayerControllerB player)
        {
            if (player == null) return false;
            if (player.isInHangarShipRoom) return true;

            var start = StartOfRound.Instance;
            if (start == null) return false;

            Vector3 position = player.transform.position;
            if (start.shipInnerRoomBounds != null && start.shipInnerRoomBounds.bounds.Contains(position)) return true;
            if (start.shipBounds != null && start.shipBounds.bounds.Contains(position)) return true;
            return false;
        }

        /// <summary>
        /// Orbit means the ship phase without being landed; both flags are needed.
        /// </summary>
        private static bool IsInOrbit()
        {
            var start = StartOfRound.Instance;
            if (start == null) return false;

            // Orbit is the ship phase while the ship has not landed.
            return start.inShipPhase && !start.shipHasLanded;
        }

        /// <summary>
        /// Looks up three InsanityMod types by name and attaches up to five hooks, each only when
        /// its method exists, then logs how many of the five attached; an exception from Patch
        /// skips the remaining hooks.
        /// </summary>
        private void TryPatchInsanityMod()
        {
            try
            {
                Type insanityCalculator =
                    AccessTools.TypeByName("InsanityMod.InsanityCalculator");
                Type insanityModifiers =
                    AccessTools.TypeByName("InsanityMod.Managers.InsanityModifiers");
                Type insanityManager =
                    AccessTools.TypeByName("InsanityMod.Managers.InsanityManager");

                int patched = 0;

                var tickDelta = insanityCalculator == null ? null
                    : AccessTools.Method(insanityCalculator, "TickDelta");
                if (tickDelta != null)
                {
                    _harmony.Patch(
                        tickDelta,
                        postfix: new HarmonyMethod(
                            typeof(InsanityIntegration),
                            nameof(InsanityIntegration.ScaleTickDelta))
                    );
                    patched++;
                }

                var bonusRate = insanityModifiers == null ? null
                    : AccessTools.Method(insanityModifiers, "ComputeBonusRate");
                if (bonusRate != null)
                {
                    _harmony.Patch(
                        bonusRate,
                        postfix: new HarmonyMethod(
                            typeof(InsanityIntegration),
                            nameof(InsanityIntegration.ScaleBonusRate))
                    );
                    patched++;
                }

                var tzp = insanityModifiers == null ? null
                    : AccessTools.Method(insanityModifiers, "TZPBuff");
                if (tzp != null)
                {
                    _harmony.Patch(
                        tzp,
                        postfix: new HarmonyMethod(
                            typeof(InsanityIntegration),
                            nameof(InsanityIntegration.ScaleTzpRecovery))
                    );
                    patched++;
                }

                // AddInsanity gets a prefix rather than a postfix, so the hook runs before the
                // spike is applied.
                var spike = insanityManager == null ? null
                    : AccessTools.Method(insanityManager, "AddInsanity");
                if (spike != null)
                {
                    _harmony.Patch(
                        spike,
                        prefix: new HarmonyMethod(
                            typeof(InsanityIntegration),
                            nameof(InsanityIntegration.ScaleSpike))
                    );
                    patched++;
                }

                var insanityTick = insanityManager == null ? null
                    : AccessTools.Method(insanityManager, "Tick");
                if (insanityTick != null)
                {
                    // The bridge is bound to the manager type before its Tick hook is attached, so
                    // the tick postfix can already read insanity on its first run.
                    InsanityManagerBridge.Bind(insanityManager);
                    _harmony.Patch(
                        insanityTick,
                        postfix: new HarmonyMethod(
                            typeof(InsanityIntegration),
                            nameof(InsanityIntegration.AfterInsanityTick))
                    );
                    patched++;
                }

                // Zero hooks means InsanityMod is absent or its method names do not match; morale
                // then runs without the sanity links.
                if (patched > 0) Logger.LogInfo($"InsanityMod integration active ({patched}/5 hooks).");
                else Logger.LogInfo("InsanityMod not detected; morale will run without sanity integration.");
            }

            catch (Exception ex)
            {
                Logger.LogWarning($"Could not patch InsanityMod: {ex}");
            }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame for layout and repaint; each call redraws
        /// the screen effect and, when allowed, the whole HUD from the current state.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                PlayerControllerB menuPlayer = GameNetworkManager.Instance?.localPlayerController;
                // An open quick menu hides both the screen effect and the HUD.
                if (menuPlayer != null && menuPlayer.quickMenuManager != null && menuPlayer.quickMenuManager.isMenuOpen)
                    return;
            }
            catch { }
            // Drawn before the HUD checks, so interference pulses appear even when the morale bar
            // is hidden or the player is outside the ship.
            DrawSanityScreenEffect();

            if (ShowHud?.Value != true) return;
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || HUDManager.Instance == null) return;
            bool localInShip = IsPlayerInShip(player);
            bool outsideEventVisible = Time.unscaledTime < _eventUntil && _eventRevealOutsideShip;
            // Outside the ship the HUD only appears while a popup marked for outside display is on
            // screen.
            if (!localInShip && !outsideEventVisible) return;
            EnsureGui();

            // Width is at least 300 px, so the default of 260 is drawn at 300.
            float width = Mathf.Max(300f, HudWidth.Value);
            float height = Mathf.Max(12f, HudHeight.Value);

            // The bar is centred on HudX: on a 1920-pixel screen with X 0.5 and width 300 it
            // starts at 810.
            float x = Screen.width * HudX.Value - width * 0.5f;
            float y = Screen.height * HudY.Value;

            // Short high-insanity screen pulse and corresponding compact HUD
            // disturbance. The effect is deliberately local GUI only.
            float visual = CurrentSanityVisualStrength();
            // During a pulse the whole HUD shakes: the offset scales with strength, horizontal at
            // full jitter and vertical at 55 % of it, and the seed gives each pulse a different
            // phase.
            if (visual > 0.001f)
            {
                float shake = Mathf.Max(0f, SanityVisualHudJitterPixels?.Value ?? 6f) * visual;
                float phase = (Time.unscaledTime - _sanityVisualEffectStarted) * 47f + (_sanityVisualSeed % 997);
                x += Mathf.Sin(phase * 1.73f) * shake;
                y += Mathf.Cos(phase * 2.11f) * shake * 0.55f;
            }

            // DECOR shows how far the baseline sits above the starting morale, so it is at most
            // the bonus cap.
            float bonusAboveStart = Mathf.Max(0f, DecorationBaseline - StartingMorale.Value);
            string status = MoraleStatus(Morale);
            Color statusColor = UseStatusColors?.Value == true ? MoraleTierColor(Morale)
                : new Color(0.20f, 0.66f, 0.98f, 0.96f);
            // SAN and REC show the multipliers that InsanityIntegration reports for the current
            // state.
            float gainMultiplier = InsanityIntegration.GainMultiplier();
            float recoveryMultiplier = InsanityIntegration.RecoveryMultiplier();
            string moraleText = UseStatusColors?.Value == true
                ? $"MORALE {Morale:0.#}/100   •   <color=#{ColorHex(statusColor)}>{status}</color>"
                : $"MORALE {Morale:0.#}/100   •   {status}";
            GUI.Label(new Rect(x, y - 40f, width, 18f), moraleText, _labelStyle);

            // The info row is wider than the bar, at least 460 px, and centred on it; the PC label
            // sits at its right end plus the configurable offsets.
            float infoWidth = Mathf.Max(460f, width + 180f);
            float infoX = x + width * 0.5f - infoWidth * 0.5f;
            GUI.Label(new Rect(infoX, y - 20f, infoWidth - 92f, 16f), $"DECOR +{bonusAboveStart:0.##}/{DecorationBonusCap.Value:0}", _smallStyle);
            int playerCredits = 0;
            // If the balance cannot be read, the value stays 0, and negative balances display as
            // 0.
            LGUCurrencyIntegration.TryGetLocalBalance(out playerCredits);
            GUI.Label(new Rect(infoX + infoWidth - 90f + PlayerCreditsOffsetX.Value, y - 20f + PlayerCreditsOffsetY.Value, 88f, 16f), $"PC {Mathf.Max(0, playerCredits)}", _pcStyle);

            float sanitySectionHeight = 38f;
            float effectRowHeight = 19f;
            // The event box starts below the bar plus the two 19-pixel effect rows.
            float totalHeight = height + sanitySectionHeight;

            // Bar backdrop.
            Rect backdrop = new Rect(x, y, width, height);
            GUI.color = new Color(0f, 0f, 0f, 0.82f);
            GUI.DrawTexture(backdrop, _pixel);

            // Faint tier bands show the full scale behind the fill.
            if (ShowTierDividers?.Value == true)
            {
                DrawTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 0f, 20f, MoraleTierColor(0f), 0.14f);
                DrawTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 20f, 35f, MoraleTierColor(20f), 0.14f);
                DrawTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 35f, 50f, MoraleTierColor(35f), 0.14f);
                DrawTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 50f, 70f, MoraleTierColor(50f), 0.14f);
                DrawTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 70f, 85f, MoraleTierColor(70f), 0.14f);
                DrawTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 85f, 100f, MoraleTierColor(85f), 0.14f);
            }

            // Each tier band is filled only up to current morale in that tier's own colour, so at
            // 60 the bands 0–20, 20–35 and 35–50 are full and 50–70 is filled up to 60;
            // UseStatusColors affects the label colour only.
            float filled = Mathf.Clamp(Morale, MinimumMorale.Value, MaximumMorale.Value);
            DrawFilledTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 0f, 20f, filled, MoraleTierColor(0f));
            DrawFilledTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 20f, 35f, filled, MoraleTierColor(20f));
            DrawFilledTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 35f, 50f, filled, MoraleTierColor(35f));
            DrawFilledTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 50f, 70f, filled, MoraleTierColor(50f));
            DrawFilledTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 70f, 85f, filled, MoraleTierColor(70f));
            DrawFilledTierSegment(x + 2f, y + 2f, width - 4f, height - 4f, 85f, 100f, filled, MoraleTierColor(85f));
            // Divider positions follow the configured range: with 0..100, the 35 divider sits at
            // 35 % of the inner width.
            if (ShowTierDividers?.Value == true)
            {
                float[] thresholds = new float[] { 20f, 35f, 50f, 70f, 85f };
                foreach (float threshold in thresholds)
                {
                    float markerRatio = Mathf.InverseLerp(MinimumMorale.Value, MaximumMorale.Value, threshold);
                    float markerX = (x + 2f) + (width - 4f) * markerRatio;
                    GUI.color = new Color(0f, 0f, 0f, 0.86f);
                    GUI.DrawTexture(new Rect(markerX - 1f, y + 1f, 2f, height - 2f), _pixel);
                }
            }

            // Two rows of three cells sit under the bar: INT, STAM and LGU on the first row, and
            // HALL, SAN and REC on the second.
            Rect characterBackdrop = new Rect(x, y + height, width, sanitySectionHeight);
            GUI.color = new Color(0f, 0f, 0f, 0.86f);
            GUI.DrawTexture(characterBackdrop, _pixel);
            GUI.color = Color.white;

            float interaction = InsanityIntegration.InteractionPercent();
            float stamina = InsanityIntegration.StaminaPercent();
            float lguBonusPercent = CurrentLguBonus() * 100f;
            // A frequency multiplier of 1.25 displays as "HALL +25%", and values within half a
            // percent of zero show as ±0%.
            float eventFrequency = (InsanityIntegration.EventFrequencyMultiplier() - 1f) * 100f;
            bool showLguBonus = Morale >= 70f;
            float cellPadding = 3f;
            float sanityLeft = x + cellPadding;
            float sanityWidth = width - cellPadding * 2f;
            float effectsTop = y + height;
            float sanityStatusTop = effectsTop + effectRowHeight;
            // The third cell takes whatever width is left after the first two.
            float effectCellWidth = sanityWidth / 3f;
            float sanityCellWidth = sanityWidth / 3f;

            DrawEffectCell(sanityLeft, effectsTop, effectCellWidth, effectRowHeight, "INT " + FormatSignedPercent(interaction), _smallStyle);
            DrawEffectCell(sanityLeft + effectCellWidth, effectsTop, sanityCellWidth, effectRowHeight, "STAM " + FormatSignedPercent(stamina), _smallStyle);
            float lguCellWidth = sanityWidth - effectCellWidth - sanityCellWidth;
            // The LGU cell stays blank below 70 morale or when the bonus rounds below half a
            // percent.
            DrawEffectCell(sanityLeft + effectCellWidth + sanityCellWidth, effectsTop, lguCellWidth, effectRowHeight, showLguBonus && lguBonusPercent >= 0.5f ? $"LGU +{lguBonusPercent:0}%" : "", _smallStyle);
            string hallucinationText = Mathf.Abs(eventFrequency) < 0.5f ? "HALL ±0%" : "HALL " + FormatSignedPercent(eventFrequency);
            DrawEffectCell(sanityLeft, sanityStatusTop, sanityWidth / 3f, effectRowHeight, hallucinationText, _smallStyle);
            DrawEffectCell(sanityLeft + sanityWidth / 3f, sanityStatusTop, sanityWidth / 3f, effectRowHeight, string.Format("SAN ×{0:0.00}", gainMultiplier), _smallStyle);
            DrawEffectCell(sanityLeft + sanityWidth * 2f / 3f, sanityStatusTop, sanityWidth / 3f, effectRowHeight, string.Format("REC ×{0:0.00}", recoveryMultiplier), _smallStyle);


            // Contextual event message below the bar.
            if (Time.unscaledTime < _eventUntil)
            {
                // The box sits 3 px below the effect rows, and its height follows the wrapped
                // text, with minimums of 22 px for the title and 20 px for the detail.
                float eventTop = y + totalHeight + 3f;
                float eventWidth = Mathf.Max(width, 300f);

                float titleHeight = Mathf.Max(22f,
                    _eventTitleStyle.CalcHeight(new GUIContent(_eventTitle ?? ""), eventWidth - 8f));
                float detailHeight = Mathf.Max(20f,
                    _eventDetailStyle.CalcHeight(new GUIContent(_eventDetail ?? ""), eventWidth - 12f));
                float backgroundHeight = titleHeight + detailHeight + 6f;

                GUI.color = new Color(0f, 0f, 0f, 0.76f);
                GUI.DrawTexture(new Rect(x, eventTop, eventWidth, backgroundHeight), _pixel);
                GUI.color = Color.white;

                GUI.Label(new Rect(x + 4f, eventTop + 2f, eventWidth - 8f, titleHeight),
                    _eventTitle, _eventTitleStyle);
                GUI.Label(new Rect(x + 6f, eventTop + 2f + titleHeight, eventWidth - 12f, detailHeight),
                    _eventDetail, _eventDetailStyle);
            }
        }

        /// <summary>
        /// Draws the part of one tier band between its lower bound and current morale, mapped
        /// through the configured range; a band that starts at or above the fill draws nothing.
        /// </summary>
        private void DrawFilledTierSegment(float x, float y, float width, float height,
            float from, float to, float fillTo, Color color)
        {
            float clippedTo = Mathf.Min(to, fillTo);
            if (clippedTo <= from) return;
            float a = Mathf.InverseLerp(MinimumMorale.Value, MaximumMorale.Value, from);
            float b = Mathf.InverseLerp(MinimumMorale.Value, MaximumMorale.Value, clippedTo);
            GUI.color = color;
            GUI.DrawTexture(new Rect(x + width * a, y, Mathf.Max(0f, width * (b - a)), height), _pixel);
        }

        /// <summary>
        /// Draws a whole tier band at the given alpha, mapped through the configured morale range.
        /// </summary>
        private void DrawTierSegment(float x, float y, float width, float height,
            float from, float to, Color color, float alpha)
        {
            float a = Mathf.InverseLerp(MinimumMorale.Value, MaximumMorale.Value, from);
            float b = Mathf.InverseLerp(MinimumMorale.Value, MaximumMorale.Value, to);

            GUI.color = new Color(color.r, color.g, color.b, alpha);
            GUI.DrawTexture(new Rect(x + width * a, y, Mathf.Max(0f, width * (b - a)), height), _pixel);
        }

        /// <summary>
        /// Sets the shared style's alignment to centre on every call, so every cell drawn with that
        /// style is centred.
        /// </summary>
        private static void DrawEffectCell(float x, float y, float w, float h, string text, GUIStyle style)
        {
            style.alignment = TextAnchor.MiddleCenter;
            GUI.Label(new Rect(x, y, Mathf.Max(1f, w), h), text, style);
        }

        /// <summary>
        /// Shows an explicit plus for positive values and rounds to whole percent: 25 gives "+25%",
        /// −150 gives "-150%", and anything under 0.05 in size gives "±0%".
        /// </summary>
        private static string FormatSignedPercent(float value)
        {
            if (Mathf.Abs(value) < 0.05f) return "±0%";
            string sign = value > 0f ? "+" : "";
            if (Mathf.Abs(value) >= 1000f)
                return sign + Mathf.RoundToInt(value) + "%";
            return sign + value.ToString("0") + "%";
        }

        /// <summary>
        /// Uses the same tier bounds as MoraleStatus, with peak at 99.999 so small float rounding
        /// below 100 still counts as peak.
        /// </summary>
        private static Color MoraleTierColor(float morale)
        {
            if (morale >= 99.999f) return new Color(1.00f, 0.90f, 0.28f, 0.98f);
            if (morale >= 85f) return new Color(0.20f, 1.00f, 0.70f, 0.98f);
            if (morale >= 70f) return new Color(0.38f, 1.00f, 0.42f, 0.98f);
            if (morale >= 50f) return new Color(0.42f, 0.72f, 1.00f, 0.98f);
            if (morale >= 35f) return new Color(1.00f, 0.78f, 0.18f, 0.98f);
            if (morale >= 20f) return new Color(1.00f, 0.48f, 0.16f, 0.98f);
            return new Color(1.00f, 0.22f, 0.18f, 0.98f);
        }

        /// <summary>
        /// Converts a colour to six hex digits for rich-text tags: (0.42, 0.72, 1.00) gives 107,
        /// 184, 255, which is "6BB8FF".
        /// </summary>
        private static string ColorHex(Color c)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }

        /// <summary>
        /// Tier bounds are 20, 35, 50, 70, 85 and 99.999, the same ones used for the bar colours
        /// and the dividers.
        /// </summary>
        private static string MoraleStatus(float morale)
        {
            if (morale >= 99.999f) return "PEAK";
            if (morale >= 85f) return "THRIVING";
            if (morale >= 70f) return "CONFIDENT";
            if (morale >= 50f) return "STABLE";
            if (morale >= 35f) return "UNEASY";
            if (morale >= 20f) return "SHAKEN";
            return "BROKEN";
        }

        /// <summary>
        /// Creates the pixel texture and styles on first use; it is called only from OnGUI code
        /// because GUI.skin is available only during OnGUI.
        /// </summary>
        private void EnsureGui()
        {
            if (_pixel == null)
            {
                _pixel = new Texture2D(1, 1);
                _pixel.SetPixel(0, 0, Color.white);
                _pixel.Apply();
            }

            if (_labelStyle == null)
            {
                _labelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    richText = true,
                    normal = { textColor = Color.white }
                };
            }

            if (_smallStyle == null)
            {
                _smallStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 10,
                    fontStyle = FontStyle.Normal,
                    clipping = TextClipping.Clip,
                    normal = { textColor = new Color(0.88f, 0.92f, 0.95f, 1.0f) }
                };
            }

            if (_pcStyle == null)
            {
                _pcStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontSize = 10,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.95f, 0.88f, 0.20f, 1.0f) }
                };
            }

            if (_buffStyle == null)
            {
                _buffStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontSize = 11,
                    fontStyle = FontStyle.Bold,
                    clipping = TextClipping.Clip,
                    normal = { textColor = Color.white }
                };
            }

            if (_eventTitleStyle == null)
            {
                _eventTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    clipping = TextClipping.Overflow,
                    normal = { textColor = Color.white }
                };
            }

            if (_eventDetailStyle == null)
            {
                _eventDetailStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    clipping = TextClipping.Overflow,
                    normal = { textColor = new Color(0.90f, 0.95f, 1.00f, 1.0f) }
                };
            }
        }

        /// <summary>
        /// Puts dimmed lights back, removes every patch made under this plugin's Harmony ID and
        /// frees the pixel texture.
        /// </summary>
        private void OnDestroy()
        {
            RestoreHallucinationLightsNow();
            _harmony?.UnpatchSelf();

            if (_pixel != null)
            {
                Destroy(_pixel);
            }
        }
    }
}
