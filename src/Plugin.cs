/*
 * Sets up the mod under BepInEx: it binds every tunable setting into static config entries that
 * the rest of the mod reads, then installs its Harmony patches. Awake stores the logger and config
 * file first. It then binds each entry with a section, key, default and, for many entries, an
 * accepted range. Only after that does it start CocoonRunner, apply the attribute-driven patches
 * and pass the finished config to AdvancedHider. It then patches specific game methods it finds by
 * name through reflection, each group in its own try block, so a missing method or a failing patch
 * logs a warning and the later groups still load. The two log helpers gate extra output on config
 * switches and stay silent until Awake has bound those switches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace SpiderCocoon
{
    /// <summary>
    /// The first argument is the plugin GUID. BepInEx names this mod's config file after it, and
    /// Awake reuses the same string as the Harmony id. Changing it here alone would start every
    /// user on a fresh config file full of defaults. The version string is repeated in the load
    /// message at the end of Awake, so the two are kept in step by hand.
    /// </summary>
    [BepInPlugin("Landevia.HungToDry", "Hung to Dry", "1.12.0")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Taken from BepInEx's Logger in Awake and null before then, which is why both log helpers
        /// check it before use.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The same ConfigFile as the instance Config property, made static so code without a
        /// reference to the plugin can reach it. It is also null before Awake.
        /// </summary>
        internal static ConfigFile Cfg;
        /// <summary>
        /// Every entry from here down is bound exactly once in Awake, and other code reads its
        /// .Value each time it needs the setting. Field names do not always match the stored keys:
        /// this one is saved as General/VictimHoldSeconds, so search the Bind calls, not the field
        /// name, to find a setting in the file.
        /// </summary>
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<float> HangSeconds;
        internal static ConfigEntry<bool> ImmunityEndsOnAttack;
        internal static ConfigEntry<float> ImmunitySeconds;
        /// <summary>
        /// Keys are Unity Input System Key values, which BepInEx stores in the file by enum name
        /// (for example E or Numpad1).
        /// </summary>
        internal static ConfigEntry<Key> CutDownKey;
        internal static ConfigEntry<bool> BrackenStaysAfterChase;
        internal static ConfigEntry<float> LootBugCarryHeight;
        internal static ConfigEntry<float> LootBugRearUpDegrees;
        internal static ConfigEntry<bool> LootBugSteals;
        internal static ConfigEntry<bool> BrackenSteals;
        internal static ConfigEntry<float> BrackenNoticeMeters;
        internal static ConfigEntry<float> BrackenStealChancePercent;
        internal static ConfigEntry<float> BrackenStealDelaySeconds;
        internal static ConfigEntry<float> BrackenReachMeters;
        internal static ConfigEntry<float> BrackenGiveUpSeconds;
        internal static ConfigEntry<float> BrackenStealExtraSeconds;
        internal static ConfigEntry<bool> NoBlackoutOnBrackenKill;
        internal static ConfigEntry<bool> ShowDeathTimer;
        internal static ConfigEntry<float> BrackenScaredMeters;
        /// <summary>
        /// A free-text setting whose description lists Shoulder, Drag and Hand. It is bound with a
        /// plain description, so the binding itself places no limit on the text.
        /// </summary>
        internal static ConfigEntry<string> BrackenCarryStyle;
        internal static ConfigEntry<float> BrackenCarryHeight;
        internal static ConfigEntry<float> BrackenCarryBack;
        internal static ConfigEntry<float> BrackenCarrySide;
        internal static ConfigEntry<float> BrackenCarryPitch;
        internal static ConfigEntry<float> BrackenCarryYaw;
        internal static ConfigEntry<float> BrackenCarryRoll;
        internal static ConfigEntry<float> BrackenDragDistance;
        internal static ConfigEntry<float> BrackenDragHeight;
        internal static ConfigEntry<bool> BrackenDragNormalPose;
        internal static ConfigEntry<bool> BrackenArmOver;
        internal static ConfigEntry<float> BrackenArmUp;
        internal static ConfigEntry<float> BrackenArmIn;
        internal static ConfigEntry<float> BrackenArmForward;
        internal static ConfigEntry<bool> BrackenAmbush;
        internal static ConfigEntry<float> BrackenAmbushMinMeters;
        internal static ConfigEntry<float> BrackenAmbushMaxMeters;
        internal static ConfigEntry<float> BrackenAmbushMaxWaitSeconds;
        internal static ConfigEntry<float> BrackenAmbushPatienceSeconds;
        internal static ConfigEntry<bool> LootBugYield;
        internal static ConfigEntry<float> LootBugYieldMeters;
        internal static ConfigEntry<bool> EmergencyReleaseKey;
        internal static ConfigEntry<bool> SuffocationDeath;
        internal static ConfigEntry<bool> WrapOnCatch;
        internal static ConfigEntry<float> StuckSeconds;
        internal static ConfigEntry<float> CarryTimeoutSeconds;
        internal static ConfigEntry<float> WallReachMeters;
        internal static ConfigEntry<bool> SpiderDropsWhenHit;
        internal static ConfigEntry<Key> StruggleKey;
        internal static ConfigEntry<int> StrugglePresses;
        internal static ConfigEntry<float> StruggleDecayPerSecond;
        internal static ConfigEntry<float> DropChaseSeconds;
        internal static ConfigEntry<bool> TrapdoorEnabled;
        internal static ConfigEntry<float> TrapdoorDepth;
        internal static ConfigEntry<float> TrapdoorReleaseSeconds;
        internal static ConfigEntry<float> DigOutSeconds;
        internal static ConfigEntry<bool> CeilingEnabled;
        internal static ConfigEntry<bool> TreeEnabled;
        internal static ConfigEntry<float> TreeChance;
        internal static ConfigEntry<float> TreeHeight;
        internal static ConfigEntry<float> TreeGap;
        internal static ConfigEntry<float> TreeHangOut;
        internal static ConfigEntry<bool> TreeStalk;
        internal static ConfigEntry<float> StalkTriggerMeters;
        internal static ConfigEntry<float> StalkFootstepPercent;
        internal static ConfigEntry<bool> TreeCloak;
        internal static ConfigEntry<bool> MuffleVoices;
        internal static ConfigEntry<bool> SmoothJoinerSpider;
        internal static ConfigEntry<float> MuffleCutoff;
        internal static ConfigEntry<float> MuffleResonance;
        internal static ConfigEntry<bool> ShowAdvancedInMenu;
        internal static ConfigEntry<float> CeilingWebChance;
        internal static ConfigEntry<float> WebMinSpacing;
        internal static ConfigEntry<float> WrapExtraRolls;
        /// <summary>
        /// The switch behind Verbose. Nothing else in this file reads it.
        /// </summary>
        internal static ConfigEntry<bool> VerboseLogs;
        internal static ConfigEntry<bool> LogAllSounds;
        internal static ConfigEntry<float> TreeCloakAngle;
        internal static ConfigEntry<float> TreeCloakOpacityPercent;
        internal static ConfigEntry<float> TreeCloakLead;
        internal static ConfigEntry<float> TreeCloakStepLead;
        internal static ConfigEntry<bool> WebPull;
        internal static ConfigEntry<bool> WebEvenIfWatched;
        internal static ConfigEntry<float> WebOriginForward;
        internal static ConfigEntry<float> WebOriginUp;
        internal static ConfigEntry<float> WebRange;
        internal static ConfigEntry<float> WebEscapeMeters;
        internal static ConfigEntry<bool> StalkGrab;
        internal static ConfigEntry<float> StalkGrabVenomMashPercent;
        internal static ConfigEntry<float> StalkGrabCooldownSeconds;
        internal static ConfigEntry<float> WebStrength;
        internal static ConfigEntry<float> WebRampSeconds;
        internal static ConfigEntry<float> WebBreakMeters;
        internal static ConfigEntry<float> WebPeakMultiplier;
        internal static ConfigEntry<float> StalkDirectChance;
        internal static ConfigEntry<float> IndoorStalkChance;
        internal static ConfigEntry<float> IndoorStalkTriggerMeters;
        internal static ConfigEntry<float> OutdoorSpawnRarity;
        internal static ConfigEntry<float> TreeLegSpread;
        internal static ConfigEntry<float> CeilingChance;
        internal static ConfigEntry<float> CeilingGap;
        internal static ConfigEntry<float> CeilingTriggerMeters;
        internal static ConfigEntry<float> CeilingRelocateSeconds;
        internal static ConfigEntry<float> CeilingRiseSpeed;
        internal static ConfigEntry<bool> CeilingCloak;
        internal static ConfigEntry<bool> TrapdoorBodyNoCollide;
        internal static ConfigEntry<bool> TrapdoorBurrowModel;
        internal static ConfigEntry<bool> TrapdoorBurrowWebs;
        internal static ConfigEntry<bool> TrapdoorHandPickedSpots;
        internal static ConfigEntry<int> TrapdoorMinimumPerMoon;
        internal static ConfigEntry<bool> TrapdoorLidFollows;
        internal static ConfigEntry<bool> TrapdoorPeek;
        internal static ConfigEntry<bool> TrapdoorStunLetsGo;
        internal static ConfigEntry<float> ShovelDigMultiplier;
        internal static ConfigEntry<Key> DebugMarkSpotKey;
        internal static ConfigEntry<Key> DebugRemoveSpotKey;
        /// <summary>
        /// A single comma-separated string of weather names. It is stored as written, and an empty
        /// string is described as meaning any weather.
        /// </summary>
        internal static ConfigEntry<string> TrapdoorNoSpawnWeather;
        internal static ConfigEntry<float> TrapdoorReachMeters;
        internal static ConfigEntry<float> TrapdoorGripRate;
        internal static ConfigEntry<float> TrapdoorMashStep;
        internal static ConfigEntry<float> TrapdoorGripStart;
        internal static ConfigEntry<float> VenomSwaySeconds;
        internal static ConfigEntry<float> VenomReachMeters;
        internal static ConfigEntry<float> VenomSpiderSlowPercent;
        internal static ConfigEntry<float> VenomSwayStrength;
        internal static ConfigEntry<float> VenomSwayStartsAfter;
        internal static ConfigEntry<bool> MaskTrap;
        internal static ConfigEntry<bool> DeadStayHanging;
        internal static ConfigEntry<bool> AbandonedCocoons;
        internal static ConfigEntry<bool> TrapdoorTargetsMasked;
        internal static ConfigEntry<int> TrapdoorSpiderSize;
        internal static ConfigEntry<int> AbandonedCocoonSpiders;
        internal static ConfigEntry<int> AbandonedCocoonSpidersMax;
        internal static ConfigEntry<int> AbandonedCocoonLootChance;
        internal static ConfigEntry<bool> AbandonedCocoonScaleToCrew;
        internal static ConfigEntry<float> AbandonedCocoonSpiderScale;
        internal static ConfigEntry<int> AbandonedCocoonSpiderBite;
        internal static ConfigEntry<int> JumpingSpiders;
        internal static ConfigEntry<int> JumpingSpidersOnTreeMoons;
        internal static ConfigEntry<int> JumpingSpiderBite;
        internal static ConfigEntry<int> JumpingSpiderHuntChance;
        internal static ConfigEntry<bool> JumpingSpiderTrees;
        internal static ConfigEntry<bool> JumpingSpiderPrey;
        internal static ConfigEntry<bool> JumpingSpiderHunger;
        internal static ConfigEntry<float> JumpingSpiderHungerPerMinute;
        internal static ConfigEntry<float> JumpingSpiderEatSeconds;
        internal static ConfigEntry<bool> FixManticoilDeath;
        internal static ConfigEntry<float> JumpingSpiderScale;
        internal static ConfigEntry<float> VenomedCutMultiplier;
        internal static ConfigEntry<float> KnifeCutMultiplier;
        internal static ConfigEntry<float> CutDownSeconds;
        internal static ConfigEntry<bool> DropHeldItems;
        internal static ConfigEntry<bool> ChaseBoostEnabled;
        internal static ConfigEntry<float> ChaseBoostMaxPercent;
        internal static ConfigEntry<float> ChaseBoostFarMeters;
        internal static ConfigEntry<float> ChaseBoostNearMeters;
        internal static ConfigEntry<float> ChaseBoostRampSeconds;
        internal static ConfigEntry<bool> WebAlertEnabled;
        internal static ConfigEntry<float> WebAlertPercent;
        internal static ConfigEntry<float> WebAlertFarBonusPercent;
        internal static ConfigEntry<float> WebAlertFarMeters;
        internal static ConfigEntry<float> WebAlertSeconds;
        internal static ConfigEntry<float> WebCountMultiplier;
        internal static ConfigEntry<float> WebPlaceRateMultiplier;
        internal static ConfigEntry<float> PatrolRadiusMultiplier;
        internal static ConfigEntry<float> HangHeightAboveGround;
        internal static ConfigEntry<bool> WaitingDissolve;
        internal static ConfigEntry<bool> WaitingFadeEnabled;
        internal static ConfigEntry<float> WaitingOpacityPercent;
        internal static ConfigEntry<float> WaitingFadeSeconds;
        internal static ConfigEntry<float> WaitingRevealMeters;
        internal static ConfigEntry<float> UndergroundViewMeters;
        internal static ConfigEntry<float> UndergroundLightPercent;
        internal static ConfigEntry<float> BuriedPortMeters;
        internal static ConfigEntry<float> BuriedPortHeight;
        internal static ConfigEntry<float> LookSensitivity;
        internal static ConfigEntry<bool> EnableDebugSpawn;
        internal static ConfigEntry<Key> DebugSpawnKey;
        internal static ConfigEntry<Key> DebugCollapseKey;
        internal static ConfigEntry<Key> DebugSpawnBrackenKey;
        internal static ConfigEntry<Key> DebugSpawnLootBugKey;
        internal static ConfigEntry<Key> DebugClearEnemiesKey;
        internal static ConfigEntry<Key> DebugFakeHitKey;
        internal static ConfigEntry<Key> DebugFakeBiteKey;
        internal static ConfigEntry<bool> DebugKeysNeedShift;
        /// <summary>
        /// The switch behind Dbg. Awake also reads it once, at startup, to decide whether the
        /// PlayOneShot sound patch is installed at all.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<float> VenomSeconds;
        internal static ConfigEntry<bool> VenomHeartbeat;
        internal static ConfigEntry<float> VenomHeartbeatVolume;
        internal static ConfigEntry<bool> VenomAvoidsWeapons;
        internal static ConfigEntry<float> VenomAvoidMeters;
        internal static ConfigEntry<float> VenomHandoverMeters;
        internal static ConfigEntry<float> BiteCooldownSeconds;
        internal static ConfigEntry<float> SpiderFootstepRange;

        /// <summary>Writes to the log only when the "Log extra detail" setting is on. For runtime spam.</summary>
        internal static void Verbose(string message)
        {
            // The three checks let a call made before Awake (while Log or VerboseLogs is still
            // null) return quietly instead of throwing. After binding, the entry's Value is read
            // on every call, so a changed setting applies to the next message.
            if (Log == null || VerboseLogs == null || !VerboseLogs.Value) return;
            Log.LogInfo(message);
        }

        /// <summary>Writes to the log only when the "Testing only" debug logging switch is on. For developer detail.</summary>
        internal static void Dbg(string message)
        {
            // Same null guards as Verbose, but gated on DebugLogging. Awake calls this while
            // patching EnemyAI, after DebugLogging is bound, so those startup messages follow the
            // switch too.
            if (Log == null || DebugLogging == null || !DebugLogging.Value) return;
            Log.LogInfo(message);
        }

        /// <summary>
        /// The order of steps matters. The logger and config are stored first, then every entry is
        /// bound, and only then are the runner, the patches and AdvancedHider set up. Any code that
        /// reads these static entries before its Bind would find null.
        /// </summary>
        private void Awake()
        {
            // Must come before anything that logs, because Verbose, Dbg and the warnings below all
            // go through this static field.
            Log = Logger;
            Cfg = Config;
            // HideAndDontSave keeps the plugin's GameObject out of the hierarchy. Under Unity's
            // DontSave flags, it is also not destroyed when a new scene loads.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Bound with a plain description, so no range is attached. The EmergencyReleaseKey
            // text refers to this setting by its key name, VictimHoldSeconds.
            HoldSeconds = Config.Bind("General", "VictimHoldSeconds", 60f,
                "Safety net: if the spider has NOT hung the victim up after this many seconds, they are released.");
            // Stored as SecondsHangingBeforeDeath. As the steal settings describe it, a victim
            // hung for the default 5-second steal delay has 40 s left, and the 30 extra seconds
            // from BrackenStealExtraSeconds would then make that 70.
            HangSeconds = Config.Bind("General", "SecondsHangingBeforeDeath", 45f,
                "How many seconds a victim stays hung up before they die.");
            // Stored as a plain float. The description covers spiders, Brackens and loot bugs
            // alike, and ImmunityEndsOnAttack can cut the window short.
            ImmunitySeconds = Config.Bind("General", "ImmunitySeconds", 10f,
                "Seconds after a release during which no monster (spider, Bracken, loot bug) can target the freed player.");
            ImmunityEndsOnAttack = Config.Bind("General", "ImmunityEndsOnAttack", true,
                "If a freed player hits a monster while they are still immune, the immunity ends straight away (so a rescue cannot be used as a free window to attack).");
            DropHeldItems = Config.Bind("General", "DropHeldItems", true,
                "Victims drop the items they are holding when they are caught.");
            // Rescue section. Its default of E is the same as StruggleKey's default in Defend, so
            // with both defaults a single E press matches both settings.
            CutDownKey = Config.Bind("Rescue", "CutDownKey", Key.E, "Hold this key near a hung cocoon to cut the victim down.");
            SpiderDropsWhenHit = Config.Bind("Defend", "SpiderDropsWhenHit", true,
                "Advanced. Hit a spider that is carrying a wrapped player and it drops them to go after you. The victim must then struggle free (or be cut down).");
            StruggleKey = Config.Bind("Defend", "StruggleKey", Key.E,
                "Advanced. Mash this key to struggle free of a cocoon the spider has dropped.");
            // The AcceptableValueRange makes BepInEx clamp out-of-range values: 2 in the file is
            // read as 3, and 100 is read as 60.
            StrugglePresses = Config.Bind("Defend", "StrugglePresses", 14,
                new ConfigDescription("Advanced. How many presses it takes to break free if you never stop.",
                    new AcceptableValueRange<int>(3, 60)));
            // The range keeps the drain between none (0) and the whole bar every second (1). The
            // default of 0.12 empties a full bar in about 8.3 idle seconds.
            StruggleDecayPerSecond = Config.Bind("Defend", "StruggleDecayPerSecond", 0.12f,
                new ConfigDescription("Advanced. Share of the struggle bar that drains each second you are not pressing (0 = never drains).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Clamped to 3–60 s, so the chase after a hit cannot be switched off here; its
            // shortest length is 3 seconds.
            DropChaseSeconds = Config.Bind("Defend", "DropChaseSeconds", 10f,
                new ConfigDescription("Advanced. Seconds the spider hunts the attacker before it goes back to pick the cocoon up again.",
                    new AcceptableValueRange<float>(3f, 60f)));
            // Stored as TrapdoorSpiders. The description is built from constant strings joined
            // with +, which the compiler folds into one string.
            TrapdoorEnabled = Config.Bind("Trapdoor", "TrapdoorSpiders", true,
                "Advanced. Some outdoor spiders become trapdoor spiders: each digs a burrow on open ground (a hand-picked spot where the moon has them), " +
                "hides under a lid and lays silk trip-lines round it. A player who steps on a line is grabbed and dragged under. " +
                "The spider never leaves its burrow. Off = no trapdoor spiders: those spiders wander like the game's own spiders.");
            // A depth in metres, clamped to 0.5–6. The buried-camera settings in the Camera
            // section concern the same underground pocket.
            TrapdoorDepth = Config.Bind("Trapdoor", "TrapdoorDepth", 2.2f,
                new ConfigDescription("Advanced. How far under the ground (metres) the spider sinks.",
                    new AcceptableValueRange<float>(0.5f, 6f)));
            // 0 is a sentinel meaning never release, not an instant release. Any value above 0, up
            // to 300, is a release time in seconds.
            TrapdoorReleaseSeconds = Config.Bind("Trapdoor", "TrapdoorReleaseSeconds", 0f,
                new ConfigDescription("Advanced. A victim the spider has dragged underground is let go after this many seconds. " +
                    "0 = never: they stay buried until a teammate digs them out or the death timer runs out.",
                    new AcceptableValueRange<float>(0f, 300f)));
            // The TreeWaitPercent and StalkDirectPercent named in the text are the file keys of
            // TreeChance and StalkDirectChance.
            TreeEnabled = Config.Bind("Tree", "TreeSpiders", true,
                "Advanced. Some outdoor spiders (TreeWaitPercent of those that do not stalk directly) walk to a tree, climb up under its branches and drop on a player who walks beneath. The rest are trapdoor spiders, and on a moon with no trees the tree spiders are trapdoor spiders too. Off = no tree spiders.");
            // Stored as TreeWaitPercent. This is the second split of outdoor spiders. With
            // StalkDirectPercent at 50, half are stalkers. The other 50 are split 70/30: 50 × 0.7
            // = 35 % wait in trees, and the remaining 15 % are trapdoor spiders, which matches the
            // figures in the description.
            TreeChance = Config.Bind("Tree", "TreeWaitPercent", 70f,
                new ConfigDescription("Advanced. Of the outdoor spiders that do not stalk directly (StalkDirectPercent), the percent that wait in trees; the rest are trapdoor spiders. " +
                    "Defaults 50 / 70 = about 50 % stalkers, 35 % tree spiders, 15 % trapdoor spiders. " +
                    "Decided once per spider, the same on every player's game.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Metres up the trunk, clamped to 2–30.
            TreeHeight = Config.Bind("Tree", "TreeHeight", 16f,
                new ConfigDescription("Advanced. How high up the trunk (metres) the spider climbs before it waits for someone to pass beneath.",
                    new AcceptableValueRange<float>(2f, 30f)));
            // The range reaches down to −3, so a negative default of −0.7 is valid. It moves the
            // feet inside the solid trunk's surface.
            TreeGap = Config.Bind("Tree", "TreeGap", -0.7f,
                new ConfigDescription("Advanced. How far (metres) the spider's feet sit from the trunk's solid surface once it is up. The solid part is wider than the trunk you can see further up, so a negative number pulls it closer to the visible trunk. Lower = closer.",
                    new AcceptableValueRange<float>(-3f, 1f)));
            // A percentage where 100 means unchanged. It is clamped to 30–160, so the legs can be
            // pulled in to 30 % or spread out to 160 %.
            TreeLegSpread = Config.Bind("Tree", "TreeLegSpread", 100f,
                new ConfigDescription("Advanced. How far the feet spread out sideways while the spider clings to a trunk, as a percentage of normal. 100 = normal, lower pulls the feet in towards the body (a tighter grip), higher spreads them wider.",
                    new AcceptableValueRange<float>(30f, 160f)));
            // Metres of horizontal offset for the rope, clamped to 0.3–4, so the offset is never
            // zero.
            TreeHangOut = Config.Bind("Tree", "TreeHangOut", 1.2f,
                new ConfigDescription("Advanced. How far out from the trunk (metres) a hung victim's rope hangs. Too small and the cocoon swings into the bark.",
                    new AcceptableValueRange<float>(0.3f, 4f)));
            // Sits in the Stalk section even though it is bound among the Tree entries.
            // IndoorStalkChance's description says it needs this switch on.
            TreeStalk = Config.Bind("Stalk", "TreeStalk", true,
                "Advanced. A spider waiting in a tree that sees a player nearby (who is not looking at it) drops down and stalks them like the Feiopar: it freezes whenever anyone looks at it, creeps closer when nobody does, then charges. Off = no spider stalks at all: tree spiders only drop on someone directly beneath them, the outdoor spiders that would roam and stalk (StalkDirectPercent) become tree or trapdoor spiders, and indoor ones (IndoorStalkChance) behave as normal or wait on the ceiling.");
            // Stored as TreeStalkMeters and used outdoors only. Inside the facility
            // IndoorStalkTriggerMeters takes over, with a default of 15 and a narrower range of
            // 4–40 instead of 4–60.
            StalkTriggerMeters = Config.Bind("Stalk", "TreeStalkMeters", 12f,
                new ConfigDescription("Advanced. Outdoors, a player this close (and not looking at the spider) starts the stalk: sideways from the tree for a tree spider, or straight-line for a roaming stalker (inside the facility IndoorStalkTriggerMeters is used instead).",
                    new AcceptableValueRange<float>(4f, 60f)));
            // A percent of normal volume, where 0 makes the stalking footsteps silent and 100
            // leaves them unchanged.
            StalkFootstepPercent = Config.Bind("Stalk", "StalkFootstepPercent", 5f,
                new ConfigDescription("Advanced. How loud (percent of normal) the spider's footsteps are while it stalks. Only on the host's game for now.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Decided once per spider. With the default of 50, about half the indoor spiders stalk
            // and the rest are left to the ceiling settings.
            IndoorStalkChance = Config.Bind("Stalk", "IndoorStalkChance", 50f,
                new ConfigDescription("Advanced. Percent of spiders inside the facility that roam and stalk players (freeze when watched, creep when not, then charge) instead of waiting on the ceiling. " +
                    "Decided once per spider, the same on every player's game. Needs TreeStalk on.",
                    new AcceptableValueRange<float>(0f, 100f)));
            IndoorStalkTriggerMeters = Config.Bind("Stalk", "IndoorStalkTriggerMeters", 15f,
                new ConfigDescription("Advanced. Inside the facility, a player this close (and not looking at the spider) starts the stalk.",
                    new AcceptableValueRange<float>(4f, 40f)));
            // Testing section. Verbose reads this on every call, so it gates everything sent
            // through that helper.
            VerboseLogs = Config.Bind("Testing", "VerboseLogs", false,
                "Testing only: also write the noisy log lines (every sound while wrapped, the stalk status each second, web reeling, door dumps, spider diag/touch lines, weapon-avoidance and hiding-spot chatter, audio source dumps). " +
                "Off keeps the console quiet.");
            // The description says it needs DebugLogging and VerboseLogs. In this file, the sound
            // patch itself is only installed when DebugLogging is on at startup.
            LogAllSounds = Config.Bind("Testing", "LogAllSounds", false,
                "Testing only (needs DebugLogging and VerboseLogs too): log every sound that starts anywhere, all the time, not just while wrapped. Used to find the name of a sound.");
            // A float, so fractional roll counts such as 1.5 are accepted within 0–8.
            WrapExtraRolls = Config.Bind("Cocoon", "WrapExtraRolls", 2f,
                new ConfigDescription("Advanced. How many extra full rolls the victim does while being wrapped. " +
                    "The game's own wrap animation only rolls them for about the first 2 of its 4 seconds, then they hang still. " +
                    "The extra rolls fill the rest of the wrap. 0 = the game's own behaviour.",
                    new AcceptableValueRange<float>(0f, 8f)));
            // 0 turns the spacing check off. Otherwise a new web must keep this distance, both
            // between strand middles and between strand ends.
            WebMinSpacing = Config.Bind("Webs", "WebMinSpacing", 3f,
                new ConfigDescription("Advanced. A spider will not lay a new trap web closer than this many metres to one it has already laid " +
                    "(measured between the middles of the strands, and between their ends). " +
                    "Applies to the game's own floor webs and to ceiling webs. 0 = off.",
                    new AcceptableValueRange<float>(0f, 15f)));
            // Rolled each time a web is laid. At the default of 40, about two in five laid webs
            // also bring a ceiling strand.
            CeilingWebChance = Config.Bind("Webs", "CeilingWebChance", 40f,
                new ConfigDescription("Advanced. Percent chance that, each time a patrolling spider lays a web, it ALSO hangs a strand from the ceiling down to the floor a few metres away (across where you walk). Only spiders indoors with a ceiling above them do this. 0 = off, the game's own webs only.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // This is bound before AdvancedHider.Apply runs at the end of the bindings. The
            // description says the game must restart to apply a change.
            ShowAdvancedInMenu = Config.Bind("General", "ShowAdvancedInMenu", false,
                "The in-game LethalConfig menu hides the advanced and testing settings so it stays short. " +
                "Set this to true to show every setting there (restart the game to apply). Every setting is always in this file either way.");
            // The cutoff and resonance values below set how strong the muffling is.
            MuffleVoices = Config.Bind("Cocoon", "MuffleVoices", true,
                "While someone is wrapped in a cocoon, their voice chat sounds muffled to everyone else, the same way the centipede muffles its victim.");
            // Only joining players are affected; the description says the host's own spider
            // movement is unchanged.
            SmoothJoinerSpider = Config.Bind("Spider", "SmoothJoinerSpider", true,
                "Advanced. On a joining player's game, the spider's body is moved smoothly towards the positions the host sends, instead of jumping from one to the next (the jumps made its legs jitter). Host unaffected.");
            // Stored as MuffleCutoffHz. It is a low-pass cutoff frequency clamped to 200–5000 Hz,
            // and the 500 default matches the snare flea figure in the description.
            MuffleCutoff = Config.Bind("Cocoon", "MuffleCutoffHz", 500f,
                new ConfigDescription("How muffled a wrapped player's voice is: sounds above this pitch are cut off. Lower is more muffled. The snare flea uses 500.",
                    new AcceptableValueRange<float>(200f, 5000f)));
            // Clamped to 1–10, where 1 gives no peak at the cutoff frequency.
            MuffleResonance = Config.Bind("Cocoon", "MuffleResonance", 5f,
                new ConfigDescription("How much the muffled voice rings at the cut-off pitch. High values can sound like an echo; 1 is flat. The snare flea uses 5.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // The dissolve depth comes from TreeCloakOpacityPercent, which is saved under the key
            // TreeCloakPercent.
            TreeCloak = Config.Bind("Stalk", "TreeCloak", true,
                "Advanced. A spider waiting in a tree or stalking dissolves (down to TreeCloakPercent) as soon as a player starts turning towards it, and becomes solid again once nobody is looking at it.");
            // Stored as TreeCloakPercent. The 0–50 range means a cloaked stalker can never be more
            // than half visible.
            TreeCloakOpacityPercent = Config.Bind("Stalk", "TreeCloakPercent", 10f,
                new ConfigDescription("Advanced. How visible (percent) a stalking or tree-waiting spider is while it is dissolved. 0-2 = almost invisible, 10 = the same as the normal waiting fade.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // StalkGrab controls what happens once the line has reeled the player in.
            WebPull = Config.Bind("Stalk", "WebPull", true,
                "Advanced. When you try to get away from a stalking spider, it shoots a web line at you and reels you in (like the fox's tongue), then grabs and bites you (see StalkGrab). Snap the line, break the line of sight (get behind a wall) or hit the spider to get loose, but it then charges after you. Off = it just charges.");
            // Testing section. It only lifts the rule against shooting while watched, for checking
            // where the line starts.
            WebEvenIfWatched = Config.Bind("Testing", "WebEvenIfWatched", false,
                "Testing only: the spider shoots its web even while you are looking straight at it (normally it only shoots when nobody is looking), so you can see where the line comes from.");
            // An offset along the direction towards the player, in metres. Negative values move
            // the start back past the abdomen.
            WebOriginForward = Config.Bind("Stalk", "WebOriginForward", 0f,
                new ConfigDescription("Advanced. How far (metres) from the spider's abdomen, towards you, the web line starts. 0 = right at the abdomen (the default). Negative = further back, positive = towards the head.",
                    new AcceptableValueRange<float>(-3f, 3f)));
            // A vertical offset in metres from the abdomen, with a default of 0.1 above it.
            WebOriginUp = Config.Bind("Stalk", "WebOriginUp", 0.1f,
                new ConfigDescription("Advanced. How high (metres) above the abdomen the web line starts. Negative = lower (the underside of the abdomen, the default).",
                    new AcceptableValueRange<float>(-1.5f, 2f)));
            // Stored as WebMaxMeters. Its range (4–30) overlaps WebBreakMeters' range (6–40), so
            // keeping the shot distance below the snap distance is left to the values chosen; the
            // defaults of 10 and 12 do this.
            WebRange = Config.Bind("Stalk", "WebMaxMeters", 10f,
                new ConfigDescription("Advanced. The furthest a stalking spider shoots its web (keep it below WebBreakMeters, or the line snaps at once).",
                    new AcceptableValueRange<float>(4f, 30f)));
            // Per the description, the reel-in starts only when the player is at least 7 m away
            // and also 2.5 m further than the spider's closest approach. For example, if the
            // spider got within 3 m, the player is reeled at 7 m; if it only got within 6 m, the
            // player is reeled at 8.5 m.
            WebEscapeMeters = Config.Bind("Stalk", "WebEscapeMeters", 7f,
                new ConfigDescription("Advanced. A stalked player who gets at least this far away, and 2.5 m further than the spider had got to them, is reeled back in with its web (clear line, nobody looking at the spider).",
                    new AcceptableValueRange<float>(3.5f, 25f)));
            // A plain bool, with no Advanced prefix in its description.
            StalkGrab = Config.Bind("Stalk", "StalkGrab", true,
                "When the web reels you in, the spider grabs you and bites at once: a tug-of-war (mash the struggle key) while the venom works. Fill its grip and it wraps you on the spot; break free and it lets go for a while (you are still venomed: get far away before it wears off). Off = it just moves in to bite.");
            // A percent of the trapdoor spider's struggle value. At the default of 60, each press
            // counts for about 0.6 of a TrapdoorMashStep.
            StalkGrabVenomMashPercent = Config.Bind("Stalk", "StalkGrabVenomMashPercent", 60f,
                new ConfigDescription("Advanced. How much each struggle press counts in a stalking spider's grab while its venom is in you, compared with fighting a trapdoor spider (100 = the same). Lower = harder to break free.",
                    new AcceptableValueRange<float>(10f, 100f)));
            // 0 means no rest period after the grab ends. The range is 0–60 s.
            StalkGrabCooldownSeconds = Config.Bind("Stalk", "StalkGrabCooldownSeconds", 10f,
                new ConfigDescription("Advanced. After you break free of a stalking spider's grab (or it is made to let go), how many seconds it leaves you alone before it can chase, stalk or web you again.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // This is the snap distance that WebMaxMeters' description tells users to stay below.
            // With defaults, a line shot at up to 10 m can stretch 2 m more before it snaps.
            WebBreakMeters = Config.Bind("Stalk", "WebBreakMeters", 12f,
                new ConfigDescription("Advanced. The web line snaps if you get this far (metres) from the spider while it is pulling you. It shoots from at most WebMaxMeters, so this is how far you can stretch it. Lower = easier to escape.",
                    new AcceptableValueRange<float>(6f, 40f)));
            // Clamped to 0.5–10 s, so the pull always takes some time to build.
            WebRampSeconds = Config.Bind("Stalk", "WebRampSeconds", 4f,
                new ConfigDescription("Advanced. How many seconds the web takes to build from a light tug up to its full pull. A longer ramp gives you more time to fight it.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // The described starting pull is 0.8 × WebStrength's base. With the default multiplier
            // of 5, the peak is 0.8 × 5 = 4 times the base pull, reached over WebRampSeconds.
            WebPeakMultiplier = Config.Bind("Stalk", "WebPeakMultiplier", 5f,
                new ConfigDescription("Advanced. How much stronger the pull is at its peak than at the start (the start is 0.8 times WebStrength's base pull). Raise it if sprinting away can still beat the web.",
                    new AcceptableValueRange<float>(1f, 8f)));
            // A multiple of the fox tongue's pull, clamped to 0.2–2.5. Both the start and the peak
            // of the ramp scale with it.
            WebStrength = Config.Bind("Stalk", "WebStrength", 1f,
                new ConfigDescription("Advanced. How hard the web line pulls you, as a multiple of the fox tongue's pull. 1 = the same as the fox; lower is easier to resist.",
                    new AcceptableValueRange<float>(0.2f, 2.5f)));
            // Seconds of look-ahead along the spider's own path, where 0 turns it off.
            // TreeCloakLead is the matching look-ahead on the player's view.
            TreeCloakStepLead = Config.Bind("Stalk", "TreeCloakStepLead", 0.4f,
                new ConfigDescription("Advanced. How far ahead (seconds) the spider looks along its own path. If it is about to step into your view (round a corner, out from behind something), it dissolves before it gets there. 0 = off.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            // Capped at 0.6 s. Larger values would make the spider dissolve earlier for any fast
            // turn.
            TreeCloakLead = Config.Bind("Stalk", "TreeCloakLead", 0.25f,
                new ConfigDescription("Advanced. How far ahead (seconds) the spider predicts where your view is heading. If you are turning towards it, it dissolves this much earlier. 0 = no prediction.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            // The description puts the freeze angle at 67 degrees. A default of 90 makes the
            // spider dissolve before it freezes, and setting this below 67 would make it freeze
            // before it dissolves.
            TreeCloakAngle = Config.Bind("Stalk", "TreeCloakAngle", 90f,
                new ConfigDescription("Advanced. How close to the centre of a player's view (degrees) the spider must be for it to dissolve. " +
                    "The spider freezes at 67, so a bigger number (the default is 90) makes it dissolve before it freezes, so it dissolves as soon as you start turning towards it. " +
                    "Smaller = it only dissolves when you look almost straight at it.",
                    new AcceptableValueRange<float>(5f, 120f)));
            // Stored as StalkDirectPercent. This is the first split of outdoor spiders;
            // TreeWaitPercent then divides the rest between trees and trapdoors.
            StalkDirectChance = Config.Bind("Stalk", "StalkDirectPercent", 50f,
                new ConfigDescription("Advanced. Percent of outdoor spiders that roam and stalk players directly, with no tree. Of the rest, TreeWaitPercent wait in trees and the others are trapdoor spiders. Decided once per spider, the same on every player's game.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // A float relative weight for the outdoor spawn list, clamped to 0–200. Per the
            // description, only the host's value has any effect.
            OutdoorSpawnRarity = Config.Bind("Spawning", "OutdoorSpawnRarity", 20f,
                new ConfigDescription("Advanced. How often bunker spiders are picked as outdoor monsters, compared with the other outdoor monsters (the game's own outdoor monsters use numbers from about 5 to 30). 0 = spiders only spawn inside, as in the normal game. Only the host's setting matters.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // Stored as CeilingSpiders. CeilingChance then decides, spot by spot, how often a
            // spider actually climbs.
            CeilingEnabled = Config.Bind("Ceiling", "CeilingSpiders", true,
                "Advanced. A spider inside the facility climbs up to the ceiling, fades almost out of sight (see CeilingCloakOn) and drops on a player who walks underneath.");
            // Rolled again each time a new spot is picked, so at 100 every spot is a ceiling
            // ambush.
            CeilingChance = Config.Bind("Ceiling", "CeilingChance", 100f,
                new ConfigDescription("Advanced. Percent chance that a spider goes to the ceiling to ambush (rolled each time it picks a new spot). The rest of the time it behaves as normal.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The range runs down to −0.5, so the highest foot can be pushed slightly into the
            // ceiling.
            CeilingGap = Config.Bind("Ceiling", "CeilingGap", 0.15f,
                new ConfigDescription("Advanced. The gap (metres) between the spider's highest foot and the ceiling once it is in place. 0 = touching.",
                    new AcceptableValueRange<float>(-0.5f, 3f)));
            // Measured sideways (horizontally) under the spider, clamped to 1–10 m.
            CeilingTriggerMeters = Config.Bind("Ceiling", "CeilingTriggerMeters", 2.8f,
                new ConfigDescription("Advanced. A player this close (sideways) beneath the spider makes it drop.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // At least 15 s, so a spider cannot be made to hop between spots constantly.
            CeilingRelocateSeconds = Config.Bind("Ceiling", "CeilingRelocateSeconds", 90f,
                new ConfigDescription("Advanced. If nobody comes underneath for this long, the spider comes down and picks another spot.",
                    new AcceptableValueRange<float>(15f, 600f)));
            // Stored as CeilingCloakOn. The cloak reuses WaitingOpacityPercent from the Spider
            // section rather than a setting of its own.
            CeilingCloak = Config.Bind("Ceiling", "CeilingCloakOn", true,
                "Advanced. On: the spider dissolves like the waiting spider (down to the Spider WaitingOpacityPercent) as it reaches the ceiling, but is never fully invisible. Off: it stays fully solid up there.");
            CeilingRiseSpeed = Config.Bind("Ceiling", "CeilingRiseSpeed", 3f,
                new ConfigDescription("Advanced. How fast (metres per second) the spider climbs up to the ceiling.",
                    new AcceptableValueRange<float>(0.5f, 12f)));
            // Rescue time for trapdoor victims. With a shovel it is multiplied by
            // ShovelDigMultiplier, so with defaults it drops from 6 s to 3 s; KnifeCutMultiplier
            // is described as not applying here.
            DigOutSeconds = Config.Bind("Trapdoor", "DigOutSeconds", 6f,
                new ConfigDescription("Advanced. How many seconds a teammate must hold the rescue key at the disturbed earth to dig a buried victim out. The spider stays in its burrow and does not stop you, but anyone left standing on its trip-lines afterwards can be grabbed.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // Stored as TrapdoorTripLineMeters. It is the grab radius around the lid.
            TrapdoorReachMeters = Config.Bind("Trapdoor", "TrapdoorTripLineMeters", 3f,
                new ConfigDescription("Advanced. How far the trapdoor spider's silk trip-lines reach from its lid: a player this close is grabbed.",
                    new AcceptableValueRange<float>(1f, 6f)));
            // Grip is a 0–1 bar. With defaults and no presses, the grip climbs from 0.3 to 1.0 in
            // (1 − 0.3) / 0.2 = 3.5 s.
            TrapdoorGripRate = Config.Bind("Trapdoor", "TrapdoorGripRate", 0.2f,
                new ConfigDescription("Advanced. How fast the trapdoor spider's grip tightens by itself (share of the bar per second). Full grip = dragged under.",
                    new AcceptableValueRange<float>(0.02f, 1f)));
            // Each press takes 0.07 off the bar. Against the default tightening of 0.2 per second,
            // about three presses a second are needed just to hold the grip level.
            TrapdoorMashStep = Config.Bind("Trapdoor", "TrapdoorMashStep", 0.07f,
                new ConfigDescription("Advanced. How much each press of the struggle key loosens the trapdoor spider's grip. No grip = you break free.",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
            // The bar's value at the moment of the grab, clamped to 0.05–0.9 so a grab never
            // starts already won or already lost.
            TrapdoorGripStart = Config.Bind("Trapdoor", "TrapdoorGripStart", 0.3f,
                new ConfigDescription("Advanced. How tight the grip is the moment the trapdoor spider grabs you.",
                    new AcceptableValueRange<float>(0.05f, 0.9f)));
            // The names in the description are the game's weather names. Trapdoor spiders that are
            // ruled out by weather are described as stalking instead.
            TrapdoorNoSpawnWeather = Config.Bind("Trapdoor", "TrapdoorNoSpawnWeather", "Rainy, Stormy, Flooded",
                "Advanced. Weathers in which there are no trapdoor spiders (a burrow would be under water or mud): the spiders that would have been trapdoor spiders stalk instead. " +
                "Comma-separated: None, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed. Empty = any weather.");
            // A missing model file falls back to the burrow built in code, as it does when this
            // setting is off.
            TrapdoorBurrowModel = Config.Bind("Trapdoor", "TrapdoorBurrowModel", true,
                "Advanced. Build the burrow from the model file trapdoor_burrow.obj next to the mod (lid, earth rim, a vertical tunnel with a silk lining and roots, seen when you are buried). Off, or the file missing: the simple burrow made in code.");
            // Only takes effect together with TrapdoorBurrowModel, as the description states.
            TrapdoorBurrowWebs = Config.Bind("Trapdoor", "TrapdoorBurrowWebs", true,
                "Advanced. Hang a few of the game's own spider webs on the walls inside the burrow and under the lid (seen when you are buried, or when the lid is open). Only with the burrow model (TrapdoorBurrowModel).");
            // Spots come from a shipped file and from spots marked with the DebugMarkSpotKey and
            // DebugRemoveSpotKey testing keys.
            TrapdoorHandPickedSpots = Config.Bind("Trapdoor", "TrapdoorHandPickedSpots", true,
                "Advanced. On moons where burrow spots have been hand-picked (the trapdoor_spots.txt file next to the mod, plus any you mark yourself with the testing keys), trapdoor spiders only dig at those spots; when they are all taken, an extra spider roams like a normal spider. Moons without spots, and Off: the spider picks its own spot as before.");
            // An int clamped to 0–10, used on the host only. These spiders are added on top of the
            // moon's normal spawns.
            TrapdoorMinimumPerMoon = Config.Bind("Trapdoor", "TrapdoorMinimumPerMoon", 2,
                new ConfigDescription("How many trapdoor spiders are always waiting outside on every moon (not the Company, and none in the TrapdoorNoSpawnWeather weathers). They are placed while the ship is still landing, already dug in at their burrow spots, on top of the moon's normal monsters. 0 = off. Only the host's setting matters.",
                    new AcceptableValueRange<int>(0, 10)));
            // Stored as TrapdoorLidFollowsSpider. TrapdoorPeek's description says it needs this
            // on.
            TrapdoorLidFollows = Config.Bind("Trapdoor", "TrapdoorLidFollowsSpider", true,
                "Advanced. The lid opens only as far as the spider is out of its burrow and rests on its back, and as the spider sinks a front leg reaches up and pulls the lid shut. Off = the lid snaps fully open or shut.");
            // Only gives a warning while a player is near the burrow but not on its trip-lines.
            TrapdoorPeek = Config.Bind("Trapdoor", "TrapdoorPeek", true,
                "Advanced. Now and then, while someone is near a burrow but not on its trip-lines, the spider lifts its lid a crack for a second or two: a warning for sharp-eyed players. Needs TrapdoorLidFollowsSpider.");
            // Extends the let-go rule that already applies to weapon hits so that it also covers
            // stuns.
            TrapdoorStunLetsGo = Config.Bind("Trapdoor", "TrapdoorStunLetsGo", true,
                "Advanced. Stunning a trapdoor spider that is holding someone at its lid (zap gun, stun grenade) makes it let go, the same as hitting it with a weapon does.");
            // Bound in the Rescue section but applies only to digging. For example, 6 s of digging
            // × 0.5 = 3 s.
            ShovelDigMultiplier = Config.Bind("Rescue", "ShovelDigMultiplier", 0.5f,
                new ConfigDescription("Digging a buried friend out with a shovel in your hand takes this share of the normal time (0.5 = half as long). 1 = a shovel makes no difference.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // Stored under the Trapdoor section. The description points to log lines starting
            // 'Cocoon dump' for diagnosing collisions.
            TrapdoorBodyNoCollide = Config.Bind("Trapdoor", "TrapdoorBodyNoCollide", true,
                "Advanced. While the spider drags a victim underground, switch off every collider and collision on the stand-in body so the ground cannot stop it. " +
                "The log (lines starting 'Cocoon dump') shows what was blocking it either way.");
            // No range attached. With defaults, holding a knife gives 4 × 0.5 = 2 s, and a venomed
            // rescuer takes 4 × 3 = 12 s.
            CutDownSeconds = Config.Bind("Rescue", "CutDownSeconds", 4f, "How many seconds the key must be held to cut a victim down.");
            // When on, the body is only spawned when the cocoon is cut open.
            DeadStayHanging = Config.Bind("Cocoon", "DeadStayHanging", true,
                "When the timer runs out the victim dies but the cocoon stays hanging; the body only appears (and can be picked up) once a teammate cuts the cocoon " +
                "open. Off = the body drops straight away as before.");
            // A whole-number percent, where 70 means 0.7 of normal size. The other size settings
            // (AbandonedCocoonSpiderScale, JumpingSpiderScale) use a 0–1 share instead.
            TrapdoorSpiderSize = Config.Bind("Trapdoor", "TrapdoorSpiderSize", 70,
                new ConfigDescription("Advanced. How big a trapdoor spider is, in percent of a normal bunker spider (70 = 30 % smaller). Only trapdoor spiders; 100 = normal size.",
                    new AcceptableValueRange<int>(40, 150)));
            // This makes Masked enemies valid targets for the trip-lines, in addition to players.
            TrapdoorTargetsMasked = Config.Bind("Trapdoor", "TrapdoorTargetsMasked", true,
                "Advanced. A Masked enemy that walks onto a waiting trapdoor spider's trip-lines is grabbed too: the spider wraps its legs round it, wins a short tug of war and drags it under, and the Masked is gone. Players can lure a Masked across a burrow.");
            // The description says the memory is tied to the moon and the save.
            AbandonedCocoons = Config.Bind("Rescue", "AbandonedCocoons", true,
                "Advanced. A cocoon still hanging when the ship takes off is not forgotten: it is waiting for you on that moon the next time you land there with the same save, and cutting it open lets spiders out. Off = nothing is remembered.");
            // The lower end of the per-cocoon spider count, with AbandonedCocoonSpidersMax as the
            // upper end. Setting both to the same value gives a fixed count.
            AbandonedCocoonSpiders = Config.Bind("Rescue", "AbandonedCocoonSpiders", 3,
                "Advanced. The fewest spiders that burst out of an abandoned cocoon when it is cut open (1 to 10). Each cocoon holds a random number between this and AbandonedCocoonSpidersMax.");
            AbandonedCocoonSpidersMax = Config.Bind("Rescue", "AbandonedCocoonSpidersMax", 10,
                "Advanced. The most spiders that burst out of an abandoned cocoon (1 to 10). Same as AbandonedCocoonSpiders for a fixed number.");
            // A whole-number percent, clamped to 0–100. The remaining share of cocoons release
            // spiders.
            AbandonedCocoonLootChance = Config.Bind("Rescue", "AbandonedCocoonLootChance", 50,
                new ConfigDescription("Advanced. The chance (in percent) that an abandoned cocoon holds a good piece of scrap instead of spiders. 0 = always spiders.",
                    new AcceptableValueRange<int>(0, 100)));
            // The described cap is 2 + 2 × living players: one player gives 4, two give 6, and
            // four give 10. With the default range of 3–10, a lone player therefore meets between
            // 3 and 4 spiders.
            AbandonedCocoonScaleToCrew = Config.Bind("Rescue", "AbandonedCocoonScaleToCrew", true,
                "Advanced. Fewer spiders burst out when fewer players are alive: at most 2 + 2 per living player (so 4 for one player, 10 for four). Off = the full range every time.");
            // A 0–1 share of normal size, unlike TrapdoorSpiderSize, which is in percent.
            AbandonedCocoonSpiderScale = Config.Bind("Rescue", "AbandonedCocoonSpiderScale", 0.3f,
                "Advanced. How big the spiders that burst out of an abandoned cocoon are, as a share of a normal spider (0.15 to 1).");
            // Damage per bite from the small cocoon spiders, clamped to 0–100, where 0 means the
            // bite does no damage.
            AbandonedCocoonSpiderBite = Config.Bind("Rescue", "AbandonedCocoonSpiderBite", 8,
                new ConfigDescription("Advanced. How much damage a bite from one of the small spiders that burst out of an abandoned cocoon does. " +
                    "They only bite: they cannot wrap or hang anyone.",
                    new AcceptableValueRange<int>(0, 100)));
            // Clamped to 0–5. Per the description, only the host's value matters.
            JumpingSpiders = Config.Bind("Jumping", "JumpingSpiders", 2,
                new ConfigDescription("How many jumping spiders wait hidden outside on every moon (0 = none; the default is 2). A jumping spider is a small spider that stays behind cover, freezes while anyone is looking at it, creeps closer when nobody is, then leaps at a player and bites. Only the host's setting matters.",
                    new AcceptableValueRange<int>(0, 5)));
            // A floor, not an extra count. For example, JumpingSpiders 2 with this set to 3 gives
            // 3 on a tree moon, while JumpingSpiders 4 with this set to 3 gives 4.
            JumpingSpidersOnTreeMoons = Config.Bind("Jumping", "JumpingSpidersOnTreeMoons", 0,
                new ConfigDescription("On a moon with trees, at least this many jumping spiders are always placed (up to JumpingSpiders if that is higher), each starting up its own tree and at least 30 m from the others. 0 = no minimum. Only the host's setting matters.",
                    new AcceptableValueRange<int>(0, 5)));
            // Damage when a leap lands, clamped to 0–100.
            JumpingSpiderBite = Config.Bind("Jumping", "JumpingSpiderBite", 25,
                new ConfigDescription("How much damage a jumping spider's bite does when its leap lands. It does not wrap or hang anyone.",
                    new AcceptableValueRange<int>(0, 100)));
            // Rolled once after the stare. At 60, about three stares in five turn into a hunt.
            JumpingSpiderHuntChance = Config.Bind("Jumping", "JumpingSpiderHuntChance", 60,
                new ConfigDescription("A jumping spider that has noticed a player turns to stare at them for a few seconds without attacking. Then it decides: this is the chance (in percent) that it starts hunting. Otherwise it loses interest and goes back to waiting.",
                    new AcceptableValueRange<int>(0, 100)));
            JumpingSpiderTrees = Config.Bind("Jumping", "JumpingSpiderTrees", true,
                "On moons with trees, a jumping spider waits up a tree, hops from tree to tree towards a player it is hunting (while nobody is looking at it), leaps down at them from about 10 m, and climbs a tree again afterwards. Off = it always stays on the ground.");
            // The description string is built from three joined constants.
            JumpingSpiderPrey = Config.Bind("Jumping", "JumpingSpiderPrey", true,
                "A jumping spider hunts manticoils (the small flying creatures) and tulip snakes: it stalks the nearest one, leaps and kills it. " +
                "It leaps at a tulip snake even when the snake is clinging to a player, to knock it off (the player is not bitten). " +
                "Other than for a snake on a player, it only does this while no player is close to it.");
            // A share of normal size, described as 0.2–1. It is bound with a plain description.
            JumpingSpiderScale = Config.Bind("Jumping", "JumpingSpiderScale", 0.5f,
                "Advanced. How big a jumping spider is, as a share of a normal spider (0.2 to 1).");
            // When off, the hunger thresholds and HungerPerMinute are not used, as the description
            // states.
            JumpingSpiderHunger = Config.Bind("Jumping", "JumpingSpiderHunger", true,
                "Each jumping spider has a hunger meter. A well-fed one ignores players completely (it does not even stare at them); it only goes after manticoils and tulip snakes once it is a little hungry, and only goes after players when it is properly hungry. " +
                "Killing prey feeds it: it stands over its kill for a few seconds, eating. Off = the old behaviour (it hunts whatever it sees, less often when other prey is around).");
            // With the default 6 points per minute, a spider starting at 0 reaches the prey
            // threshold of 25 after about 4.2 minutes and the player threshold of 60 after 10. One
            // kill takes 45 points off.
            JumpingSpiderHungerPerMinute = Config.Bind("Jumping", "JumpingSpiderHungerPerMinute", 6f,
                new ConfigDescription("How fast a jumping spider gets hungry, in points per minute (the meter runs 0 to 100; it hunts prey from 25 and players from 60). A prey kill takes off 45.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // Seconds spent standing over the kill, clamped to 2–30.
            JumpingSpiderEatSeconds = Config.Bind("Jumping", "JumpingSpiderEatSeconds", 8f,
                new ConfigDescription("How many seconds a jumping spider stands over its kill, eating.",
                    new AcceptableValueRange<float>(2f, 30f)));
            // In its own Manticoil section. The description gives a fixed stop time of about 2.5 s
            // after death, which is not configurable here.
            FixManticoilDeath = Config.Bind("Manticoil", "FixManticoilDeath", true,
                "A dead manticoil's body keeps rolling and turning on the ground and never lies still (and one that dies in flight keeps playing its 'falling from the sky' animation). With this on, a flying one is switched to its landed pose and every dead manticoil is stopped where it lies about 2.5 seconds after it dies.");
            // Applies only to the first cut of that cocoon, per the description.
            MaskTrap = Config.Bind("Mask", "MaskTrap", true,
                "Advanced. A player wrapped while a haunted mask is taking them over is not saved by it: the first time a teammate cuts the cocoon " +
                "open, the mask finishes the takeover. The player dies and a Masked enemy that looks like them bursts out.");
            // A multiplier of at least 1, so being venomed never speeds up a cut. The default of 3
            // turns 4 s into 12 s.
            VenomedCutMultiplier = Config.Bind("Rescue", "VenomedCutMultiplier", 3f,
                new ConfigDescription("While you are venomed (bitten, but not yet wrapped) cutting a friend down takes this many times longer, as your muscles stop obeying you. 1 = no change.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // A share of the time, where 1 means no effect, clamped to 0.1–1.
            KnifeCutMultiplier = Config.Bind("Rescue", "KnifeCutMultiplier", 0.5f,
                new ConfigDescription("Cutting a friend down with a knife in your hand takes this share of the normal time (0.5 = half as long). 1 = a knife makes no difference. Does not apply to digging someone out.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // 0 is a sentinel that turns this off. No range is attached.
            CarryTimeoutSeconds = Config.Bind("General", "CarryTimeoutSeconds", 20f,
                "If a spider has been carrying a victim this many seconds without hanging them (for example it cannot find a way to its lair), it hangs them where it is. " +
                "0 turns this off.");
            // 0 falls back to the game's own 0.1 m threshold instead of meaning zero distance.
            WallReachMeters = Config.Bind("General", "WallReachMeters", 0.8f,
                "How close (in metres) the spider has to get to its hanging spot on the wall before it hangs a victim. The game wants 0.1, which a spider that bumps into a wall or grate may never reach. " +
                "0 uses the game's own value.");
            // Two conditions apply: a walkable route must exist, and it must be no longer than
            // this. 0 removes only the length limit, not the need for a route.
            VenomReachMeters = Config.Bind("Venom", "VenomReachMeters", 15f,
                new ConfigDescription("Advanced. When the venom runs out and you collapse, the spider only comes for you if it can actually walk to you: there must be a walkable route, and it must be no longer than this many metres. Otherwise you wake up where you fell (no wrap) and the spider goes back to patrolling. 0 = no limit on the length.",
                    new AcceptableValueRange<float>(0f, 300f)));
            // Capped at 90, so the spider keeps at least 10 % of its speed. The default of 50
            // halves its speed until the victim collapses.
            VenomSpiderSlowPercent = Config.Bind("Venom", "VenomSpiderSlowPercent", 50f,
                new ConfigDescription("Advanced. After a bite, while the venom is working on its victim, the spider moves this much slower (50 = half speed), giving the victim a fair chance to run. It returns to normal speed when the victim collapses. 0 = no slowdown.",
                    new AcceptableValueRange<float>(0f, 90f)));
            // Used for the sway timing only when VenomSwayStartsAfterSeconds is −1.
            VenomSwaySeconds = Config.Bind("Venom", "VenomSwaySeconds", 3f,
                new ConfigDescription("Advanced. In the last few seconds of the venom the bitten player is forced to sway: the view drifts left, right, up and down, building up until they collapse. (The forced sideways stagger of the body was removed.) 0 = off.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Stored as VenomSwayStartsAfterSeconds, where −1 is a sentinel. With the defaults
            // (VenomSeconds 8, this 4), the sway builds over the last 4 s.
            VenomSwayStartsAfter = Config.Bind("Venom", "VenomSwayStartsAfterSeconds", 4f,
                new ConfigDescription("Advanced. The sway begins this many seconds after the bite and builds until the collapse. -1 = use VenomSwaySeconds instead (the last few seconds only).",
                    new AcceptableValueRange<float>(-1f, 30f)));
            // A plain multiplier, clamped to 0–3, where 0 gives no push at all.
            VenomSwayStrength = Config.Bind("Venom", "VenomSwayStrength", 1f,
                new ConfigDescription("Advanced. How hard the forced sway pushes (1 = default).",
                    new AcceptableValueRange<float>(0f, 3f)));
            // 0 means wrapping happens at the moment of the bite. The description asks every
            // player to use the same value.
            VenomSeconds = Config.Bind("Venom", "VenomSeconds", 8f,
                new ConfigDescription("How long the bitten player stumbles about under the spider's venom (slowed, dizzy, screen warping) before they collapse and get wrapped. 0 = off: wrapped the instant they are bitten, as in 1.8.1 and earlier. Everyone in the game should use the same value.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // Heard only by the bitten player. VenomHeartbeatVolume sets how loud it is.
            VenomHeartbeat = Config.Bind("Venom", "VenomHeartbeat", true,
                "Plays the game's heartbeat sound, getting faster as the venom takes hold. Only the bitten player hears it. Does nothing if the game has no heartbeat sound.");
            // A multiple of the game's heartbeat volume, where 3 is three times as loud and 0
            // mutes it.
            VenomHeartbeatVolume = Config.Bind("Venom", "VenomHeartbeatVolume", 3f,
                new ConfigDescription("How loud the venom heartbeat is. 1 = the game's own heartbeat volume (quiet), 3 = loud (default), up to 6. It still starts softer and builds up as the venom takes hold.",
                    new AcceptableValueRange<float>(0f, 6f)));
            // Stored as SpiderAvoidsWeapons, with its distance in SpiderAvoidMeters. It depends on
            // VenomSeconds being above 0.
            VenomAvoidsWeapons = Config.Bind("Venom", "SpiderAvoidsWeapons", true,
                "Advanced. While a bitten player is still stumbling, if they are holding a weapon (shovel, knife, stop sign, shotgun...), the spider backs off and stays out of sight until the venom takes them. Needs VenomSeconds above 0.");
            // Stored as SpiderAvoidMeters, clamped to 3–30.
            VenomAvoidMeters = Config.Bind("Venom", "SpiderAvoidMeters", 10f,
                new ConfigDescription("Advanced. How far the spider tries to stay from an armed, bitten player.",
                    new AcceptableValueRange<float>(3f, 30f)));
            // 0 is a sentinel that turns the hand-over off. Otherwise a living spider within this
            // many metres continues the capture.
            VenomHandoverMeters = Config.Bind("Venom", "VenomHandoverMeters", 25f,
                new ConfigDescription("If the spider that bit a player dies while the venom is in them, and ANOTHER living spider is within this many metres, that spider walks over and carries on (wraps and hangs them). 0 = off: the player just collapses, lies there briefly and recovers.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // Counted per spider, not per victim. 0 turns the cooldown off.
            BiteCooldownSeconds = Config.Bind("Venom", "BiteCooldownSeconds", 8f,
                new ConfigDescription("After a spider bites someone, that same spider will not bite anyone else for this many seconds, so a group walking past it is not all caught in one pass (it deals with the first victim first). 0 = off.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // The release key is given in the text as F9. It has no Key entry here, so this bool
            // only switches it on or off.
            EmergencyReleaseKey = Config.Bind("General", "EmergencyReleaseKey", false,
                "Pressing F9 frees you from a cocoon instantly. Off by default because it skips the spider, the hang and the " +
                "rescue. Turn on if you want a way out if something ever goes wrong (a stuck cocoon is also freed automatically " +
                "after VictimHoldSeconds).");
            // A bool choosing between the Suffocation cause (on) and Mauling (off).
            SuffocationDeath = Config.Bind("General", "SuffocationDeath", true,
                "The victim's cause of death is Suffocation (hung and wrapped in silk) instead of Mauling. This is what the scanner shows " +
                "on the body, and what other mods that read the cause of death will see. Turn off for the old Mauling cause " +
                "(which also makes the corpse bloody).");
            // A bool choosing between wrapping where the victim is caught (on) and dragging first
            // (off).
            WrapOnCatch = Config.Bind("General", "WrapOnCatch", true,
                "The spider wraps the victim in silk straight away, where they were caught, and only then drags them to its lair. " +
                "Turn off for the game's own order (drag first, wrap at the lair).");
            // Stored as Bracken/StaysAfterChase. The Bracken's stealing settings are in the
            // Thieves section instead.
            BrackenStaysAfterChase = Config.Bind("Bracken", "StaysAfterChase", true,
                "When a Bracken loses its chase target (its anger runs out) it normally retreats and hides for a while. With this on it goes straight " +
                "back to stalking instead, so it keeps hanging around its prey.");
            // Bracken stealing starts here. Loot bugs reuse the same notice, chance, delay and
            // reach settings through LootBugSteals.
            BrackenSteals = Config.Bind("Thieves", "BrackenSteals", true,
                "A Bracken that notices a hung victim may cut them down and carry them off to its own lair. The victim stays wrapped and their death timer keeps " +
                "running, so teammates can still cut them free wherever the Bracken drops them.");
            // A plain float in metres, with no range attached.
            BrackenNoticeMeters = Config.Bind("Thieves", "BrackenNoticeMeters", 25f,
                "How close (in metres) a Bracken must be to a hung victim to notice them.");
            // A percent rolled once per victim. 50 means about half of noticed victims are taken.
            BrackenStealChancePercent = Config.Bind("Thieves", "BrackenStealChancePercent", 50f,
                "Chance (0 to 100) that a Bracken that notices a victim goes for them. It rolls once per victim.");
            // The Bracken waits these seconds beside the cocoon before taking it.
            BrackenStealDelaySeconds = Config.Bind("Thieves", "BrackenStealDelaySeconds", 5f,
                "How long (in seconds) a victim must have been hanging before a Bracken may take them. The Bracken waits next to the cocoon meanwhile, so the " +
                "spider can finish hanging them first.");
            ShowDeathTimer = Config.Bind("General", "ShowDeathTimer", true,
                "Show a countdown to death: on the cocooned player's screen, and next to the 'cut them down' prompt for rescuers.");
            // Loot bugs have no notice, chance, delay or reach entries of their own; they read the
            // Bracken's.
            LootBugSteals = Config.Bind("Thieves", "LootBugSteals", true,
                "Loot bugs may also carry a hung victim off to their nest (they use the same notice, chance, delay and reach settings as the Bracken).");
            // Metres above the loot bug. LootBugRearUpDegrees tilts it at the same time.
            LootBugCarryHeight = Config.Bind("Thieves", "LootBugCarryHeight", 2.2f,
                "How high (in metres) above itself a loot bug holds a stolen cocoon, so it is not dragged along the floor.");
            // A signed angle, where the sign flips which way the bug tips.
            LootBugRearUpDegrees = Config.Bind("Thieves", "LootBugRearUpDegrees", 55f,
                "How far (in degrees) a loot bug rears up on its back legs while holding a stolen cocoon overhead. 0 = stay on all fours. Use a negative number " +
                "if it tips the wrong way.");
            // Added once, at the moment of the steal. See the worked example on
            // SecondsHangingBeforeDeath.
            BrackenStealExtraSeconds = Config.Bind("Thieves", "BrackenStealExtraSeconds", 30f,
                "Extra seconds added to the victim's death timer when a Bracken steals them, so the team has time to find and rescue them.");
            NoBlackoutOnBrackenKill = Config.Bind("Bracken", "NoBlackoutOnBrackenKill", true,
                "If true, the screen does not fade to black when a Bracken kills you (you still die and spectate normally).");
            // Measured sideways (horizontally) from the Bracken to the victim.
            BrackenReachMeters = Config.Bind("Thieves", "BrackenReachMeters", 2f,
                "How close (in metres, sideways) the Bracken has to get to the victim to take them.");
            BrackenGiveUpSeconds = Config.Bind("Thieves", "BrackenGiveUpSeconds", 45f,
                "A Bracken that has not reached the victim after this many seconds gives up.");
            // Acts both before the steal and during it: it stops a new attempt and also makes the
            // Bracken abandon one already under way.
            BrackenScaredMeters = Config.Bind("Thieves", "BrackenScaredMeters", 6f,
                "A Bracken will not go for (or will give up on) a victim while another player is within this many metres of them.");
            // Shoulder is the default. The offsets and angles below apply to the Shoulder style,
            // and BrackenDragDistance and BrackenDragHeight apply to Drag.
            BrackenCarryStyle = Config.Bind("Thieves", "BrackenCarryStyle", "Shoulder",
                "How a Bracken carries a stolen cocoon: Shoulder (over its shoulder), Drag (trailing behind it) or Hand (the game's normal carry, held out in front).");
            // Shoulder offsets are in metres from the Bracken: height above its feet, then back,
            // then to the side.
            BrackenCarryHeight = Config.Bind("Thieves", "BrackenCarryHeight", 2.7f,
                "Shoulder style: how high (in metres) above the Bracken's feet the cocoon is held.");
            BrackenCarryBack = Config.Bind("Thieves", "BrackenCarryBack", -0.1f,
                "Shoulder style: how far (in metres) behind the Bracken's middle the cocoon is held. Negative = in front.");
            BrackenCarrySide = Config.Bind("Thieves", "BrackenCarrySide", 0.75f,
                "Shoulder style: how far (in metres) to the Bracken's right the cocoon is held. Negative = left.");
            // Euler angles in degrees. Pitch 90 lays an upright cocoon flat across the shoulder.
            BrackenCarryPitch = Config.Bind("Thieves", "BrackenCarryPitch", 90f,
                "Shoulder style: tips the cocoon forward or back, in degrees. 90 lays it flat across the shoulder if it hangs upright at 0.");
            BrackenCarryYaw = Config.Bind("Thieves", "BrackenCarryYaw", 0f,
                "Shoulder style: turns the cocoon left or right, in degrees, when seen from above.");
            BrackenCarryRoll = Config.Bind("Thieves", "BrackenCarryRoll", 0f,
                "Shoulder style: rolls the cocoon over onto its side, in degrees.");
            BrackenDragDistance = Config.Bind("Thieves", "BrackenDragDistance", 1.2f,
                "How far (in metres) behind the Bracken the dragged cocoon trails.");
            BrackenDragHeight = Config.Bind("Thieves", "BrackenDragHeight", 0.9f,
                "How high (in metres) above the floor the dragged cocoon is held. Lower drags it along the ground.");
            // Applies to both the Shoulder and Drag styles.
            BrackenDragNormalPose = Config.Bind("Thieves", "BrackenDragNormalPose", true,
                "While carrying a cocoon on its shoulder or dragging it, the Bracken walks in its normal pose instead of the game's arms-out carrying pose. " +
                "Turn off to keep the carrying pose.");
            // The arm settings below place the hand relative to the shoulder carry point.
            BrackenArmOver = Config.Bind("Thieves", "BrackenArmOver", true,
                "While carrying a cocoon on its shoulder, the Bracken's arm on that side is draped up and over the cocoon.");
            BrackenArmUp = Config.Bind("Thieves", "BrackenArmUp", -0.2f,
                "How far (in metres) above the cocoon's carry point the hand rests.");
            BrackenArmIn = Config.Bind("Thieves", "BrackenArmIn", 0.25f,
                "How far (in metres) the hand reaches across towards the Bracken's body from the carry point. Larger puts the hand further over the cocoon.");
            BrackenArmForward = Config.Bind("Thieves", "BrackenArmForward", 0f,
                "How far (in metres) in front of the carry point the hand rests. Negative moves it behind.");
            // Together with the min and max distances, this defines a ring around the cocoon. With
            // defaults, the Bracken hides 8 to 16 m away.
            BrackenAmbush = Config.Bind("Thieves", "BrackenAmbush", true,
                "A Bracken that has noticed a victim being hung hides out of sight, and only comes out to take the cocoon once the spider has hung it and gone " +
                "invisible. Turn off and it walks straight up to the victim.");
            BrackenAmbushMinMeters = Config.Bind("Thieves", "BrackenAmbushMinMeters", 8f,
                "The closest (in metres) to the hung cocoon that a Bracken's hiding spot can be.");
            BrackenAmbushMaxMeters = Config.Bind("Thieves", "BrackenAmbushMaxMeters", 16f,
                "The furthest (in metres) from the hung cocoon that a Bracken's hiding spot can be.");
            // The patience time should be shorter than the max wait. With defaults, the Bracken
            // comes out after 12 s and gives up after 90 s.
            BrackenAmbushPatienceSeconds = Config.Bind("Thieves", "BrackenAmbushPatienceSeconds", 12f,
                "A hiding Bracken normally waits until the spider has gone invisible. If the cocoon has been hung this many seconds and the spider still " +
                "has not gone, it comes out anyway (as long as no player is close). Stops it hiding until the victim dies.");
            BrackenAmbushMaxWaitSeconds = Config.Bind("Thieves", "BrackenAmbushMaxWaitSeconds", 90f,
                "A hiding Bracken gives up and wanders off if it has not been able to take the cocoon after this many seconds.");
            LootBugYield = Config.Bind("Thieves", "LootBugYield", true,
                "Loot bugs back away from a Bracken that is going for a cocoon (and from the cocoon it is going for), so they do not crowd and block its path.");
            LootBugYieldMeters = Config.Bind("Thieves", "LootBugYieldMeters", 15f,
                "How close (in metres) a loot bug has to be to such a Bracken, or to the cocoon it wants, before it backs away.");
            // A second anti-stall rule next to CarryTimeoutSeconds: this one reacts to standing
            // still, the other to total carry time.
            StuckSeconds = Config.Bind("General", "StuckSeconds", 8f,
                "If a spider stands still this many seconds while carrying a victim, it hangs them where it stands.");
            // The boost settings below apply only while the spider can see its target.
            ChaseBoostEnabled = Config.Bind("Spider", "ChaseBoostEnabled", true,
                "The bunker spider speeds up as it closes in on the player it is chasing, but ONLY while it has a clear line of sight to them. " +
                "Break line of sight and it slows back down.");
            // With defaults, the full 35 % applies at 4 m or closer and nothing beyond 20 m. The
            // text does not give the shape of the curve in between.
            ChaseBoostMaxPercent = Config.Bind("Spider", "ChaseBoostMaxPercent", 35f,
                "How much faster the spider gets at point-blank range, in percent (35 = 35% faster).");
            ChaseBoostFarMeters = Config.Bind("Spider", "ChaseBoostFarMeters", 20f,
                "Distance in metres beyond which the spider gets no speed boost.");
            ChaseBoostNearMeters = Config.Bind("Spider", "ChaseBoostNearMeters", 4f,
                "Distance in metres at or inside which the spider has its full speed boost.");
            // The description says the boost fades about twice as fast as it builds, so with 2 s
            // to build it fades in roughly 1 s.
            ChaseBoostRampSeconds = Config.Bind("Spider", "ChaseBoostRampSeconds", 2f,
                "Seconds it takes the boost to build up from nothing to the maximum. It fades away about twice as fast.");
            WebAlertEnabled = Config.Bind("Spider", "WebAlertEnabled", true,
                "When a player steps in a web, the spider instantly gets a burst of speed to rush to the disturbed web.");
            // 100 doubles the spider's speed. At WebAlertFarMeters or further, the far bonus is
            // added on top: 100 + 120 = 220 % faster, or 3.2 times normal speed, shrinking as the
            // spider nears the web.
            WebAlertPercent = Config.Bind("Spider", "WebAlertPercent", 100f,
                "How much faster the spider moves during the web alert, in percent (100 = twice as fast).");
            WebAlertFarBonusPercent = Config.Bind("Spider", "WebAlertFarBonusPercent", 120f,
                "Extra speed (in percent, on top of WebAlertPercent) when the spider is at WebAlertFarMeters or further from the disturbed web. " +
                "It scales down smoothly as the spider gets closer.");
            WebAlertFarMeters = Config.Bind("Spider", "WebAlertFarMeters", 20f,
                "Distance in metres from the disturbed web at which the spider gets the full far bonus.");
            // Whichever comes first ends the burst: this time limit or the spider reaching the
            // web.
            WebAlertSeconds = Config.Bind("Spider", "WebAlertSeconds", 4f,
                "Maximum seconds the burst lasts. It also ends once the spider reaches the web.");
            // A multiplier on the game's web count: 6–8 webs × 2 gives 12–16. Only the host's
            // value takes effect.
            WebCountMultiplier = Config.Bind("Spider", "WebCountMultiplier", 2f,
                "Multiplies how many webs each spider places. 1 = the game's normal 6 to 8, 2 = 12 to 16. Host's setting is the one that counts.");
            WebPlaceRateMultiplier = Config.Bind("Spider", "WebPlaceRateMultiplier", 2f,
                "How much faster the spider places webs while patrolling. 1 = normal, 2 = twice as often. Host's setting is the one that counts.");
            // About 17 m × 2 gives about 34 m.
            PatrolRadiusMultiplier = Config.Bind("Spider", "PatrolRadiusMultiplier", 2f,
                "How much further from its starting area the spider roams while patrolling and placing webs. 1 = normal (about 17 m), 2 = about 34 m. " +
                "Host's setting is the one that counts.");
            // 0 is a sentinel meaning the game's hanging height. Because the height is measured
            // from the floor, a rescuer standing there can always reach the victim.
            HangHeightAboveGround = Config.Bind("Spider", "HangHeightAboveGround", 1.6f,
                "How high above the floor, in metres, a victim's body hangs (measured to their middle). Because it is measured from the floor, a victim is " +
                "never out of reach of a rescuer standing there, and never hangs higher than just under the ceiling. Set 0 to use the game's own hanging height. " +
                "Everyone should use the same value.");
            // Falls back to the smooth fade if the Barber's material is not found.
            WaitingDissolve = Config.Bind("Spider", "WaitingDissolve", true,
                "Use the Barber's dissolve effect (the spider breaks up into flickering speckles) instead of a smooth fade. If the Barber's material cannot be " +
                "found the smooth fade is used.");
            WaitingFadeEnabled = Config.Bind("Spider", "WaitingFadeEnabled", true,
                "While the bunker spider is waiting motionless (not chasing, not carrying anyone) it fades to partly see-through, so it is harder to spot. " +
                "This is a visual effect on YOUR screen only.");
            // Also used by the ceiling cloak (CeilingCloakOn).
            WaitingOpacityPercent = Config.Bind("Spider", "WaitingOpacityPercent", 10f,
                "How visible the waiting spider is, in percent. 100 = fully visible (no fade), 0 = invisible.");
            // 2 s to fade out; by the description's ratio of four times faster, it becomes visible
            // again in about 0.5 s.
            WaitingFadeSeconds = Config.Bind("Spider", "WaitingFadeSeconds", 2f,
                "Seconds the spider takes to fade out once it has been still for a moment. It becomes visible again about four times faster.");
            // 0 means the spider is never revealed up close.
            WaitingRevealMeters = Config.Bind("Spider", "WaitingRevealMeters", 1f,
                "A player closer to the waiting spider than this many metres sees it normally. Set 0 to never reveal it.");
            // The Camera section is for the buried view. 0 turns the view limit off.
            UndergroundViewMeters = Config.Bind("Camera", "UndergroundViewMeters", 2.5f,
                new ConfigDescription("While a trapdoor spider has you buried, your camera only sees this many metres once it is under the ground; beyond that it is dark (otherwise you see straight through the ground to the whole map). 0 = off.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // A percent of the game's night-vision light, where 0 gives complete darkness.
            UndergroundLightPercent = Config.Bind("Camera", "UndergroundLightPercent", 25f,
                new ConfigDescription("While buried (see UndergroundViewMeters), a faint light in the pocket so your cocoon and the spider are dimly visible instead of black shapes. Percent of the game's own night-vision light. 0 = pitch dark.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // The port position is the tunnel centre plus this horizontal distance, with
            // BuriedPortHeight as the vertical offset.
            BuriedPortMeters = Config.Bind("Camera", "BuriedPortMeters", 2.4f,
                new ConfigDescription("Buried in a trapdoor burrow (model): how far from the tunnel's middle your camera looks in from, like a viewing port in the tunnel's side.",
                    new AcceptableValueRange<float>(1f, 5f)));
            BuriedPortHeight = Config.Bind("Camera", "BuriedPortHeight", 0.6f,
                new ConfigDescription("Buried in a trapdoor burrow (model): how far above your cocoon's middle the viewing port is.",
                    new AcceptableValueRange<float>(-1.5f, 2f)));
            // A plain float with no range. The description also mentions mouse-wheel zoom, which
            // has no setting.
            LookSensitivity = Config.Bind("Camera", "LookSensitivity", 0.12f,
                "How fast the mouse turns the camera while you are wrapped up. Mouse wheel zooms in and out.");
            // Stored as EnableDebugSpawnKey. It is the master switch for every testing key bound
            // below, and DebugKeysNeedShift adds a Shift requirement on top.
            EnableDebugSpawn = Config.Bind("Testing", "EnableDebugSpawnKey", false,
                "Testing only: turns on the testing keys (each has its own setting below; defaults on the number pad): Numpad1 spawns a bunker spider, " +
                "Numpad2 a Bracken and Numpad3 a loot bug in front of the host, Numpad4 fakes a hit on a carrying spider, Numpad5 makes you collapse from the venom, Numpad6 kills every enemy, Numpad7 fakes a spider bite, Numpad8 / NumpadMinus mark and remove trapdoor burrow spots, Numpad9 watches the nearest snare flea in the log. " +
                "Set this to false for normal play.");
            // Spawn keys act on the host only, per the descriptions.
            DebugSpawnKey = Config.Bind("Testing", "DebugSpawnKey", Key.Numpad1, "The key that spawns a bunker spider (host only, needs EnableDebugSpawnKey).");
            DebugSpawnBrackenKey = Config.Bind("Testing", "DebugSpawnBrackenKey", Key.Numpad2, "The key that spawns a Bracken (host only, needs EnableDebugSpawnKey).");
            DebugSpawnLootBugKey = Config.Bind("Testing", "DebugSpawnLootBugKey", Key.Numpad3, "The key that spawns a loot bug (host only, needs EnableDebugSpawnKey).");
            DebugFakeHitKey = Config.Bind("Testing", "DebugFakeHitKey", Key.Numpad4, "The key that pretends someone hit a spider that is carrying a wrapped player, so you can test the drop and the struggle on your own (host only, needs EnableDebugSpawnKey). The spider does not chase anyone.");
            DebugCollapseKey = Config.Bind("Testing", "DebugCollapseKey", Key.Numpad5, "The key that makes you collapse from the venom straight away, while the venom is running (needs EnableDebugSpawnKey). For timing tests with other monsters.");
            DebugClearEnemiesKey = Config.Bind("Testing", "DebugClearEnemiesKey", Key.Numpad6, "The key that kills every enemy on the level (host only, needs EnableDebugSpawnKey). Enemies that cannot die are removed instead.");
            DebugFakeBiteKey = Config.Bind("Testing", "DebugFakeBiteKey", Key.Numpad7, "The key that pretends the nearest spider just bit you, so the venom starts (needs EnableDebugSpawnKey). For testing what happens when another monster already has you.");
            // The description names the file of marked spots in the config folder, per moon.
            DebugMarkSpotKey = Config.Bind("Testing", "DebugMarkSpotKey", Key.Numpad8, "Outdoors on a moon: marks a trapdoor burrow spot where you stand (needs EnableDebugSpawnKey). Spots are saved per moon in Landevia.HungToDry.TrapdoorSpots.txt in the config folder and shown as green discs while the testing keys are on.");
            DebugRemoveSpotKey = Config.Bind("Testing", "DebugRemoveSpotKey", Key.NumpadMinus, "Removes the marked trapdoor burrow spot nearest to you (within 4 m; needs EnableDebugSpawnKey).");
            // A fraction of the normal hearing distance, clamped to 0.1–1, so footsteps can be
            // made quieter but never louder or silent.
            SpiderFootstepRange = Config.Bind("General", "SpiderFootstepRange", 1f,
                new ConfigDescription("How far away the bunker spider's footsteps can be heard, as a fraction of the game's normal distance. 1 = unchanged, " +
                    "0.5 = half the distance. Only changes what you hear on your own game.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // Bound last of the logging switches, but still before the patch code below that reads
            // DebugLogging.Value and calls Dbg.
            DebugLogging = Config.Bind("Testing", "DebugLogging", false,
                "Writes extra, repetitive detail to the log (carry progress, notice-range checks, back-off messages). " +
                "Leave off unless you are chasing a problem.");
            // Only matters when EnableDebugSpawnKey is on.
            DebugKeysNeedShift = Config.Bind("Testing", "DebugKeysNeedShift", false,
                "When true, the debug keys (spawn, collapse, fake bite and so on) only work while you hold Shift, so they do not clash with other mods that use the same keys (needs EnableDebugSpawnKey).");

            // Runs after every entry is bound, so CocoonRunner can read any setting.
            CocoonRunner.Ensure();
            // Uses the same id string as the BepInPlugin GUID. Every patch in this method,
            // automatic or manual, is registered under it.
            var harmony = new Harmony("Landevia.HungToDry");
            // PatchAll applies the [HarmonyPatch]-attributed classes in this assembly. It sits
            // outside any try, so the code after it runs only if PatchAll returns normally.
            harmony.PatchAll();
            // Given the finished ConfigFile after every Bind, so whatever it reads from the file
            // includes every entry.
            AdvancedHider.Apply(Config);

            // Each try block below is independent: a failure logs a warning naming that group, and
            // the remaining groups are still patched.
            try
            {
                // TypeByName looks the class up by name among the loaded types and returns null
                // when it is not found, which leads to the warning branch.
                var webType = AccessTools.TypeByName("SandSpiderWebTrap");
                if (webType != null)
                {
                    // A one-name list in the same loop shape as the landmine block below, so
                    // another trigger method name added here gets the same prefix.
                    foreach (var methodName in new[] { "OnTriggerStay" })
                    {
                        // Passing the parameter list picks the single-Collider overload exactly.
                        var method = AccessTools.Method(webType, methodName, new[] { typeof(Collider) });
                        // A missing method is skipped without a warning, unlike a missing type.
                        if (method != null)
                            harmony.Patch(method, prefix: new HarmonyMethod(typeof(WebIgnorePatch), "Prefix"));
                    }
                }
                else Log.LogWarning("Could not find the spider web class; webs may still catch a wrapped player's hidden body.");
            }
            catch (Exception e) { Log.LogWarning("Web ignore patch failed: " + e.Message); }

            try
            {
                // EnemyAI is a compile-time type, so only the method is looked up by name here.
                var playerTargetable = AccessTools.Method(typeof(EnemyAI), "PlayerIsTargetable");
                if (playerTargetable != null)
                    harmony.Patch(playerTargetable,
                        postfix: new HarmonyMethod(typeof(SpiderTargetPatch), "Postfix"));
                else Log.LogWarning("Could not find EnemyAI.PlayerIsTargetable; spiders may re-target frozen players.");
            }
            catch (Exception e) { Log.LogWarning("Could not patch PlayerIsTargetable: " + e.Message); }

            try
            {
                var landmineType = AccessTools.TypeByName("Landmine");
                if (landmineType != null)
                {
                    // Both the enter and exit triggers get the same prefix.
                    foreach (var name in new[] { "OnTriggerEnter", "OnTriggerExit" })
                    {
                        var method = AccessTools.Method(landmineType, name, new[] { typeof(Collider) });
                        if (method != null)
                            harmony.Patch(method, prefix: new HarmonyMethod(typeof(LandmineIgnorePatch), "Prefix"));
                    }
                    // Looked up without a parameter list, so the first method named Update that
                    // AccessTools finds is the one patched.
                    var update = AccessTools.Method(landmineType, "Update");
                    if (update != null)
                        harmony.Patch(update, prefix: new HarmonyMethod(typeof(LandmineIgnorePatch), "UpdatePrefix"));
                }
                else Log.LogWarning("Could not find the landmine class; a wrapped player may still set mines off.");
            }
            catch (Exception e) { Log.LogWarning("Landmine patch failed: " + e.Message); }

            try
            {
                var turretType = AccessTools.TypeByName("Turret");
                if (turretType != null)
                {
                    // The parameter list selects the (float, bool) overload.
                    var los = AccessTools.Method(turretType, "CheckForPlayersInLineOfSight", new[] { typeof(float), typeof(bool) });
                    if (los != null)
                        harmony.Patch(los, postfix: new HarmonyMethod(typeof(HazardIgnorePatch), "TurretPostfix"));
                    else Log.LogWarning("Could not find the turret's player check; a wrapped player may still be shot.");

                    // The aim method gets a separate prefix, so a turret is handled both in its
                    // player check and in its aiming.
                    var aim = AccessTools.Method(turretType, "TurnTowardsTargetIfHasLOS");
                    if (aim != null)
                        harmony.Patch(aim, prefix: new HarmonyMethod(typeof(HazardIgnorePatch), "TurretLosPrefix"));
                    else Log.LogWarning("Could not find the turret's aim code; a turret may keep aiming at a wrapped player.");
                }
                // Looked up whether or not the turret was found. Because it shares a try block
                // with the turret code, an exception in the turret part skips the spike trap
                // patch.
                var spikeType = AccessTools.TypeByName("SpikeRoofTrap");
                if (spikeType != null)
                {
                    // Same single-Collider overload selection as the web trap.
                    var spike = AccessTools.Method(spikeType, "OnTriggerStay", new[] { typeof(Collider) });
                    if (spike != null)
                        harmony.Patch(spike, prefix: new HarmonyMethod(typeof(HazardIgnorePatch), "SpikePrefix"));
                    else Log.LogWarning("Could not find the spike trap's crush check; a wrapped player may still be crushed.");
                }
            }
            catch (Exception e) { Log.LogWarning("Turret / spike trap patch failed: " + e.Message); }

            try
            {
                // Targets Unity's AudioSource.PlayOneShot(AudioClip, float) overload only.
                var playOneShot = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip), typeof(float) });
                // DebugLogging is read once, here. Turning it on later does not install the patch
                // until the game restarts, and while installed the prefix sees every call to this
                // overload in the game.
                if (playOneShot != null && DebugLogging.Value)
                    harmony.Patch(playOneShot, prefix: new HarmonyMethod(typeof(SpiderStepSoundPatch), "Prefix"));
            }
            catch (Exception e) { Log.LogWarning("Could not patch the spider step sounds: " + e.Message); }

            try
            {
                // All three names are EnemyAI methods that return a chosen player, filtered by
                // return type below.
                var aiNames = new[] { "GetClosestPlayer", "CheckLineOfSightForPlayer", "CheckLineOfSightForClosestPlayer" };
                foreach (var aiName in aiNames)
                {
                    // Asks for instance methods that are public or non-public, so every overload
                    // with a matching name is visited, not just one.
                    foreach (var aiMethod in typeof(EnemyAI).GetMethods(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Only overloads that return a PlayerControllerB are patched, because that
                        // is the value a postfix can see and adjust.
                        if (aiMethod.Name != aiName || aiMethod.ReturnType != typeof(PlayerControllerB))
                            continue;
                        harmony.Patch(aiMethod,
                            postfix: new HarmonyMethod(typeof(EnemyPickPlayerPatch), "Postfix"));
                        // One log line per patched overload, shown only when DebugLogging is on.
                        Dbg("Patched EnemyAI." + aiName + " so monsters skip wrapped players.");
                    }
                }
                // Only these two enemy types get the drop-target patch.
                var dropTypes = new[] { typeof(CentipedeAI), typeof(CrawlerAI) };
                // AccessTools.Method also searches base classes. If neither enemy type declares
                // one of these methods itself, both lookups return the same inherited method, and
                // this set stops that method from getting the postfix twice.
                var patched = new HashSet<MethodBase>();
                foreach (var type in dropTypes)
                {
                    foreach (var miName in new[] { "Update", "DoAIInterval" })
                    {
                        // A null result means the type has no method of that name in its
                        // hierarchy, and the name is skipped.
                        var mi = AccessTools.Method(type, miName);
                        if (mi == null) continue;
                        // Add returns false for a method already patched, so only the first
                        // sighting patches it.
                        if (patched.Add(mi))
                        {
                            harmony.Patch(mi,
                                postfix: new HarmonyMethod(typeof(EnemyDropTargetPatch), "Postfix"));
                            // Only the centipede's Update also gets a prefix, so that one method
                            // runs code both before and after the original.
                            if (type == typeof(CentipedeAI) && miName == "Update")
                                harmony.Patch(mi,
                                    prefix: new HarmonyMethod(typeof(EnemyDropTargetPatch), "Prefix"));
                        }
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Could not patch monster targeting: " + e.Message); }

            // Logged at Info level without any switch, so every load writes this line. The version
            // in it repeats the one in BepInPlugin.
            Log.LogInfo("Hung to Dry 1.12.0 loaded (spider camera, death timer, cut-down rescue, anti-stall).");
        }
    }
}
