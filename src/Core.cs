/*
 * Detects blunt impacts on enemy heads and, once enough damage has built up or a chance roll
 * succeeds, breaks the head with a fracture, a fatal dismember call, gore, sound and scattered
 * chunks. Hits arrive by two routes: Harmony patches on the game's StickHealth and ColliderBridge
 * methods, and a per-physics-step poll in OnFixedUpdate that compares each tracked head
 * rigidbody's velocity with the previous step and probes what is around it. Both routes classify
 * the other collider (sharp, blunt, firearm grip, static wall, player fist or head) and hand off
 * to the Register*Hit methods. Those methods share one EnemyHeadTrack per enemy: its hit counters,
 * accumulated trauma, cooldown and slash immunity. OnSceneWasLoaded must run first to clear the
 * shared static sets and to rebuild the player rig references, and the break happens at most once
 * per enemy because of the brokenSticks set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2Cpp;
using Il2CppActiveRagdoll;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(HeadBreakerMod.Core), "HeadBreakerMod", "1.5.1", "HeadBreakerMod developers")]

namespace HeadBreakerMod
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Accumulated trauma at or above this value breaks the head when combined damage is on.
        /// The value sits just below 1.0, so a series of trauma chunks such as 1/maxHits that
        /// should add up to 1.0 still passes if float rounding leaves the sum a hair short.
        /// </summary>
        private const float TRAUMA_BREAK_THRESHOLD = 0.999f;
        /// <summary>
        /// Minimum unscaled seconds between two registered hits on one track. Every Register*Hit
        /// method checks it except the kick path, which uses its own 0.11 s gap.
        /// </summary>
        private const float HIT_REGISTER_COOLDOWN = 0.22f;
        /// <summary>
        /// After sharp contact, blunt, wall, fist and headbutt hits on that head are ignored for
        /// this many seconds. This keeps a cut from also counting as a crushing blow.
        /// </summary>
        private const float SLASH_IMMUNITY_DURATION = 0.35f;
        /// <summary>
        /// Seconds after release during which a head is still treated as grabbed. This affects
        /// which wall-smash thresholds apply and whether the idle-skip in OnFixedUpdate can fire.
        /// </summary>
        private const float GRAB_MEMORY_DURATION = 0.65f;
        /// <summary>
        /// The peak pre-impact speed is kept for this long. With a 0.02 s fixed step this covers
        /// about two steps, so a head that slowed over one step before the measured stop is still
        /// judged by its faster earlier speed.
        /// </summary>
        private const float PEAK_SPEED_WINDOW = 0.045f;
        /// <summary>
        /// Minimum cosine between the head's pre-impact direction and the direction to the wall.
        /// acos(0.35) is about 69.5°, so grazing slides at steeper angles are rejected unless the
        /// head is within 4 cm of the wall.
        /// </summary>
        private const float MIN_WALL_IMPACT_DOT = 0.35f;
        /// <summary>
        /// HitDetected damage at or above this counts as heavy for blunt weapons. The free
        /// wall-smash path uses it scaled by 1.2, which is 28.8.
        /// </summary>
        private const float HIT_DETECTED_HEAVY_DAMAGE = 24.0f;
        /// <summary>
        /// Damage value handed to the game's dismember call when a head breaks.
        /// </summary>
        private const float HEAD_CRUSH_DAMAGE = 250.0f;
        /// <summary>
        /// A contact point or closest point must lie within this distance of the head transform for
        /// a hit to count as a head hit.
        /// </summary>
        private const float HEAD_MATCH_MAX_DISTANCE = 0.28f;
        /// <summary>
        /// Radius of the overlap sphere drawn around the head's center of mass each physics step to
        /// find what the head touched.
        /// </summary>
        private const float HEAD_OVERLAP_RADIUS = 0.20f;
        /// <summary>
        /// Radius around the broken head's center in which rigidbodies are checked as possible
        /// chunks.
        /// </summary>
        private const float CHUNK_SCATTER_RADIUS = 0.45f;
        /// <summary>
        /// Lower bound of the random instant velocity change given to each chunk.
        /// </summary>
        private const float CHUNK_SCATTER_FORCE_MIN = 3.0f;
        /// <summary>
        /// Upper bound of the random instant velocity change given to each chunk.
        /// </summary>
        private const float CHUNK_SCATTER_FORCE_MAX = 7.0f;
        /// <summary>
        /// Seconds between maintenance passes in OnFixedUpdate. A scene load sets the first one to
        /// 0.6 s instead.
        /// </summary>
        private const float FALLBACK_SCAN_INTERVAL = 2.5f;

        /// <summary>
        /// Instance IDs of every collider under the player rig. Impact checks skip these as weapons
        /// and walls, and the scatter pass skips them as chunks.
        /// </summary>
        private static readonly HashSet<int> playerColliderIds = new HashSet<int>();
        /// <summary>
        /// IDs of the left hand's colliders. Because the hand is found under the rig, this is a
        /// subset of playerColliderIds and lets a punch be attributed to one hand.
        /// </summary>
        private static readonly HashSet<int> leftHandColliderIds = new HashSet<int>();
        /// <summary>
        /// IDs of the right hand's colliders, a subset of playerColliderIds in the same way as the
        /// left set.
        /// </summary>
        private static readonly HashSet<int> rightHandColliderIds = new HashSet<int>();
        /// <summary>
        /// Player collider IDs treated as the player's head for headbutt detection. They are picked
        /// by layer, by name, or by sitting under the camera.
        /// </summary>
        private static readonly HashSet<int> playerHeadColliderIds = new HashSet<int>();
        /// <summary>
        /// Maps a collider instance ID to its one-time classification. A null value marks a
        /// collider that belongs to an enemy. The map is cleared on scene load, on preference
        /// change, and once it grows past 800 entries.
        /// </summary>
        private static readonly Dictionary<int, CachedColliderInfo> colliderCache = new Dictionary<int, CachedColliderInfo>(256);

        /// <summary>
        /// Tracks keyed by the StickHealth instance ID. Patches and scans use it to find or create
        /// an enemy's state.
        /// </summary>
        private static readonly Dictionary<int, EnemyHeadTrack> trackedHeads = new Dictionary<int, EnemyHeadTrack>(32);
        /// <summary>
        /// The same tracks as a list, so OnFixedUpdate can iterate them and remove dead ones by
        /// swapping without allocating.
        /// </summary>
        private static readonly List<EnemyHeadTrack> activeTracksList = new List<EnemyHeadTrack>(32);
        /// <summary>
        /// IDs of enemies whose head has already broken. BreakEnemyHead adds to it as a one-time
        /// guard, and every hit entry point refuses these IDs.
        /// </summary>
        private static readonly HashSet<int> brokenSticks = new HashSet<int>();
        /// <summary>
        /// Reflection lookups keyed by a hash of the type and the member name. A miss is stored as
        /// null, so a missing member is not searched for again.
        /// </summary>
        private static readonly Dictionary<int, MemberInfo> memberCache = new Dictionary<int, MemberInfo>();

        /// <summary>
        /// Matched as substrings against the lowercased collider name and root name. Any match
        /// marks the item sharp unless a handle name or a blunt keyword match blocks it. For
        /// example, a "clawhammer" contains "claw" but also "hammer", so it is classified blunt.
        /// </summary>
        private static readonly string[] PURE_SHARP_BLADE_KEYWORDS =
        {
            "katana", "knife", "dagger", "sword", "zweihander", "claw",
            "machete", "scythe", "rapier", "sabre", "saber", "kunai", "shuriken",
            "chainsaw", "scalpel", "stiletto", "assassin", "wakizashi", "tanto", "odachi",
            "claymore", "bayonet", "kukri", "mahitoblade"
        };

        /// <summary>
        /// Checked only when a collider is neither sharp nor blunt. A substring match here makes
        /// the collider a firearm or grip part that can deliver light buttstock hits.
        /// </summary>
        private static readonly string[] FIREARM_BUTTSTOCK_KEYWORDS =
        {
            "shotgun", "rifle", "pistol", "revolver", "smg", "carbine", "stock", "buttstock",
            "pumpgrabbable", "receiver", "glock", "deagle", "ak47", "m4", "mp5", "uzi"
        };

        /// <summary>
        /// A substring match in either name marks the item as a named blunt weapon. This takes
        /// precedence over both the sharp and the firearm keywords.
        /// </summary>
        private static readonly string[] BLUNT_WEAPON_KEYWORDS =
        {
            "hammer", "crowbar", "mace", "club", "bat", "maul", "flail",
            "morningstar", "sledge", "wrench", "shovel", "baton", "tonfa",
            "nunchaku", "staff", "mallet", "warhammer"
        };

        /// <summary>
        /// Classification of one non-enemy collider, built once by GetOrBuildColliderInfo. The
        /// flags are mutually shaped: sharp excludes blunt, and a static wall excludes every weapon
        /// flag.
        /// </summary>
        private sealed class CachedColliderInfo
        {
            public bool isSharpBlade;
            public bool isFirearmOrGripPart;
            public bool hasBluntForceManager;
            public bool isNamedBlunt;
            public bool isStaticWallSurface;
            public bool isDynamicBody;
            public Rigidbody attachedRb;
            public GameObject rootObj;
            public HVRGrabbable grabbable;
        }

        /// <summary>
        /// Per-enemy state shared by the patch callbacks and the physics poll. It covers head
        /// references, velocity history, grab state, hit counters and cooldown timestamps.
        /// </summary>
        public sealed class EnemyHeadTrack
        {
            public int stickId;
            public StickHealth stickHealth;
            public Transform enemyRoot;
            public GameObject headObj;
            public GameObject jawObj;
            public Rigidbody headRb;
            public ColliderBridge headBridge;

            /// <summary>
            /// Head velocity from the previous physics step. It is the "before" side of each
            /// deceleration measurement.
            /// </summary>
            public Vector3 prevVelocity;
            public Vector3 currentVelocity;
            /// <summary>
            /// Size of the velocity change over the last step. HitDetectedPostfix reuses it as its
            /// measure of how hard the head stopped.
            /// </summary>
            public float lastDeltaSpeed;
            /// <summary>
            /// Game-time (Time.time) moment until which a newly created track only records velocity
            /// and registers nothing.
            /// </summary>
            public float spawnGraceUntil;
            /// <summary>
            /// Largest pre-impact speed seen within PEAK_SPEED_WINDOW, together with its vector and
            /// the unscaled time it was taken.
            /// </summary>
            public float recentPeakHeadSpeed;
            public Vector3 recentPeakHeadVel;
            public float recentPeakTimestamp;

            /// <summary>
            /// Every collider under the enemy's root. Impact probes ignore these so the enemy's own
            /// body is never mistaken for a weapon or wall.
            /// </summary>
            public HashSet<int> enemyColliderIds;
            public HashSet<nint> enemyGrabbablePtrs;
            /// <summary>
            /// Parallel arrays from the StickHealth "bodyParts" member. An index in one matches the
            /// same index in the other, and FindClosestBodyPartNameFast relies on that.
            /// </summary>
            public Rigidbody[] bodyPartRbs;
            public string[] bodyPartNames;

            /// <summary>
            /// Set by UpdateTrackGrabState. The per-hand flags keep a hand from punching the head
            /// it holds, and lastGrabbedTime drives the GRAB_MEMORY_DURATION window.
            /// </summary>
            public bool isGrabbedByLeft;
            public bool isGrabbedByRight;
            public bool isGrabbedByPlayer;
            public float lastGrabbedTime;
            /// <summary>
            /// True while a headbutt is in progress. It blocks repeats until the head leaves the
            /// reset radius or the head goes to sleep.
            /// </summary>
            public bool inHeadbuttContact;

            /// <summary>
            /// Wall smashes also increment heavyHitCount, so wall and heavy hits advance the heavy
            /// schedule together.
            /// </summary>
            public int wallSmashCount;
            public int heavyHitCount;
            public int lightHitCount;
            public int kickHitCount;
            /// <summary>
            /// Shared damage pool fed by all hit kinds. It can break the head on its own when
            /// combined damage is enabled.
            /// </summary>
            public float accumulatedTrauma;
            public float lastHitRegisteredTime;
            /// <summary>
            /// Unscaled time until which blunt hits are ignored. It is set whenever a sharp edge,
            /// slash or pierce touches the head.
            /// </summary>
            public float slashImmunityUntil;
        }

        /// <summary>
        /// Static handle the Harmony patch methods use to reach the running mod. It is set first in
        /// OnInitializeMelon.
        /// </summary>
        public static Core Instance;

        /// <summary>
        /// winmm PlaySound flags. SND_ASYNC returns right away, SND_NODEFAULT plays nothing if the
        /// file cannot be played, and SND_FILENAME treats the string as a file path.
        /// </summary>
        private const int SND_ASYNC = 0x0001;
        private const int SND_NODEFAULT = 0x0002;
        private const int SND_FILENAME = 0x00020000;
        /// <summary>
        /// Null until InitSound finds the file. PlayWav does nothing while it is null or empty.
        /// </summary>
        private static string headBreakSoundPath = null;
        private const string SOUND_FOLDER_NAME = "HeadBreakerSounds";
        private const string SOUND_FILE_NAME = "HeadBreak.wav";

        /// <summary>
        /// Windows multimedia call used for the break sound. It is used only through PlayWav, which
        /// swallows any failure.
        /// </summary>
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(string szSound, IntPtr hMod, int fFlags);

        /// <summary>
        /// Read while classifying kinematic colliders as walls. Because changing it changes
        /// classifications, the collider cache is cleared whenever it is recomputed.
        /// </summary>
        private bool isWallClimbActive;

        /// <summary>
        /// Player rig references found on scene load. A null playerRig disables OnFixedUpdate
        /// entirely.
        /// </summary>
        private Transform playerRig;
        private Transform playerHeadTransform;
        private HVRHandGrabber leftHand;
        private HVRHandGrabber rightHand;

        private Rigidbody leftHandRb;
        private Rigidbody rightHandRb;

        /// <summary>
        /// Positions and velocities of the hands and head, refreshed each physics step by
        /// UpdateHandVelocitiesAndGrabCache before any impact check reads them.
        /// </summary>
        private Vector3 leftHandPos;
        private Vector3 rightHandPos;
        private Vector3 playerHeadPos;

        private Vector3 leftHandVelocity;
        private Vector3 rightHandVelocity;
        private Vector3 playerHeadVelocity;

        /// <summary>
        /// Previous-step positions. They are seeded on scene load so the first velocity computed is
        /// not a jump from the origin.
        /// </summary>
        private Vector3 prevLeftHandPos;
        private Vector3 prevRightHandPos;
        private Vector3 prevPlayerHeadPos;

        /// <summary>
        /// Per-hand grab state refreshed each step. The pointer and root of the held object let
        /// IsDirectlyGrabbedByHand match a collider to the hand holding it.
        /// </summary>
        private bool leftIsGrabbing;
        private bool rightIsGrabbing;
        private IntPtr leftGrabbedPtr = IntPtr.Zero;
        private IntPtr rightGrabbedPtr = IntPtr.Zero;
        private Transform leftGrabbedRoot;
        private Transform rightGrabbedRoot;

        /// <summary>
        /// Whether each hand holds a wall, which excludes that hand from weapon matching, or a
        /// sharp item, which turns a fist contact into slash immunity.
        /// </summary>
        private bool leftHoldingWall;
        private bool rightHoldingWall;
        private bool leftHoldingSharp;
        private bool rightHoldingSharp;

        /// <summary>
        /// Counts down in fixed steps to the next maintenance pass.
        /// </summary>
        private float fallbackScanTimer;
        /// <summary>
        /// Ensures ScanEnemies runs only on the first maintenance pass after each scene load. Later
        /// enemies are picked up by the StickHealth start patch.
        /// </summary>
        private bool initialScanDone;
        /// <summary>
        /// Inactive particle clones kept across scenes and copied for every gore effect.
        /// </summary>
        private GameObject savedBloodPrefab;
        private GameObject savedFleshPrefab;
        private bool bloodPrefabsSearched;

        /// <summary>
        /// Order matters: Instance must exist before any patch can fire, and Cfg.Register must run
        /// before DetectWallClimbMode reads the mode setting.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;

            Cfg.Register();
            DetectWallClimbMode();

            LoggerInstance.Msg($"HeadBreakerMod v1.5.1 загружен. Режим стен: {(isWallClimbActive ? "WithWallClimb" : "WithoutWallClimb")}. Конфиг сохранён в UserData/MelonPreferences.cfg");

            // The sound path is resolved once here. A file added later is not found until the next
            // start.
            InitSound();

            // Patch failures only log a warning. Without the patches, the physics poll still
            // handles impacts for enemies found by the scene scan.
            try
            {
                HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("HeadBreakerMod.Patches");
                PatchCombatMethods(harmony);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning($"HeadBreakerMod: ошибка Harmony: {ex.Message}");
            }
        }

        /// <summary>
        /// Saved settings can change thresholds and the wall-climb mode. The collider cache is
        /// dropped because its wall flags depend on that mode.
        /// </summary>
        public override void OnPreferencesSaved()
        {
            Cfg.SyncCache();
            DetectWallClimbMode();
            colliderCache.Clear();
        }

        /// <summary>
        /// Same resync as on save, for settings reloaded from disk.
        /// </summary>
        public override void OnPreferencesLoaded()
        {
            Cfg.SyncCache();
            DetectWallClimbMode();
            colliderCache.Clear();
        }

        /// <summary>
        /// Mode 1 forces wall-climb handling on and mode 2 forces it off. Any other value
        /// auto-detects it from loaded mods and types.
        /// </summary>
        private void DetectWallClimbMode()
        {
            int mode = Cfg.FastWallClimbMode;
            if (mode == 1)
            {
                isWallClimbActive = true;
                return;
            }
            if (mode == 2)
            {
                isWallClimbActive = false;
                return;
            }

            isWallClimbActive = false;
            try
            {
                // Auto-detection: any registered mod whose name contains "WallClimb", ignoring
                // case, turns the mode on.
                var mods = MelonTypeBase<MelonMod>.RegisteredMelons;
                for (int i = 0; i < mods.Count; i++)
                {
                    var mod = mods[i];
                    if (mod != null && mod.Info != null && mod.Info.Name != null && mod.Info.Name.IndexOf("WallClimb", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isWallClimbActive = true;
                        return;
                    }
                }

                // If no mod name matches, the mode is also enabled when some loaded assembly
                // defines a type named WallClimbMod.
                if (FindType("WallClimbMod") != null)
                    isWallClimbActive = true;
            }
            catch
            {
                // Any failure during detection leaves the mode off.
                isWallClimbActive = false;
            }
        }

        /// <summary>
        /// Clears all per-scene state because tracks, collider IDs and rig references point at
        /// objects from the previous scene.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            Cfg.SyncCache();
            DetectWallClimbMode();

            trackedHeads.Clear();
            activeTracksList.Clear();
            brokenSticks.Clear();

            playerColliderIds.Clear();
            leftHandColliderIds.Clear();
            rightHandColliderIds.Clear();
            playerHeadColliderIds.Clear();
            colliderCache.Clear();

            playerRig = null;
            playerHeadTransform = null;
            leftHand = null;
            rightHand = null;
            leftHandRb = null;
            rightHandRb = null;

            leftHandPos = Vector3.zero;
            rightHandPos = Vector3.zero;
            playerHeadPos = Vector3.zero;
            leftHandVelocity = Vector3.zero;
            rightHandVelocity = Vector3.zero;
            playerHeadVelocity = Vector3.zero;

            leftIsGrabbing = false;
            rightIsGrabbing = false;
            leftGrabbedPtr = IntPtr.Zero;
            rightGrabbedPtr = IntPtr.Zero;
            leftGrabbedRoot = null;
            rightGrabbedRoot = null;

            leftHoldingWall = false;
            rightHoldingWall = false;
            leftHoldingSharp = false;
            rightHoldingSharp = false;

            // The first maintenance pass, with the enemy scan and prefab search, comes 0.6 s after
            // load rather than a full interval.
            fallbackScanTimer = 0.6f;
            initialScanDone = false;
            bloodPrefabsSearched = false;

            // The main menu has no player rig or enemies, so nothing further is set up there.
            if (sceneName == "MainMenuScene") return;

            // The player rig is found by exact object name. If it is missing, playerRig stays null
            // and the physics poll stays off for this scene.
            GameObject rig = GameObject.Find("Hexa4Rig26.10.23");
            if (rig == null) return;

            playerRig = rig.transform;
            // Hands are looked up by child name. Either may be null, and later code checks each
            // one before use.
            leftHand = rig.transform.Find("Physics LeftHand")?.GetComponent<HVRHandGrabber>();
            rightHand = rig.transform.Find("Physics RightHand")?.GetComponent<HVRHandGrabber>();

            // The main camera stands in for the player's head. If Camera.main is null, the first
            // camera under the rig, including inactive ones, is used.
            Camera cam = Camera.main;
            if (cam == null)
                cam = rig.GetComponentInChildren<Camera>(true);

            if (cam != null)
            {
                playerHeadTransform = cam.transform;
                prevPlayerHeadPos = playerHeadTransform.position;
                playerHeadPos = prevPlayerHeadPos;
            }

            // The hand rigidbody may sit on the grabber object or on a parent.
            if (leftHand != null)
            {
                leftHandRb = leftHand.GetComponent<Rigidbody>();
                if (leftHandRb == null)
                    leftHandRb = leftHand.GetComponentInParent<Rigidbody>();

                prevLeftHandPos = leftHand.transform.position;
                leftHandPos = prevLeftHandPos;
            }

            if (rightHand != null)
            {
                rightHandRb = rightHand.GetComponent<Rigidbody>();
                if (rightHandRb == null)
                    rightHandRb = rightHand.GetComponentInParent<Rigidbody>();

                prevRightHandPos = rightHand.transform.position;
                rightHandPos = prevRightHandPos;
            }

            // Must run after the camera is assigned, because head-collider detection tests
            // IsChildOf against the camera transform.
            BuildPlayerColliderCache(rig);
        }

        /// <summary>
        /// Fills the player, head and hand collider ID sets from the rig, including inactive
        /// children. Any exception leaves the sets partly filled.
        /// </summary>
        private void BuildPlayerColliderCache(GameObject rig)
        {
            if (rig == null) return;

            try
            {
                Collider[] playerCols = rig.GetComponentsInChildren<Collider>(true);
                if (playerCols != null)
                {
                    for (int i = 0; i < playerCols.Length; i++)
                    {
                        Collider col = playerCols[i];
                        if (col == null) continue;

                        int colId = col.GetInstanceID();
                        playerColliderIds.Add(colId);

                        string name = col.gameObject.name;
                        string layerName = LayerMask.LayerToName(col.gameObject.layer);
                        // A player collider counts as head if its layer is named PlayerHead, its
                        // object name contains "Head" or "Camera", or it sits under the camera
                        // transform.
                        if (layerName == "PlayerHead" ||
                            name.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("Camera", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (playerHeadTransform != null && col.transform.IsChildOf(playerHeadTransform)))
                        {
                            playerHeadColliderIds.Add(colId);
                        }
                    }
                }

                // Hand colliders are collected from each grabber's own hierarchy. Because the
                // hands live under the rig, these IDs are also in playerColliderIds.
                if (leftHand != null)
                {
                    Collider[] leftCols = leftHand.GetComponentsInChildren<Collider>(true);
                    if (leftCols != null)
                    {
                        for (int i = 0; i < leftCols.Length; i++)
                            if (leftCols[i] != null) leftHandColliderIds.Add(leftCols[i].GetInstanceID());
                    }
                }

                if (rightHand != null)
                {
                    Collider[] rightCols = rightHand.GetComponentsInChildren<Collider>(true);
                    if (rightCols != null)
                    {
                        for (int i = 0; i < rightCols.Length; i++)
                            if (rightCols[i] != null) rightHandColliderIds.Add(rightCols[i].GetInstanceID());
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs once per physics step: it refreshes the player's motion, does periodic maintenance,
        /// then checks each tracked head for an impact.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (!Cfg.FastEnabled || playerRig == null) return;

            float dt = Time.fixedDeltaTime;
            // Hand and head velocities are refreshed first so every check below sees this step's
            // values.
            UpdateHandVelocitiesAndGrabCache(dt);

            // Maintenance pass every FALLBACK_SCAN_INTERVAL: a one-time enemy scan, a one-time
            // gore prefab search, and a size cap on the collider cache.
            fallbackScanTimer -= dt;
            if (fallbackScanTimer <= 0.0f)
            {
                fallbackScanTimer = FALLBACK_SCAN_INTERVAL;
                if (!initialScanDone)
                {
                    initialScanDone = true;
                    ScanEnemies();
                }
                if (!bloodPrefabsSearched)
                    SaveBloodPrefabs();

                // Drops the whole classification cache once it passes 800 entries. Later lookups
                // rebuild it on demand.
                if (colliderCache.Count > 800)
                    colliderCache.Clear();
            }

            int trackCount = activeTracksList.Count;
            if (trackCount == 0) return;

            // Cooldowns and grab memory use unscaled time. The spawn grace below uses Time.time,
            // so it moves with the game's time scale.
            float now = Time.unscaledTime;
            // Heads are only checked near the player's head. Without a camera the midpoint of both
            // hands is used, and without both hands the rig position.
            Vector3 headCheckCenter = playerHeadTransform != null ? playerHeadPos : (leftHand != null && rightHand != null ? (leftHandPos + rightHandPos) * 0.5f : playerRig.position);
            float activeRadiusSqr = Cfg.FastActiveRadiusSqr;
            // Compares squared speed with half the headbutt minimum, squared. For example, a 2 m/s
            // minimum gives 1 m/s, so any head motion faster than 1 m/s keeps sleeping enemy heads
            // under watch.
            bool playerHeadbuttMotion = Cfg.FastEnableHeadbutt && playerHeadVelocity.sqrMagnitude >= Cfg.FastHeadbuttMinSpeed * 0.5f * (Cfg.FastHeadbuttMinSpeed * 0.5f);

            // Iterates backwards so that swap-removal is safe: the element moved into slot i comes
            // from the end, which has already been visited.
            for (int i = trackCount - 1; i >= 0; i--)
            {
                EnemyHeadTrack track = activeTracksList[i];
                // Drops tracks whose enemy, head or rigidbody is gone, or whose head has already
                // broken. They are removed from both the dictionary and the list.
                if (track == null || track.stickHealth == null || track.headObj == null || track.headRb == null || brokenSticks.Contains(track.stickId))
                {
                    if (track != null) trackedHeads.Remove(track.stickId);
                    int last = activeTracksList.Count - 1;
                    activeTracksList[i] = activeTracksList[last];
                    activeTracksList.RemoveAt(last);
                    continue;
                }

                // During spawn grace the velocity history follows the rigidbody without measuring,
                // so the first step after the grace sees no false deceleration from spawning.
                if (Time.time < track.spawnGraceUntil)
                {
                    track.prevVelocity = track.headRb.velocity;
                    track.currentVelocity = track.prevVelocity;
                    track.lastDeltaSpeed = 0.0f;
                    continue;
                }

                // Skips a sleeping head when neither hand grabs, no headbutt motion is under way
                // and the grab memory has run out. Its history is zeroed so it wakes with a clean
                // baseline.
                if (!leftIsGrabbing && !rightIsGrabbing && !playerHeadbuttMotion && (now - track.lastGrabbedTime) > GRAB_MEMORY_DURATION && track.headRb.IsSleeping())
                {
                    track.prevVelocity = Vector3.zero;
                    track.currentVelocity = Vector3.zero;
                    track.lastDeltaSpeed = 0.0f;
                    track.inHeadbuttContact = false;
                    continue;
                }

                // The velocity change over one fixed step stands in for impact strength. A head
                // going from 6 m/s to 1 m/s in a straight line gives a delta of 5.
                track.prevVelocity = track.currentVelocity;
                Vector3 curVel = track.headRb.velocity;
                track.currentVelocity = curVel;

                float headDeceleration = (curVel - track.prevVelocity).magnitude;
                track.lastDeltaSpeed = headDeceleration;

                // Keeps the fastest recent pre-impact speed. For example, a speed of 6 at t0
                // followed by 1 at t0+0.02 keeps 6 as the peak, because the 0.045 s window has not
                // passed. A stop over two steps is then judged from 6, not 1.
                float preImpactSpeed = track.prevVelocity.magnitude;
                if (preImpactSpeed >= track.recentPeakHeadSpeed || (now - track.recentPeakTimestamp) > PEAK_SPEED_WINDOW)
                {
                    track.recentPeakHeadSpeed = preImpactSpeed;
                    track.recentPeakHeadVel = track.prevVelocity;
                    track.recentPeakTimestamp = now;
                }

                // Uses the peak vector whenever it is faster than last step. physicsDelta is the
                // larger of the one-step change and the change from that peak.
                Vector3 preImpactVel = (track.recentPeakHeadSpeed > preImpactSpeed) ? track.recentPeakHeadVel : track.prevVelocity;
                float physicsDelta = Mathf.Max(headDeceleration, (curVel - preImpactVel).magnitude);

                // Cheap early exit: with no grab, no headbutt motion or contact, and a small
                // delta, nothing below could register a hit.
                if (!leftIsGrabbing && !rightIsGrabbing && !playerHeadbuttMotion && !track.inHeadbuttContact && physicsDelta < Cfg.FastLightMinDelta)
                    continue;

                Vector3 headPos = track.headRb.worldCenterOfMass;
                // Heads outside the active radius around the check center are ignored. Squared
                // distances avoid a square root.
                if ((headPos - headCheckCenter).sqrMagnitude > activeRadiusSqr) continue;

                // Grab state is refreshed before the checks because both the headbutt and impact
                // logic read isGrabbedByLeft, isGrabbedByRight and isGrabbedByPlayer.
                UpdateTrackGrabState(track, headPos, now);

                // A registered proximity headbutt ends this head's check for the step, so the same
                // motion cannot also count as a physics impact.
                if (Cfg.FastEnableHeadbutt && playerHeadTransform != null && CheckProximityHeadbutt(track, headPos, preImpactVel, curVel, now))
                    continue;

                // Only a change of at least the light minimum delta is probed with the overlap
                // sphere.
                if (physicsDelta >= Cfg.FastLightMinDelta)
                {
                    CheckHeadPhysicsImpact(track, headPos, preImpactVel, curVel, physicsDelta, now);
                }
            }
        }

        /// <summary>
        /// Registers a headbutt from distance and closing speed alone, with no contact needed. It
        /// uses hysteresis: the trigger radius is smaller than the reset radius, and
        /// inHeadbuttContact blocks repeats until the enemy head leaves the reset radius.
        /// </summary>
        private bool CheckProximityHeadbutt(EnemyHeadTrack track, Vector3 enemyHeadPos, Vector3 preImpactVel, Vector3 curVel, float now)
        {
            Vector3 delta = enemyHeadPos - playerHeadPos;
            float distSqr = delta.sqrMagnitude;
            if (distSqr > Cfg.FastHeadbuttResetRadiusSqr)
            {
                track.inHeadbuttContact = false;
                return false;
            }
            // Inside the reset radius but outside the trigger radius, or already in contact,
            // nothing happens and the contact flag is left as it is.
            if (distSqr > Cfg.FastHeadbuttRadiusSqr || track.inHeadbuttContact) return false;
            if ((now - track.lastHitRegisteredTime) < HIT_REGISTER_COOLDOWN || now < track.slashImmunityUntil) return false;

            // When the two heads coincide, the player's facing direction replaces the undefined
            // offset direction.
            Vector3 direction = distSqr > 0.0001f ? delta.normalized : playerHeadTransform.forward;

            // Three candidate speeds along the line to the enemy: against the head's current
            // velocity, against its recent peak velocity, and against the grabbing hand. The last
            // one lets pulling a held head into your face count.
            float playerClosingSpeed = Vector3.Dot(playerHeadVelocity - curVel, direction);
            float playerRelativeImpactSpeed = Vector3.Dot(playerHeadVelocity - preImpactVel, direction);
            float grabbingHandBounce = 0.0f;

            if (track.isGrabbedByPlayer)
            {
                Vector3 grabHandVelVec = GetGrabbingHandVelocityVector(track);
                grabbingHandBounce = Vector3.Dot(playerHeadVelocity - grabHandVelVec, direction);
            }

            float effectiveHeadbuttSpeed = Mathf.Max(playerClosingSpeed, Mathf.Max(playerRelativeImpactSpeed, grabbingHandBounce));
            if (effectiveHeadbuttSpeed < Cfg.FastHeadbuttMinSpeed) return false;

            // The contact flag is set before the push so the next steps do not register this
            // headbutt again.
            track.inHeadbuttContact = true;

            try
            {
                // Kinematic heads cannot take forces. The push size is 0.7 times the speed,
                // clamped: 3 m/s gives 2.1, 10 m/s gives 4.2, and 1 m/s gives 1.5.
                if (!track.headRb.isKinematic)
                {
                    track.headRb.WakeUp();
                    float pushMagnitude = Mathf.Clamp(effectiveHeadbuttSpeed * 0.7f, 1.5f, 4.2f);
                    track.headRb.AddForce(direction * pushMagnitude, ForceMode.VelocityChange);
                }
            }
            catch { }

            // The reported impact point is 55% of the way from the player's head to the enemy
            // head.
            Vector3 contactPoint = Vector3.Lerp(playerHeadPos, enemyHeadPos, 0.55f);
            RegisterLightHeadHit(track, contactPoint, direction, "PlayerHeadbutt");
            return true;
        }

        /// <summary>
        /// Probes the head's surroundings in three passes over one overlap result. Any sharp
        /// collider sets immunity and stops everything, then walls are tried, then player parts and
        /// weapons. The first qualifying hit returns, so one step registers at most one hit.
        /// </summary>
        private void CheckHeadPhysicsImpact(EnemyHeadTrack track, Vector3 headPos, Vector3 preImpactVel, Vector3 curVel, float headDeceleration, float now)
        {
            if ((now - track.lastHitRegisteredTime) < HIT_REGISTER_COOLDOWN) return;
            if (now < track.slashImmunityUntil) return;

            float preImpactSpeed = preImpactVel.magnitude;
            // A head held now, or within GRAB_MEMORY_DURATION of release, is "locked". Its impact
            // speed may come from 85% of the grabbing hand's speed when that beats the head's own
            // speed.
            bool lockedOrRecentlyGrabbed = track.isGrabbedByPlayer || (now - track.lastGrabbedTime) <= GRAB_MEMORY_DURATION;
            float grabbingHandSpeed = track.isGrabbedByPlayer ? GetGrabbingHandSpeedForTrack(track) : 0.0f;
            float lockedImpactSpeed = lockedOrRecentlyGrabbed ? Mathf.Max(preImpactSpeed, grabbingHandSpeed * 0.85f) : preImpactSpeed;

            Collider[] overlapped = Physics.OverlapSphere(headPos, HEAD_OVERLAP_RADIUS);
            if (overlapped == null || overlapped.Length == 0) return;

            // Sharp pass. It runs before any blunt check so that a blade overlapping the head
            // never also counts as a blunt or wall hit.
            for (int i = 0; i < overlapped.Length; i++)
            {
                Collider col = overlapped[i];
                if (col == null || col.isTrigger) continue;

                int colId = col.GetInstanceID();
                if (track.enemyColliderIds != null && track.enemyColliderIds.Contains(colId)) continue;
                if (playerColliderIds.Contains(colId)) continue;

                if (IsSharpBladeColliderCached(col, colId))
                {
                    track.slashImmunityUntil = now + SLASH_IMMUNITY_DURATION;
                    return;
                }
            }

            // Wall pass. Only colliders classified as static wall surfaces within the contact
            // radius count.
            if (Cfg.FastEnableWallSmash)
            {
                float wallContactRadius = Cfg.FastWallContactRadius;
                for (int i = 0; i < overlapped.Length; i++)
                {
                    Collider col = overlapped[i];
                    if (col == null || col.isTrigger) continue;

                    int colId = col.GetInstanceID();
                    if (track.enemyColliderIds != null && track.enemyColliderIds.Contains(colId)) continue;
                    if (playerColliderIds.Contains(colId)) continue;

                    CachedColliderInfo info = GetOrBuildColliderInfo(col, colId);
                    if (info == null || !info.isStaticWallSurface) continue;

                    // ClosestPoint gives the surface point nearest the head. If the head center is
                    // inside the collider, the point equals the head center, the distance is 0,
                    // and the direction falls back to the motion direction or to world forward.
                    Vector3 closest = col.ClosestPoint(headPos);
                    Vector3 delta = closest - headPos;
                    float distance = delta.magnitude;
                    if (distance > wallContactRadius) continue;

                    Vector3 wallNormalDir = (distance > 0.001f) ? (delta / distance) : ((preImpactVel.sqrMagnitude > 0.0100f) ? preImpactVel.normalized : Vector3.forward);

                    // Alignment is only measured when the pre-impact speed is above about 0.22 m/s
                    // (squared 0.05). Within 4 cm of the wall, any alignment is accepted.
                    float alignDot = (preImpactVel.sqrMagnitude > 0.0500f) ? Vector3.Dot(preImpactVel.normalized, wallNormalDir) : 0.0f;
                    if (distance > 0.04f && alignDot < MIN_WALL_IMPACT_DOT) continue;

                    // Locked heads use the grabbed thresholds with the hand-assisted speed. Free
                    // heads use the free thresholds with their own peak speed. Both also require
                    // enough deceleration.
                    if (lockedOrRecentlyGrabbed)
                    {
                        if (lockedImpactSpeed >= Cfg.FastWallGrabMinSpeed && (headDeceleration >= Cfg.FastWallGrabMinDelta))
                        {
                            RegisterWallSmashHit(track, closest, wallNormalDir, lockedImpactSpeed, "StaticWallSmash_Grabbed");
                            return;
                        }
                    }
                    else
                    {
                        if (preImpactSpeed >= Cfg.FastWallFreeMinSpeed && (headDeceleration >= Cfg.FastWallFreeMinDelta))
                        {
                            RegisterWallSmashHit(track, closest, wallNormalDir, preImpactSpeed, "StaticWallSmash_Free");
                            return;
                        }
                    }
                }
            }

            // Third pass: player colliders, meaning headbutt or fist, and then non-wall props
            // classified as blunt weapons or as firearm grips.
            for (int i = 0; i < overlapped.Length; i++)
            {
                Collider col = overlapped[i];
                if (col == null || col.isTrigger) continue;

                int colId = col.GetInstanceID();
                if (track.enemyColliderIds != null && track.enemyColliderIds.Contains(colId)) continue;

                if (playerColliderIds.Contains(colId))
                {
                    // A contact with a player head collider counts as a headbutt when the relative
                    // speed, or the grabbing hand's speed for a held head, reaches the headbutt
                    // minimum. The deceleration bar is lowered to 70% of the light minimum.
                    bool isHeadCollider = Cfg.FastEnableHeadbutt && playerHeadColliderIds.Contains(colId);

                    if (isHeadCollider)
                    {
                        float headbuttBounceSpeed = (playerHeadVelocity - preImpactVel).magnitude;
                        if (track.isGrabbedByPlayer) headbuttBounceSpeed = Mathf.Max(headbuttBounceSpeed, grabbingHandSpeed);

                        if (headbuttBounceSpeed >= Cfg.FastHeadbuttMinSpeed && headDeceleration >= (Cfg.FastLightMinDelta * 0.7f))
                        {
                            track.inHeadbuttContact = true;
                            Vector3 forwardDir = (headPos - playerHeadPos).sqrMagnitude > 0.001f ? (headPos - playerHeadPos).normalized : Vector3.forward;
                            RegisterLightHeadHit(track, headPos, forwardDir, "PlayerHeadbutt");
                            return;
                        }
                    }
                    else
                    {
                        // Non-head player colliders only matter when fist hits are enabled and the
                        // collider belongs to a hand.
                        if (!Cfg.FastEnableFist) continue;
                        bool isLeftFist = leftHandColliderIds.Contains(colId);
                        bool isRightFist = rightHandColliderIds.Contains(colId);

                        if (isLeftFist || isRightFist)
                        {
                            // A hand holding a sharp item touching the head counts as a slash. It
                            // grants immunity and ends the check.
                            if ((isLeftFist && leftHoldingSharp) || (isRightFist && rightHoldingSharp))
                            {
                                track.slashImmunityUntil = now + SLASH_IMMUNITY_DURATION;
                                return;
                            }
                            // A hand that is grabbing anything, or that holds this head, cannot
                            // punch it. Its contact is skipped and the loop moves on.
                            if (isLeftFist && (track.isGrabbedByLeft || leftIsGrabbing)) continue;
                            if (isRightFist && (track.isGrabbedByRight || rightIsGrabbing)) continue;

                            float fistBounceSpeed = isLeftFist ? leftHandVelocity.magnitude : rightHandVelocity.magnitude;
                            if (fistBounceSpeed >= Cfg.FastLightMinSpeed && headDeceleration >= Cfg.FastLightMinDelta)
                            {
                                RegisterLightHeadHit(track, headPos, GetDominantHandDirection(), "FistPunch");
                                return;
                            }
                        }
                    }
                    // Player colliders never fall through to the weapon classification below.
                    continue;
                }

                CachedColliderInfo info = GetOrBuildColliderInfo(col, colId);
                // Enemy colliders (null info) and walls are not weapons. Walls were already
                // handled in the wall pass.
                if (info == null || info.isStaticWallSurface) continue;

                Rigidbody weaponRb;
                bool isHeldOrKinematicBlunt;
                if (IsBluntWeaponOrPropCached(col, info, out weaponRb, out isHeldOrKinematicBlunt))
                {
                    // Thrown or loose blunt props count only when thrown-object hits are enabled.
                    if (!isHeldOrKinematicBlunt && !Cfg.FastEnableThrownObject) continue;

                    // Weapon speed is the larger of the rigidbody speed and the velocity of the
                    // rigidbody at the head's position. The second captures the tip of a swung
                    // handle moving faster than the center.
                    float physicsWeaponSpeed = 0.0f;
                    if (weaponRb != null)
                    {
                        physicsWeaponSpeed = weaponRb.velocity.magnitude;
                        try
                        {
                            float colVelSpeed = weaponRb.GetPointVelocity(headPos).magnitude;
                            if (colVelSpeed > physicsWeaponSpeed) physicsWeaponSpeed = colVelSpeed;
                        }
                        catch { }
                    }

                    // For held or kinematic weapons the holding hand's speed is also considered,
                    // because a kinematic body may report no velocity of its own.
                    if (isHeldOrKinematicBlunt)
                    {
                        physicsWeaponSpeed = Mathf.Max(physicsWeaponSpeed, GetWeaponHandSpeed(info, headPos, 1.25f));
                    }

                    // Weapon velocity measured against the head's previous velocity. Without a
                    // rigidbody it falls back to the weapon speed.
                    float weaponDeceleration = (weaponRb != null) ? (weaponRb.velocity - track.prevVelocity).magnitude : physicsWeaponSpeed;
                    float combinedWeaponSpeed = Mathf.Max(physicsWeaponSpeed, weaponDeceleration);
                    // Thrown objects need the separate thrown-heavy speed. There is no light tier
                    // for them.
                    float heavyThreshold = isHeldOrKinematicBlunt ? Cfg.FastHeavyMinSpeed : Cfg.FastThrownHeavySpeed;

                    // Impact direction prefers the weapon's motion, then the head's current
                    // motion, then the faster hand's direction.
                    Vector3 impactDir = (weaponRb != null && weaponRb.velocity.sqrMagnitude > 0.1f) ? weaponRb.velocity.normalized : ((curVel.sqrMagnitude > 0.1f) ? curVel.normalized : GetDominantHandDirection());

                    // Reaching the heavy threshold with a held weapon while heavy-weapon hits are
                    // disabled registers nothing. The light branch is an else, so it is not tried.
                    if (combinedWeaponSpeed >= heavyThreshold && headDeceleration >= Cfg.FastHeavyMinDelta)
                    {
                        if (!isHeldOrKinematicBlunt || Cfg.FastEnableHeavyWeapon)
                        {
                            RegisterHeavyHeadHit(track, headPos, impactDir, isHeldOrKinematicBlunt ? "HeavyBluntWeapon" : "ThrownObject");
                            return;
                        }
                    }
                    else if (isHeldOrKinematicBlunt && Cfg.FastEnableLightWeapon && combinedWeaponSpeed >= Cfg.FastLightMinSpeed && headDeceleration >= Cfg.FastLightMinDelta)
                    {
                        RegisterLightHeadHit(track, headPos, impactDir, "LightBluntWeapon");
                        return;
                    }
                }
                else if (Cfg.FastEnableButtstockGrip && IsButtstockOrGripCached(col, info, out weaponRb))
                {
                    float gripSpeed = (weaponRb != null) ? weaponRb.velocity.magnitude : 0.0f;
                    gripSpeed = Mathf.Max(gripSpeed, GetWeaponHandSpeed(info, headPos, 0.85f));

                    if (gripSpeed >= Cfg.FastLightMinSpeed && headDeceleration >= Cfg.FastLightMinDelta)
                    {
                        Vector3 impactDir = (weaponRb != null && weaponRb.velocity.sqrMagnitude > 0.1f) ? weaponRb.velocity.normalized : GetDominantHandDirection();
                        RegisterLightHeadHit(track, headPos, impactDir, "ButtstockOrGrip");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Wall smash: bumps both the wall and heavy counters, adds a trauma chunk, then breaks the
        /// head when the hit cap, the trauma total or a chance roll says so. Otherwise it may log
        /// and spawn small gore.
        /// </summary>
        public void RegisterWallSmashHit(EnemyHeadTrack track, Vector3 impactPoint, Vector3 impactDir, float impactSpeed, string source)
        {
            // Cooldown and immunity are checked again here because the patch path calls this
            // directly. The timestamp is stamped before the roll, so a hit the head survives still
            // starts the cooldown.
            if (!Cfg.FastEnableWallSmash || track == null || brokenSticks.Contains(track.stickId)) return;

            float now = Time.unscaledTime;
            if (now < track.slashImmunityUntil) return;
            if ((now - track.lastHitRegisteredTime) < HIT_REGISTER_COOLDOWN) return;
            track.lastHitRegisteredTime = now;

            track.wallSmashCount++;
            track.heavyHitCount++;

            // The trauma chunk is at least 1/maxHits. For example, with a cap of 4 and a bonus of
            // 0.2 each smash adds 0.25, and four smashes reach 1.0.
            int maxHits = Cfg.FastWallMaxHits;
            float chunkTrauma = Mathf.Max(Cfg.FastWallTraumaBonus, 1.0f / maxHits);
            track.accumulatedTrauma += chunkTrauma;

            // First smash: a hard hit uses the larger of the hard first chance and base plus hard
            // bonus. With a two-hit cap the second uses its own setting. Otherwise base plus one
            // step per earlier smash, for example 0.2 + 2×0.15 = 0.5 on the third, plus the hard
            // bonus when fast.
            float chance;
            if (track.wallSmashCount == 1)
            {
                chance = (impactSpeed >= Cfg.FastWallHardSpeed) ? Mathf.Max(Cfg.FastWallChance1Hard, Cfg.FastWallBaseChance + Cfg.FastWallHardBonus) : Mathf.Max(Cfg.FastWallChance1, Cfg.FastWallBaseChance);
            }
            else if (track.wallSmashCount == 2 && maxHits == 2)
            {
                chance = Cfg.FastWallChance2;
            }
            else
            {
                chance = Cfg.FastWallBaseChance + (track.wallSmashCount - 1) * Cfg.FastWallChanceStep;
                if (impactSpeed >= Cfg.FastWallHardSpeed) chance += Cfg.FastWallHardBonus;
            }

            // At the cap the chance is forced to 1, then clamped to [0,1].
            if (track.wallSmashCount >= maxHits) chance = 1.0f;
            chance = Mathf.Clamp01(chance);

            bool thresholdMet = track.wallSmashCount >= maxHits;
            bool traumaMet = Cfg.FastCombinedDamage && track.accumulatedTrauma >= TRAUMA_BREAK_THRESHOLD;
            // A chance of exactly 0 is excluded explicitly, because Random.value can itself return
            // 0.
            bool chanceMet = (chance > 0.0f && UnityEngine.Random.value <= chance);

            if (thresholdMet || traumaMet || chanceMet)
            {
                BreakEnemyHead(track, impactPoint, impactDir, $"{source} (Удар об стену #{track.wallSmashCount}/{maxHits}, скорость {impactSpeed:F1}м/с, шанс {chance * 100f:F0}%, травма {track.accumulatedTrauma:F2})");
            }
            else
            {
                if (Cfg.FastVerbose) LoggerInstance.Msg($"[HeadBreaker] Удар об стену #{track.wallSmashCount}/{maxHits} выдержан ({source}, шанс был {chance * 100f:F0}%), травма: {track.accumulatedTrauma:F2}/1.00");
                if (Cfg.FastMiniHitGore) SpawnMiniHitGore(impactPoint, track.headObj != null ? track.headObj.transform.rotation : Quaternion.identity);
            }
        }

        /// <summary>
        /// Heavy hit: the same accumulate-then-roll pattern as the wall smash, with its own
        /// counter, trauma bonus and chance schedule, plus special values for the second and third
        /// hits when the cap is three.
        /// </summary>
        public void RegisterHeavyHeadHit(EnemyHeadTrack track, Vector3 impactPoint, Vector3 impactDir, string source)
        {
            if (track == null || brokenSticks.Contains(track.stickId)) return;

            float now = Time.unscaledTime;
            if (now < track.slashImmunityUntil) return;
            if ((now - track.lastHitRegisteredTime) < HIT_REGISTER_COOLDOWN) return;
            track.lastHitRegisteredTime = now;

            track.heavyHitCount++;

            int maxHits = Cfg.FastHeavyMaxHits;
            float chunkTrauma = Mathf.Max(Cfg.FastHeavyTraumaBonus, 1.0f / maxHits);
            track.accumulatedTrauma += chunkTrauma;

            float chance;
            // The first hit uses the larger of the first-hit chance and the base. Beyond the
            // special cases, the chance grows by one step per earlier heavy hit, for example 0.3 +
            // 1×0.2 = 0.5 on a second hit.
            if (track.heavyHitCount == 1)
                chance = Mathf.Max(Cfg.FastHeavyChance1, Cfg.FastHeavyBaseChance);
            else if (track.heavyHitCount == 2 && maxHits == 3)
                chance = Mathf.Max(Cfg.FastHeavyChance2, Cfg.FastHeavyBaseChance + Cfg.FastHeavyChanceStep);
            else if (track.heavyHitCount == 3 && maxHits == 3)
                chance = Cfg.FastHeavyChance3;
            else
                chance = Cfg.FastHeavyBaseChance + (track.heavyHitCount - 1) * Cfg.FastHeavyChanceStep;

            if (track.heavyHitCount >= maxHits) chance = 1.0f;
            chance = Mathf.Clamp01(chance);

            bool thresholdMet = track.heavyHitCount >= maxHits;
            bool traumaMet = Cfg.FastCombinedDamage && track.accumulatedTrauma >= TRAUMA_BREAK_THRESHOLD;
            bool chanceMet = (chance > 0.0f && UnityEngine.Random.value <= chance);

            if (thresholdMet || traumaMet || chanceMet)
            {
                BreakEnemyHead(track, impactPoint, impactDir, $"{source} (Сильный удар #{track.heavyHitCount}/{maxHits}, шанс {chance * 100f:F0}%, травма {track.accumulatedTrauma:F2})");
            }
            else
            {
                if (Cfg.FastVerbose) LoggerInstance.Msg($"[HeadBreaker] Сильный удар #{track.heavyHitCount}/{maxHits} выдержан ({source}, шанс был {chance * 100f:F0}%), травма: {track.accumulatedTrauma:F2}/1.00");
                if (Cfg.FastMiniHitGore) SpawnMiniHitGore(impactPoint, track.headObj != null ? track.headObj.transform.rotation : Quaternion.identity);
            }
        }

        /// <summary>
        /// Light hit: adds a random trauma amount and only starts rolling for a break from a
        /// configured hit number on. The hit cap and the trauma total still force a break.
        /// </summary>
        public void RegisterLightHeadHit(EnemyHeadTrack track, Vector3 impactPoint, Vector3 impactDir, string source)
        {
            if (track == null || brokenSticks.Contains(track.stickId)) return;

            float now = Time.unscaledTime;
            if (now < track.slashImmunityUntil) return;
            if ((now - track.lastHitRegisteredTime) < HIT_REGISTER_COOLDOWN) return;
            track.lastHitRegisteredTime = now;

            track.lightHitCount++;

            int maxHits = Cfg.FastLightMaxHits;
            // Random.Range on floats includes both ends, so each light hit adds trauma somewhere
            // between the configured minimum and maximum.
            float randomTrauma = UnityEngine.Random.Range(Cfg.FastLightTraumaMin, Cfg.FastLightTraumaMax);
            track.accumulatedTrauma += randomTrauma;

            float chance = 0.0f;
            // Before the start hit the chance stays 0. For example, with base 0.1, step 0.05 and
            // start 3, hits 1 and 2 cannot break by chance and hit 3 rolls at 0.1 + 2×0.05 = 0.2.
            if (track.lightHitCount >= Cfg.FastLightStartRollHit)
            {
                chance = Cfg.FastLightBaseChance + (track.lightHitCount - 1) * Cfg.FastLightChanceStep;
            }

            if (track.lightHitCount >= maxHits) chance = 1.0f;
            chance = Mathf.Clamp01(chance);

            bool thresholdMet = track.lightHitCount >= maxHits;
            bool traumaMet = Cfg.FastCombinedDamage && track.accumulatedTrauma >= TRAUMA_BREAK_THRESHOLD;
            bool chanceMet = (chance > 0.0f && UnityEngine.Random.value <= chance);

            if (thresholdMet || traumaMet || chanceMet)
            {
                BreakEnemyHead(track, impactPoint, impactDir, $"{source} (Слабый удар #{track.lightHitCount}/{maxHits}, травма {track.accumulatedTrauma:F2})");
            }
            else
            {
                if (Cfg.FastVerbose) LoggerInstance.Msg($"[HeadBreaker] Слабый удар #{track.lightHitCount}/{maxHits} ({source}): накоплено {track.accumulatedTrauma:F2}/1.00");
                if (Cfg.FastMiniHitGore) SpawnMiniHitGore(impactPoint, track.headObj != null ? track.headObj.transform.rotation : Quaternion.identity);
            }
        }

        /// <summary>
        /// Kick: a shorter 0.11 s gap, no slash-immunity check, and trauma of exactly 1/maxHits per
        /// kick. The chance starts at base and adds one step per earlier kick.
        /// </summary>
        public void RegisterKickHeadHit(EnemyHeadTrack track, Vector3 impactPoint, Vector3 impactDir)
        {
            if (!Cfg.FastEnableKick || track == null || brokenSticks.Contains(track.stickId)) return;

            float now = Time.unscaledTime;
            if ((now - track.lastHitRegisteredTime) < 0.11f) return;
            track.lastHitRegisteredTime = now;

            track.kickHitCount++;

            int maxHits = Cfg.FastKickMaxHits;
            float chunkTrauma = 1.0f / maxHits;
            track.accumulatedTrauma += chunkTrauma;

            float chance = Cfg.FastKickBaseChance + (track.kickHitCount - 1) * Cfg.FastKickChanceStep;
            if (track.kickHitCount >= maxHits) chance = 1.0f;
            chance = Mathf.Clamp01(chance);

            bool thresholdMet = track.kickHitCount >= maxHits;
            bool traumaMet = Cfg.FastCombinedDamage && track.accumulatedTrauma >= TRAUMA_BREAK_THRESHOLD;
            bool chanceMet = (chance > 0.0f && UnityEngine.Random.value <= chance);

            if (thresholdMet || traumaMet || chanceMet)
            {
                BreakEnemyHead(track, impactPoint, impactDir, $"KickHeadHit (Пинок #{track.kickHitCount}/{maxHits}, шанс {chance * 100f:F0}%)");
            }
            else
            {
                if (Cfg.FastVerbose) LoggerInstance.Msg($"[HeadBreaker] Пинок по голове #{track.kickHitCount}/{maxHits} выдержан (шанс был {chance * 100f:F0}%), травма: {track.accumulatedTrauma:F2}/1.00");
                if (Cfg.FastMiniHitGore) SpawnMiniHitGore(impactPoint, track.headObj != null ? track.headObj.transform.rotation : Quaternion.identity);
            }
        }

        /// <summary>
        /// Finds the game types by short name in any loaded assembly and patches the methods
        /// matched by name and parameter count. A missing type or method just leaves that patch
        /// out.
        /// </summary>
        private static void PatchCombatMethods(HarmonyLib.Harmony harmony)
        {
            Type stickType = FindType("StickHealth");
            Type bridgeType = FindType("ColliderBridge");

            if (stickType != null)
            {
                // Start is preferred, with Awake as the fallback, so tracks get created as enemies
                // come into being.
                MethodInfo startMethod = FindMethod(stickType, "Start", 0, 0) ?? FindMethod(stickType, "Awake", 0, 0);
                if (startMethod != null)
                    harmony.Patch(startMethod, postfix: new HarmonyLib.HarmonyMethod(typeof(Core), nameof(StickHealthStartPostfix)));

                MethodInfo hitMethod = FindMethod(stickType, "HitDetected", 5, 5);
                if (hitMethod != null)
                    harmony.Patch(hitMethod, postfix: new HarmonyLib.HarmonyMethod(typeof(Core), nameof(HitDetectedPostfix)));
            }

            if (bridgeType != null)
            {
                MethodInfo slashMethod = FindMethod(bridgeType, "ColBridgeSlashed", 6, 7);
                if (slashMethod != null)
                    harmony.Patch(slashMethod, prefix: new HarmonyLib.HarmonyMethod(typeof(Core), nameof(ColBridgeSlashedPrefix)));

                MethodInfo kickMethod = FindMethod(bridgeType, "KickedByPlayer", 3, 3);
                if (kickMethod != null)
                    harmony.Patch(kickMethod, postfix: new HarmonyLib.HarmonyMethod(typeof(Core), nameof(KickedByPlayerPostfix)));
            }
        }

        /// <summary>
        /// Creates a track for each enemy as it starts. It does not check whether the mod is
        /// enabled, so tracks exist even while detection is off.
        /// </summary>
        public static void StickHealthStartPostfix(object __instance)
        {
            try
            {
                if (Instance == null || __instance == null) return;
                StickHealth health = __instance as StickHealth;
                if (health != null) Instance.GetOrCreateTrack(health);
            }
            catch { }
        }

        /// <summary>
        /// Runs before the game handles a slash on an enemy part and gives that enemy's head slash
        /// immunity. Blunt checks in the same moment then ignore it.
        /// </summary>
        public static void ColBridgeSlashedPrefix(object __instance)
        {
            try
            {
                if (!Cfg.FastEnabled || Instance == null || __instance == null) return;
                ColliderBridge bridge = __instance as ColliderBridge;
                if (bridge == null) return;

                // The StickHealth is searched upward from the hit part, so a slash anywhere on the
                // body protects the head.
                StickHealth health = bridge.GetComponentInParent<StickHealth>();
                if (health == null) return;

                EnemyHeadTrack track = Instance.GetOrCreateTrack(health);
                if (track != null)
                {
                    track.slashImmunityUntil = Time.unscaledTime + SLASH_IMMUNITY_DURATION;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reacts to the game's own hit callback on an enemy. It filters out sharp, bullet and
        /// non-head hits, finds out what struck, resolves an impact speed, and routes to the
        /// headbutt, wall, fist, blunt or grip registration. Every failure is swallowed, so the
        /// game's callback is never disturbed.
        /// </summary>
        public static void HitDetectedPostfix(object __instance, object[] __args)
        {
            try
            {
                if (!Cfg.FastEnabled || Instance == null || __instance == null || __args == null) return;
                StickHealth stickHealth = __instance as StickHealth;
                if (stickHealth == null) return;

                int stickId = stickHealth.GetInstanceID();
                if (brokenSticks.Contains(stickId)) return;

                // Arguments are read by position: 0 is damage, 1 the collision, 3 a hit-type value
                // turned into text, and 4 contact data. IsHeadHitFast also scans all of them.
                float damage = __args.Length > 0 ? ToFloat(__args[0]) : 0.0f;
                object collisionObj = __args.Length > 1 ? __args[1] : null;
                object typeObj = __args.Length > 3 ? __args[3] : null;
                object contactObj = __args.Length > 4 ? __args[4] : null;

                string typeStr = typeObj != null ? typeObj.ToString() : "";

                EnemyHeadTrack track = Instance.GetOrCreateTrack(stickHealth);
                if (track == null || track.headObj == null) return;

                float now = Time.unscaledTime;

                // Any hit type whose text contains a slash, cut or pierce word grants immunity
                // instead of counting.
                bool isSlashOrPierce = typeStr.Contains("Slash") || typeStr.Contains("Sharp") || typeStr.Contains("Stab") || typeStr.Contains("Cut") || typeStr.Contains("Pierce");
                if (isSlashOrPierce)
                {
                    track.slashImmunityUntil = now + SLASH_IMMUNITY_DURATION;
                    return;
                }

                // Bullet and dismember hits are ignored and grant no immunity.
                if (typeStr.Contains("Bullet") || typeStr.Contains("Dismember")) return;
                if (now < track.slashImmunityUntil) return;
                if ((now - track.lastHitRegisteredTime) < HIT_REGISTER_COOLDOWN) return;

                Vector3 rv = Vector3.zero;
                Collider other = null;
                Vector3 contactPoint = Vector3.zero;
                bool hasUsableContactPoint = false;

                // A real Collision gives the relative velocity, the other collider and the first
                // contact point. Other objects only get the relative velocity, read through
                // reflection.
                Collision collision = collisionObj as Collision;
                if (collision != null)
                {
                    rv = collision.relativeVelocity;
                    other = collision.collider;
                    try
                    {
                        if (collision.contactCount > 0)
                        {
                            contactPoint = collision.GetContact(0).point;
                            hasUsableContactPoint = contactPoint.sqrMagnitude > 0.0001f;
                        }
                    }
                    catch { }
                }
                else
                {
                    TryGetVector3Member(collisionObj, "relativeVelocity", out rv);
                }

                int otherColId = other != null ? other.GetInstanceID() : 0;
                // A collision with the enemy's own collider, such as a limb hitting its own head,
                // is ignored.
                if (other != null && track.enemyColliderIds != null && track.enemyColliderIds.Contains(otherColId)) return;

                Vector3 contactPointExtracted, contactNormal;
                bool contactInfoExtracted = TryGetContactInfo(contactObj, out contactPointExtracted, out contactNormal);

                // When the contact argument has no point, the collision's first contact fills in.
                // A point within about 1 cm of the world origin counts as unusable.
                if (!contactInfoExtracted && hasUsableContactPoint)
                {
                    contactPointExtracted = contactPoint;
                    contactInfoExtracted = true;
                }

                // Hits elsewhere on the body end here.
                if (!IsHeadHitFast(track, __args, other, contactPointExtracted, contactInfoExtracted)) return;

                // A sharp non-player collider gives immunity even when the hit type did not name a
                // slash.
                if (other != null && !playerColliderIds.Contains(otherColId))
                {
                    if (Instance.IsSharpBladeColliderCached(other, otherColId))
                    {
                        track.slashImmunityUntil = now + SLASH_IMMUNITY_DURATION;
                        return;
                    }
                }

                Vector3 headCenter = track.headObj.transform.position;
                Vector3 impactPoint = contactInfoExtracted ? contactPointExtracted : headCenter;
                // Direction prefers the relative velocity, then the contact normal, then the
                // faster hand's direction.
                Vector3 impactDir = rv.sqrMagnitude > 0.01f ? rv.normalized : (contactNormal.sqrMagnitude > 0.01f ? contactNormal : Instance.GetDominantHandDirection());

                float relativeSpeedMag = rv.magnitude;
                // The resolved speed is the larger of the collision speed and the speed of any
                // hand within 1.15 m of the head.
                float nearestHandSpeed = Instance.GetNearestHandSpeed(headCenter, 1.15f);
                float resolvedSpeed = Mathf.Max(relativeSpeedMag, nearestHandSpeed);

                // The change from the recent peak velocity is included so a stop spread over
                // several steps still counts.
                float trackedDelta = Mathf.Max(track.lastDeltaSpeed, (track.currentVelocity - track.recentPeakHeadVel).magnitude);

                // A hit by the player's head counts as a headbutt when the collision speed or the
                // gap between head velocities reaches the minimum.
                if (other != null && playerHeadColliderIds.Contains(otherColId))
                {
                    if (!Cfg.FastEnableHeadbutt) return;
                    float headbuttSpeed = Mathf.Max(relativeSpeedMag, (Instance.playerHeadVelocity - track.prevVelocity).magnitude);
                    if (headbuttSpeed >= Cfg.FastHeadbuttMinSpeed)
                    {
                        track.inHeadbuttContact = true;
                        Instance.RegisterLightHeadHit(track, impactPoint, impactDir, "HitDetected_PlayerHeadbutt");
                    }
                    return;
                }

                // Player and enemy colliders get no classification here. Player fists are matched
                // by ID below.
                CachedColliderInfo info = (other != null && !playerColliderIds.Contains(otherColId)) ? Instance.GetOrBuildColliderInfo(other, otherColId) : null;
                if (info != null && info.isStaticWallSurface)
                {
                    if (!Cfg.FastEnableWallSmash) return;
                    Vector3 closest = other.ClosestPoint(headCenter);
                    // Allows 25% more distance than the physics poll before rejecting the wall.
                    if (Vector3.Distance(closest, headCenter) > Cfg.FastWallContactRadius * 1.25f) return;

                    bool lockedOrRecentlyGrabbed = track.isGrabbedByPlayer || (now - track.lastGrabbedTime) <= GRAB_MEMORY_DURATION;
                    float lockedWallSpeed = Mathf.Max(relativeSpeedMag, track.recentPeakHeadSpeed);
                    if (lockedOrRecentlyGrabbed) lockedWallSpeed = Mathf.Max(lockedWallSpeed, Instance.GetGrabbingHandSpeedForTrack(track) * 0.85f);

                    if (lockedOrRecentlyGrabbed)
                    {
                        // A locked head passes on deceleration or on a collision speed already at
                        // the grab minimum. A free head passes on deceleration or on damage of at
                        // least 28.8.
                        if (lockedWallSpeed >= Cfg.FastWallGrabMinSpeed && (trackedDelta >= Cfg.FastWallGrabMinDelta || relativeSpeedMag >= Cfg.FastWallGrabMinSpeed))
                        {
                            Instance.RegisterWallSmashHit(track, impactPoint, impactDir, lockedWallSpeed, "HitDetected_StaticWallSmash");
                        }
                    }
                    else
                    {
                        if (lockedWallSpeed >= Cfg.FastWallFreeMinSpeed && (trackedDelta >= Cfg.FastWallFreeMinDelta || damage >= HIT_DETECTED_HEAVY_DAMAGE * 1.2f))
                        {
                            Instance.RegisterWallSmashHit(track, impactPoint, impactDir, lockedWallSpeed, "HitDetected_StaticWallFree");
                        }
                    }
                    return;
                }

                bool isLeftFist = other != null && leftHandColliderIds.Contains(otherColId);
                bool isRightFist = other != null && rightHandColliderIds.Contains(otherColId);
                // A hit type containing "Hand" counts as a fist even when the collider is not one
                // of the known hand colliders.
                if (typeStr.Contains("Hand") || isLeftFist || isRightFist)
                {
                    if (!Cfg.FastEnableFist) return;
                    // A hand that grabs anything, or that holds this head, cannot punch it.
                    if ((isLeftFist && track.isGrabbedByLeft) || (isLeftFist && Instance.leftIsGrabbing)) return;
                    if ((isRightFist && track.isGrabbedByRight) || (isRightFist && Instance.rightIsGrabbing)) return;

                    // For an unidentified hand hit on a held head, a free hand must be within 0.35
                    // m, and its speed replaces the resolved speed.
                    if (!isLeftFist && !isRightFist && track.isGrabbedByPlayer)
                    {
                        float freeHandSpeed;
                        if (!Instance.HasFreePunchingHandNearHead(track, headCenter, out freeHandSpeed)) return;
                        resolvedSpeed = freeHandSpeed;
                    }

                    if ((isLeftFist && Instance.leftHoldingSharp) || (isRightFist && Instance.rightHoldingSharp)) return;

                    if (resolvedSpeed >= Cfg.FastLightMinSpeed)
                    {
                        Instance.RegisterLightHeadHit(track, impactPoint, impactDir, "HitDetected_Fist");
                    }
                    return;
                }

                // Weapon routing works like the physics poll, but game damage can stand in for
                // speed: at least 24 counts as heavy and at least 3 counts as light.
                if (info != null)
                {
                    Rigidbody weaponRb;
                    bool isHeldOrKinematicBlunt;
                    if (Instance.IsBluntWeaponOrPropCached(other, info, out weaponRb, out isHeldOrKinematicBlunt))
                    {
                        if (!isHeldOrKinematicBlunt && !Cfg.FastEnableThrownObject) return;
                        if (weaponRb != null)
                        {
                            try
                            {
                                float colSpeed = weaponRb.GetPointVelocity(headCenter).magnitude;
                                if (colSpeed > resolvedSpeed) resolvedSpeed = colSpeed;
                            }
                            catch { }
                        }

                        float heavyThreshold = isHeldOrKinematicBlunt ? Cfg.FastHeavyMinSpeed : Cfg.FastThrownHeavySpeed;
                        if (resolvedSpeed >= heavyThreshold || damage >= HIT_DETECTED_HEAVY_DAMAGE)
                        {
                            if (!isHeldOrKinematicBlunt || Cfg.FastEnableHeavyWeapon)
                            {
                                Instance.RegisterHeavyHeadHit(track, impactPoint, impactDir, isHeldOrKinematicBlunt ? "HitDetected_BluntHeavy" : "HitDetected_ThrownObject");
                            }
                        }
                        else if (isHeldOrKinematicBlunt && Cfg.FastEnableLightWeapon && (resolvedSpeed >= Cfg.FastLightMinSpeed || damage >= 3.0f))
                        {
                            Instance.RegisterLightHeadHit(track, impactPoint, impactDir, "HitDetected_BluntLight");
                        }
                        return;
                    }
                    else if (Cfg.FastEnableButtstockGrip && Instance.IsButtstockOrGripCached(other, info, out weaponRb))
                    {
                        if (resolvedSpeed >= Cfg.FastLightMinSpeed)
                        {
                            Instance.RegisterLightHeadHit(track, impactPoint, impactDir, "HitDetected_ButtstockOrGrip");
                        }
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Kick patch: argument 1 is read as the kicking position and argument 2 as its forward
        /// direction. The kick counts when it landed on a head, jaw or "Neck" part, or when its
        /// position is close enough to the head.
        /// </summary>
        public static void KickedByPlayerPostfix(object __instance, object[] __args)
        {
            try
            {
                if (!Cfg.FastEnabled || !Cfg.FastEnableKick || Instance == null || __instance == null || __args == null || __args.Length < 3) return;
                ColliderBridge bridge = __instance as ColliderBridge;
                if (bridge == null || bridge.gameObject == null) return;

                StickHealth stickHealth = bridge.GetComponentInParent<StickHealth>();
                if (stickHealth == null || brokenSticks.Contains(stickHealth.GetInstanceID())) return;

                EnemyHeadTrack track = Instance.GetOrCreateTrack(stickHealth);
                if (track == null || track.headObj == null) return;

                Vector3 wepPos = ToVector3(__args[1]);
                Vector3 forward = ToVector3(__args[2]);

                bool isHeadPart = IsHeadOrJawBridge(bridge) || bridge.gameObject.name == "Neck";
                bool distanceMatch = wepPos.sqrMagnitude > 0.0001f && Vector3.Distance(wepPos, track.headObj.transform.position) <= Cfg.FastKickMaxDist;

                if (!isHeadPart && !distanceMatch) return;

                // Without a usable forward vector, the direction runs from the rig to the head. A
                // zero position falls back to the head's position for the impact point.
                Vector3 impactDir = forward.sqrMagnitude > 0.01f ? forward.normalized : (track.headObj.transform.position - (Instance.playerRig != null ? Instance.playerRig.position : Vector3.zero)).normalized;
                Instance.RegisterKickHeadHit(track, wepPos.sqrMagnitude > 0.0001f ? wepPos : track.headObj.transform.position, impactDir);
            }
            catch { }
        }

        /// <summary>
        /// Destroys the head once per enemy, because a false result from the set's Add means it is
        /// already broken. The head's position and rotation are captured first, since the fracture
        /// and dismember change or remove that object.
        /// </summary>
        public void BreakEnemyHead(EnemyHeadTrack track, Vector3 impactPoint, Vector3 impactDir, string reason)
        {
            if (track == null || track.stickHealth == null || track.headObj == null) return;

            if (!brokenSticks.Add(track.stickId)) return;

            GameObject headSnapshot = track.headObj;
            Vector3 headCenter = headSnapshot.transform.position;
            Quaternion headRotation = headSnapshot.transform.rotation;

            if (Cfg.FastVerbose) LoggerInstance.Msg("[HeadBreaker] ГОЛОВА РАЗДРОБЛЕНА! Причина: " + reason);

            // Order: fracture the mesh, then optionally the jaw, then the fatal dismember call,
            // then gore and sound. The scatter coroutine pushes the resulting pieces.
            FractureHeadPart(headSnapshot);
            if (Cfg.FastFractureJaw && track.jawObj != null) FractureHeadPart(track.jawObj);
            ApplyFatalHeadDismember(track.stickHealth, track.headBridge, headSnapshot);

            if (Cfg.FastGoreParticles)
                SpawnHeadBreakGore(headCenter, headRotation);

            PlayWav(headBreakSoundPath);

            // A near-zero direction becomes world up, so the scatter always has a defined push
            // direction.
            if (impactDir.sqrMagnitude < 0.001f) impactDir = Vector3.up;
            impactDir.Normalize();
            MelonCoroutines.Start(ScatterHeadChunksRoutine(headCenter, impactPoint, impactDir));
        }

        /// <summary>
        /// Looks for the slice component on the part, then in its children, then in its parents. It
        /// fractures only when the component found sits on an object named Head or Jaw, so a parent
        /// belonging to another part is never triggered.
        /// </summary>
        private void FractureHeadPart(GameObject partObj)
        {
            if (partObj == null) return;
            try
            {
                SliceOnInputCustom sliceInput = partObj.GetComponent<SliceOnInputCustom>();
                if (sliceInput == null) sliceInput = partObj.GetComponentInChildren<SliceOnInputCustom>();
                if (sliceInput == null) sliceInput = partObj.GetComponentInParent<SliceOnInputCustom>();
                if (sliceInput != null && sliceInput.gameObject != null)
                {
                    string name = sliceInput.gameObject.name;
                    if (name == "Head" || name == "Jaw") sliceInput.ForceFracture();
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends the game's dismember event for the head with crush damage. The region comes from
        /// the head's bridge when it has one, otherwise "head".
        /// </summary>
        private void ApplyFatalHeadDismember(StickHealth stickHealth, ColliderBridge headBridge, GameObject headObj)
        {
            if (stickHealth == null) return;
            try
            {
                if (headBridge == null && headObj != null)
                    headBridge = headObj.GetComponent<ColliderBridge>();

                string region = "head";
                if (headBridge != null)
                {
                    try
                    {
                        string actualRegion = headBridge.damageRegion;
                        if (!string.IsNullOrEmpty(actualRegion)) region = actualRegion;
                    }
                    catch { }
                }

                stickHealth.DismemberDetected(HEAD_CRUSH_DAMAGE, StickHealth.DamageType.Fire, region, headBridge);
            }
            catch { }
        }

        /// <summary>
        /// Scatters on this frame and on each of the next two frames, so rigidbodies present in any
        /// of them get pushed. A body can be pushed more than once because each pass keeps its own
        /// processed set.
        /// </summary>
        private IEnumerator ScatterHeadChunksRoutine(Vector3 headCenter, Vector3 impactPoint, Vector3 impactDir)
        {
            ScatterChunksOnce(headCenter, impactPoint, impactDir);
            yield return null;
            ScatterChunksOnce(headCenter, impactPoint, impactDir);
            yield return null;
            ScatterChunksOnce(headCenter, impactPoint, impactDir);
        }

        /// <summary>
        /// Pushes loose pieces near the broken head outward and along the hit. Player colliders,
        /// kinematic bodies and bodies not named like head parts or chunks are skipped.
        /// </summary>
        private void ScatterChunksOnce(Vector3 headCenter, Vector3 impactPoint, Vector3 impactDir)
        {
            try
            {
                Collider[] scatterCols = Physics.OverlapSphere(headCenter, CHUNK_SCATTER_RADIUS);
                if (scatterCols == null) return;

                // Several colliders can share one rigidbody. This set keeps each body to one push
                // per pass.
                HashSet<int> processed = new HashSet<int>();
                for (int i = 0; i < scatterCols.Length; i++)
                {
                    Collider col = scatterCols[i];
                    if (col == null || col.gameObject == null) continue;
                    if (playerColliderIds.Contains(col.GetInstanceID())) continue;

                    Rigidbody rb = col.GetComponent<Rigidbody>();
                    if (rb == null) rb = col.GetComponentInParent<Rigidbody>();

                    if (rb == null || rb.isKinematic || !processed.Add(rb.GetInstanceID())) continue;

                    string name = rb.gameObject.name;
                    Transform parentTr = rb.transform.parent;

                    // A body counts as a chunk if its own name or its parent's name contains
                    // Chunk, Head, Jaw or Chunks.
                    bool isChunk = name.Contains("Chunk") || name.Contains("Head") || name.Contains("Jaw") ||
                                   (parentTr != null && (parentTr.name.Contains("Head") || parentTr.name.Contains("Jaw") || parentTr.name.Contains("Chunks")));
                    if (!isChunk) continue;

                    // A random direction is used when the body sits exactly on the impact point.
                    Vector3 radialDir = rb.worldCenterOfMass - impactPoint;
                    if (radialDir.sqrMagnitude < 0.001f) radialDir = UnityEngine.Random.onUnitSphere;
                    radialDir.Normalize();

                    // Mixing weights: 0.55 along the hit, 0.45 outward from the impact point and
                    // 0.20 upward, normalized. The push is then 3–7 m/s of instant velocity change.
                    Vector3 combinedScatterDir = (impactDir * 0.55f + radialDir * 0.45f + Vector3.up * 0.20f).normalized;
                    rb.AddForce(combinedScatterDir * UnityEngine.Random.Range(CHUNK_SCATTER_FORCE_MIN, CHUNK_SCATTER_FORCE_MAX), ForceMode.VelocityChange);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the game's own blood and flesh particle objects, found by exact name, into hidden
        /// clones that survive scene loads. The searched flag is set first, so a failed search does
        /// not repeat on every maintenance pass.
        /// </summary>
        private void SaveBloodPrefabs()
        {
            bloodPrefabsSearched = true;
            try
            {
                ParticleSystem[] systems = UnityEngine.Object.FindObjectsOfType<ParticleSystem>();
                if (systems == null) return;

                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem ps = systems[i];
                    if (ps == null || ps.gameObject == null) continue;

                    string name = ps.gameObject.name;
                    // A saved clone is never replaced, so later scenes only fill whichever clone
                    // is still missing.
                    if (savedBloodPrefab == null && name == "SplashConfetti")
                    {
                        GameObject clone = UnityEngine.Object.Instantiate(ps.gameObject);
                        clone.name = "HeadBreaker_SavedBlood";
                        clone.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(clone);
                        savedBloodPrefab = clone;
                    }
                    else if (savedFleshPrefab == null && name == "FleshChunkEmitter")
                    {
                        GameObject clone = UnityEngine.Object.Instantiate(ps.gameObject);
                        clone.name = "HeadBreaker_SavedFlesh";
                        clone.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(clone);
                        savedFleshPrefab = clone;
                    }

                    if (savedBloodPrefab != null && savedFleshPrefab != null) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// A small blood puff within 3 cm of the hit for hits the head survived. It does nothing
        /// until a blood clone exists.
        /// </summary>
        private void SpawnMiniHitGore(Vector3 pos, Quaternion rot)
        {
            if (savedBloodPrefab != null) SpawnParticleClone(savedBloodPrefab, pos + UnityEngine.Random.insideUnitSphere * 0.03f, rot);
        }

        /// <summary>
        /// A break produces three blood and two flesh bursts, each jittered up to 6 cm.
        /// </summary>
        private void SpawnHeadBreakGore(Vector3 pos, Quaternion rot)
        {
            if (savedBloodPrefab != null)
            {
                for (int i = 0; i < 3; i++)
                    SpawnParticleClone(savedBloodPrefab, pos + UnityEngine.Random.insideUnitSphere * 0.06f, rot);
            }
            if (savedFleshPrefab != null)
            {
                for (int i = 0; i < 2; i++)
                    SpawnParticleClone(savedFleshPrefab, pos + UnityEngine.Random.insideUnitSphere * 0.06f, rot);
            }
        }

        /// <summary>
        /// Copies a saved clone at the position, detaches it, puts it on layer 20, activates and
        /// plays it, and destroys it after 2 s.
        /// </summary>
        private void SpawnParticleClone(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            if (prefab == null) return;
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(prefab, pos, rot);
                clone.transform.SetParent(null);
                clone.layer = 20;
                clone.SetActive(true);

                ParticleSystem ps = clone.GetComponent<ParticleSystem>();
                if (ps != null) ps.Play();

                UnityEngine.Object.Destroy(clone, 2.0f);
            }
            catch { }
        }

        /// <summary>
        /// Expects an already lowercased name. Exact handle-part names or any name containing
        /// "stock" count.
        /// </summary>
        public bool IsHandleOrGripPartName(string lowerName)
        {
            return lowerName == "handle" || lowerName == "grip" || lowerName == "pommel" || lowerName == "guard" ||
                   lowerName == "handguard" || lowerName == "grab" || lowerName.Contains("stock") || lowerName.Contains("buttstock");
        }

        private bool IsSharpBladeColliderCached(Collider col, int colId)
        {
            CachedColliderInfo info = GetOrBuildColliderInfo(col, colId);
            return info != null && info.isSharpBlade;
        }

        /// <summary>
        /// Classifies a collider once and caches the result. Sharp wins over blunt, blunt over
        /// firearm, and any weapon over wall. Colliders under a StickHealth are cached as null so
        /// they are treated as enemy parts.
        /// </summary>
        private CachedColliderInfo GetOrBuildColliderInfo(Collider col, int colId)
        {
            CachedColliderInfo cached;
            if (colliderCache.TryGetValue(colId, out cached)) return cached;
            if (col == null || col.gameObject == null) return null;

            if (col.GetComponentInParent<StickHealth>() != null)
            {
                colliderCache[colId] = null;
                return null;
            }

            // The root is the rigidbody's object when there is one, otherwise the top of the
            // transform hierarchy. Root names feed all the keyword checks.
            Rigidbody attachedRb = col.attachedRigidbody;
            if (attachedRb == null) attachedRb = col.GetComponentInParent<Rigidbody>();
            GameObject rootObj = (attachedRb != null) ? attachedRb.gameObject : col.transform.root.gameObject;

            string colName = col.gameObject.name.ToLowerInvariant();
            string rootName = rootObj.name.ToLowerInvariant();
            bool isHandlePartName = IsHandleOrGripPartName(colName);

            // The blunt force component is searched upward from the collider, then on the root,
            // then anywhere under the root including inactive children. It counts only if enabled.
            BluntForceManager bfm = col.GetComponentInParent<BluntForceManager>();
            if (bfm == null) bfm = rootObj.GetComponent<BluntForceManager>();
            if (bfm == null) bfm = rootObj.GetComponentInChildren<BluntForceManager>(true);
            bool isNativeBlunt = bfm != null && bfm.enabled;

            bool isNamedBlunt = false;
            for (int i = 0; i < BLUNT_WEAPON_KEYWORDS.Length; i++)
            {
                string kw = BLUNT_WEAPON_KEYWORDS[i];
                if (rootName.Contains(kw) || colName.Contains(kw))
                {
                    isNamedBlunt = true;
                    break;
                }
            }

            bool isPureSharpName = false;
            for (int i = 0; i < PURE_SHARP_BLADE_KEYWORDS.Length; i++)
            {
                string kw = PURE_SHARP_BLADE_KEYWORDS[i];
                if (colName.Contains(kw) || rootName.Contains(kw))
                {
                    isPureSharpName = true;
                    break;
                }
            }

            ChainsawManager chainsaw = col.GetComponentInParent<ChainsawManager>() ?? rootObj.GetComponent<ChainsawManager>();
            bool isChainsaw = chainsaw != null && chainsaw.enabled;

            SharpWeaponManager sharpManager = col.GetComponentInParent<SharpWeaponManager>() ?? rootObj.GetComponent<SharpWeaponManager>();
            bool hasSharpManager = sharpManager != null && sharpManager.enabled;

            // Handle-named parts and keyword-blunt items can never be sharp. A chainsaw or a sharp
            // keyword makes the item sharp. A sharp manager alone counts only when no enabled
            // blunt manager is present.
            bool isSharpBlade = false;
            if (!isHandlePartName && !isNamedBlunt)
            {
                if (isChainsaw || isPureSharpName) isSharpBlade = true;
                else if (hasSharpManager && !isNativeBlunt) isSharpBlade = true;
            }

            // Blunt means not sharp and either having a blunt manager or matching a blunt keyword.
            bool isBluntWeapon = !isSharpBlade && (isNativeBlunt || isNamedBlunt);

            bool isFirearmOrGripPart = false;
            if (!isSharpBlade && !isBluntWeapon)
            {
                // Handle-named colliders become grip parts without a keyword check. For example, a
                // sword's "handle" is a grip, not a blade.
                if (isHandlePartName)
                {
                    isFirearmOrGripPart = true;
                }
                else
                {
                    for (int i = 0; i < FIREARM_BUTTSTOCK_KEYWORDS.Length; i++)
                    {
                        string kw = FIREARM_BUTTSTOCK_KEYWORDS[i];
                        if (colName.Contains(kw) || rootName.Contains(kw))
                        {
                            isFirearmOrGripPart = true;
                            break;
                        }
                    }
                }
            }

            HVRGrabbable grabbable = col.GetComponentInParent<HVRGrabbable>();
            if (grabbable == null && rootObj != null) grabbable = rootObj.GetComponentInChildren<HVRGrabbable>(true);

            // Walls are colliders without a rigidbody, or kinematic ones whose grabbable is
            // missing or stationary. Weapons, dynamic bodies and roots whose name starts with
            // "mahito" are never walls.
            bool isDynamicBody = attachedRb != null && !attachedRb.isKinematic;
            bool isStaticWallSurface = false;
            if (!isDynamicBody && !isSharpBlade && !isBluntWeapon && !isFirearmOrGripPart && !rootName.StartsWith("mahito"))
            {
                if (attachedRb == null)
                {
                    isStaticWallSurface = true;
                }
                else if (attachedRb.isKinematic)
                {
                    if (isWallClimbActive)
                    {
                        if (grabbable == null || grabbable.Stationary) isStaticWallSurface = true;
                    }
                    else
                    {
                        if (grabbable == null || grabbable.Stationary) isStaticWallSurface = true;
                    }
                }
            }

            var built = new CachedColliderInfo
            {
                isSharpBlade = isSharpBlade,
                isFirearmOrGripPart = isFirearmOrGripPart,
                hasBluntForceManager = isNativeBlunt,
                isNamedBlunt = isNamedBlunt,
                isStaticWallSurface = isStaticWallSurface,
                isDynamicBody = isDynamicBody,
                attachedRb = attachedRb,
                rootObj = rootObj,
                grabbable = grabbable
            };

            colliderCache[colId] = built;
            return built;
        }

        /// <summary>
        /// Reports whether the collider is a blunt weapon or prop and whether it is held or
        /// kinematic. Keyword or manager blunts always qualify. A plain dynamic grabbable qualifies
        /// when held and moving at least at the light speed, or when loose and moving at
        /// thrown-heavy speed.
        /// </summary>
        private bool IsBluntWeaponOrPropCached(Collider col, CachedColliderInfo info, out Rigidbody weaponRb, out bool isHeldOrKinematicBlunt)
        {
            weaponRb = info.attachedRb;
            isHeldOrKinematicBlunt = false;

            if (info.isSharpBlade || info.isStaticWallSurface) return false;

            if (info.hasBluntForceManager || info.isNamedBlunt)
            {
                // A blunt with no rigidbody or a kinematic one counts as held, as does one the
                // player holds or one within 1.25 m of a grabbing hand.
                isHeldOrKinematicBlunt = (weaponRb == null || weaponRb.isKinematic) || IsWeaponHeldByPlayer(info, col.transform.position, 1.25f);
                return true;
            }

            if (!info.isFirearmOrGripPart && info.isDynamicBody && info.grabbable != null && !info.grabbable.Stationary)
            {
                if (IsDirectlyGrabbedByHand(info) && weaponRb.velocity.magnitude >= Cfg.FastLightMinSpeed)
                {
                    isHeldOrKinematicBlunt = true;
                    return true;
                }

                if (weaponRb.velocity.magnitude >= Cfg.FastThrownHeavySpeed)
                {
                    isHeldOrKinematicBlunt = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Grip parts only count as buttstock hits while the player holds them or a grabbing hand
        /// is within 0.85 m.
        /// </summary>
        private bool IsButtstockOrGripCached(Collider col, CachedColliderInfo info, out Rigidbody itemRb)
        {
            itemRb = info.attachedRb;
            if (info.isSharpBlade || info.hasBluntForceManager || info.isNamedBlunt || info.isStaticWallSurface) return false;
            if (!info.isFirearmOrGripPart) return false;

            return IsWeaponHeldByPlayer(info, col.transform.position, 0.85f);
        }

        /// <summary>
        /// Matches a grabbable first by its native pointer and then by its root transform against
        /// each grabbing hand. Hands holding a wall and stationary grabbables never match.
        /// </summary>
        private bool IsDirectlyGrabbedByHand(CachedColliderInfo info)
        {
            if (!leftIsGrabbing && !rightIsGrabbing) return false;

            if (info.grabbable != null)
            {
                if (info.grabbable.Stationary) return false;
                IntPtr ptr = info.grabbable.Pointer;
                if ((leftIsGrabbing && !leftHoldingWall && leftGrabbedPtr == ptr) ||
                    (rightIsGrabbing && !rightHoldingWall && rightGrabbedPtr == ptr)) return true;
            }

            if (info.rootObj != null)
            {
                Transform rootTr = info.rootObj.transform;
                if ((leftIsGrabbing && !leftHoldingWall && leftGrabbedRoot == rootTr) ||
                    (rightIsGrabbing && !rightHoldingWall && rightGrabbedRoot == rootTr)) return true;
            }

            return false;
        }

        /// <summary>
        /// Held means directly grabbed, or a grabbing hand not on a wall within maxDist of the item
        /// root or of the collider.
        /// </summary>
        private bool IsWeaponHeldByPlayer(CachedColliderInfo info, Vector3 colPos, float maxDist)
        {
            if (IsDirectlyGrabbedByHand(info)) return true;
            if (!leftIsGrabbing && !rightIsGrabbing) return false;

            if (info.rootObj != null && IsNearWeaponGrabbingHand(info.rootObj.transform.position, maxDist)) return true;
            return IsNearWeaponGrabbingHand(colPos, maxDist);
        }

        /// <summary>
        /// Uses the speed of the hand holding the item root when there is one. Otherwise it falls
        /// back to the fastest hand near the point.
        /// </summary>
        private float GetWeaponHandSpeed(CachedColliderInfo info, Vector3 fallbackPos, float maxDist)
        {
            if (info != null && info.rootObj != null)
            {
                Transform rootTr = info.rootObj.transform;
                if (leftIsGrabbing && !leftHoldingWall && leftGrabbedRoot == rootTr) return leftHandVelocity.magnitude;
                if (rightIsGrabbing && !rightHoldingWall && rightGrabbedRoot == rootTr) return rightHandVelocity.magnitude;
            }
            return GetNearestHandSpeed(fallbackPos, maxDist);
        }

        /// <summary>
        /// Returns the speed of the faster free hand within 0.35 m of the head. Free means not
        /// grabbing, not holding this head and not holding a sharp item. The result is true only if
        /// that speed reaches the light minimum.
        /// </summary>
        private bool HasFreePunchingHandNearHead(EnemyHeadTrack track, Vector3 headPos, out float freeHandSpeed)
        {
            freeHandSpeed = 0.0f;
            float maxDistSqr = 0.35f * 0.35f;

            if (leftHand != null && !track.isGrabbedByLeft && !leftIsGrabbing && !leftHoldingSharp)
            {
                if ((leftHandPos - headPos).sqrMagnitude <= maxDistSqr)
                    freeHandSpeed = Mathf.Max(freeHandSpeed, leftHandVelocity.magnitude);
            }

            if (rightHand != null && !track.isGrabbedByRight && !rightIsGrabbing && !rightHoldingSharp)
            {
                if ((rightHandPos - headPos).sqrMagnitude <= maxDistSqr)
                    freeHandSpeed = Mathf.Max(freeHandSpeed, rightHandVelocity.magnitude);
            }

            return freeHandSpeed >= Cfg.FastLightMinSpeed;
        }

        /// <summary>
        /// Creates tracks for enemies that already existed before the start patch could see them.
        /// It skips broken and already tracked enemies.
        /// </summary>
        private void ScanEnemies()
        {
            try
            {
                StickHealth[] allSticks = UnityEngine.Object.FindObjectsOfType<StickHealth>();
                if (allSticks == null) return;
                for (int i = 0; i < allSticks.Length; i++)
                {
                    StickHealth stick = allSticks[i];
                    if (stick == null) continue;
                    int stickId = stick.GetInstanceID();
                    if (!brokenSticks.Contains(stickId) && !trackedHeads.ContainsKey(stickId))
                        GetOrCreateTrack(stick);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached track while its head still exists. Otherwise it builds one from the
        /// enemy hierarchy, or returns null when no "Head" transform with a rigidbody is found.
        /// </summary>
        public EnemyHeadTrack GetOrCreateTrack(StickHealth stick)
        {
            if (stick == null) return null;
            int stickId = stick.GetInstanceID();
            EnemyHeadTrack existing;
            if (trackedHeads.TryGetValue(stickId, out existing) && existing != null && existing.headObj != null)
                return existing;

            Transform root = stick.transform.root;
            Transform[] transforms = stick.GetComponentsInChildren<Transform>(true);
            if (transforms == null) return null;

            GameObject headObj = null;
            GameObject jawObj = null;

            for (int i = 0; i < transforms.Length; i++)
            {
                Transform tr = transforms[i];
                if (tr == null) continue;

                // The first transform named "Head" that has a rigidbody becomes the head, and the
                // first named "Jaw" becomes the jaw.
                if (headObj == null && tr.name == "Head" && tr.GetComponent<Rigidbody>() != null)
                    headObj = tr.gameObject;
                else if (jawObj == null && tr.name == "Jaw")
                    jawObj = tr.gameObject;
            }

            if (headObj == null) return null;
            Rigidbody headRb = headObj.GetComponent<Rigidbody>();
            if (headRb == null) return null;

            HashSet<int> enemyColIds = new HashSet<int>();
            // Collects colliders and grabbables from the whole transform root, not only below the
            // StickHealth, so attached items count as the enemy's own too.
            Collider[] enemyCols = root.GetComponentsInChildren<Collider>(true);
            if (enemyCols != null)
            {
                for (int i = 0; i < enemyCols.Length; i++)
                    if (enemyCols[i] != null) enemyColIds.Add(enemyCols[i].GetInstanceID());
            }

            HashSet<nint> enemyGrabPtrs = new HashSet<nint>();
            HVRGrabbable[] grabbables = root.GetComponentsInChildren<HVRGrabbable>(true);
            if (grabbables != null)
            {
                for (int i = 0; i < grabbables.Length; i++)
                    if (grabbables[i] != null) enemyGrabPtrs.Add(grabbables[i].Pointer);
            }

            List<Rigidbody> partRbs = new List<Rigidbody>();
            List<string> partNames = new List<string>();
            // Reads the enemy's "bodyParts" through reflection. Parts without a rigidbody are left
            // out, which keeps the two arrays index-aligned.
            object bodyParts = GetMemberValue(stick, "bodyParts");
            if (bodyParts is IEnumerable bodyPartsList)
            {
                foreach (object partObj in bodyPartsList)
                {
                    GameObject partGo = partObj as GameObject;
                    if (partGo == null) continue;
                    Rigidbody partRb = partGo.GetComponent<Rigidbody>();
                    if (partRb != null)
                    {
                        partRbs.Add(partRb);
                        partNames.Add(partGo.name);
                    }
                }
            }

            // Timestamps start at -10 so no cooldown, grab memory or immunity is active at first.
            // Measurement waits for a 0.35 s game-time spawn grace.
            var track = new EnemyHeadTrack
            {
                stickId = stickId,
                stickHealth = stick,
                enemyRoot = root,
                headObj = headObj,
                jawObj = jawObj,
                headRb = headRb,
                headBridge = headObj.GetComponent<ColliderBridge>(),
                prevVelocity = headRb.velocity,
                currentVelocity = headRb.velocity,
                lastDeltaSpeed = 0.0f,
                spawnGraceUntil = Time.time + 0.35f,
                recentPeakHeadSpeed = 0.0f,
                recentPeakHeadVel = Vector3.zero,
                recentPeakTimestamp = -10.0f,
                enemyColliderIds = enemyColIds,
                enemyGrabbablePtrs = enemyGrabPtrs,
                bodyPartRbs = partRbs.ToArray(),
                bodyPartNames = partNames.ToArray(),
                lastGrabbedTime = -10.0f,
                inHeadbuttContact = false,

                wallSmashCount = 0,
                heavyHitCount = 0,
                lightHitCount = 0,
                kickHitCount = 0,
                accumulatedTrauma = 0.0f,
                lastHitRegisteredTime = -10.0f,
                slashImmunityUntil = -10.0f
            };

            trackedHeads[stickId] = track;
            activeTracksList.Add(track);
            return track;
        }

        /// <summary>
        /// Decides whether a hit landed on the head. The first ColliderBridge among the arguments
        /// decides it outright, and a string mentioning "head" accepts it. Otherwise the contact
        /// point, or the other collider's closest point, must be within 0.28 m of the head and
        /// nearest to Head, Jaw or no known part.
        /// </summary>
        private static bool IsHeadHitFast(EnemyHeadTrack track, object[] args, Collider otherCollider, Vector3 contactPoint, bool hasContact)
        {
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    object arg = args[i];
                    if (arg == null) continue;

                    ColliderBridge bridge = arg as ColliderBridge;
                    if (bridge != null)
                    {
                        return IsHeadOrJawBridge(bridge);
                    }

                    string rawStr = arg as string;
                    if (rawStr != null && rawStr.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            if (track != null && track.headObj != null)
            {
                Vector3 headPos = track.headObj.transform.position;

                if (hasContact && contactPoint.sqrMagnitude > 0.0001f)
                {
                    if (Vector3.Distance(contactPoint, headPos) <= HEAD_MATCH_MAX_DISTANCE)
                    {
                        string closestPart = FindClosestBodyPartNameFast(track, contactPoint);
                        if (string.IsNullOrEmpty(closestPart) || closestPart == "Head" || closestPart == "Jaw")
                            return true;
                    }
                }

                if (otherCollider != null)
                {
                    Vector3 closest = otherCollider.ClosestPoint(headPos);
                    if (Vector3.Distance(closest, headPos) <= HEAD_MATCH_MAX_DISTANCE)
                    {
                        string closestPart = FindClosestBodyPartNameFast(track, closest);
                        if (string.IsNullOrEmpty(closestPart) || closestPart == "Head" || closestPart == "Jaw")
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Head or jaw by object name, or by a damage region that mentions "head".
        /// </summary>
        private static bool IsHeadOrJawBridge(ColliderBridge bridge)
        {
            if (bridge == null || bridge.gameObject == null) return false;
            string goName = bridge.gameObject.name;
            if (goName == "Head" || goName == "Jaw") return true;

            try
            {
                string region = bridge.damageRegion;
                if (!string.IsNullOrEmpty(region) && region.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the name of the body part whose center of mass is closest, comparing squared
        /// distances. It returns null when the track has no parts.
        /// </summary>
        private static string FindClosestBodyPartNameFast(EnemyHeadTrack track, Vector3 point)
        {
            if (track == null || track.bodyPartRbs == null || track.bodyPartRbs.Length == 0) return null;

            string closestName = null;
            float closestDist = float.MaxValue;

            for (int i = 0; i < track.bodyPartRbs.Length; i++)
            {
                Rigidbody rb = track.bodyPartRbs[i];
                if (rb == null) continue;

                float dist = (rb.worldCenterOfMass - point).sqrMagnitude;
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestName = track.bodyPartNames[i];
                }
            }
            return closestName;
        }

        /// <summary>
        /// True when a hand that grabs something other than a wall is within maxDist of the point.
        /// </summary>
        private bool IsNearWeaponGrabbingHand(Vector3 pos, float maxDist)
        {
            float maxDistSqr = maxDist * maxDist;
            if (leftIsGrabbing && !leftHoldingWall && leftHand != null && (leftHandPos - pos).sqrMagnitude <= maxDistSqr) return true;
            if (rightIsGrabbing && !rightHoldingWall && rightHand != null && (rightHandPos - pos).sqrMagnitude <= maxDistSqr) return true;
            return false;
        }

        /// <summary>
        /// The fastest hand within maxDist of the point, or 0 when none is that close.
        /// </summary>
        public float GetNearestHandSpeed(Vector3 point, float maxDist)
        {
            float maxDistSqr = maxDist * maxDist;
            float maxSpeed = 0.0f;
            if (leftHand != null && (leftHandPos - point).sqrMagnitude <= maxDistSqr) maxSpeed = Mathf.Max(maxSpeed, leftHandVelocity.magnitude);
            if (rightHand != null && (rightHandPos - point).sqrMagnitude <= maxDistSqr) maxSpeed = Mathf.Max(maxSpeed, rightHandVelocity.magnitude);
            return maxSpeed;
        }

        /// <summary>
        /// The fastest hand holding this head, or 0 when the head is not held.
        /// </summary>
        public float GetGrabbingHandSpeedForTrack(EnemyHeadTrack track)
        {
            float maxSpeed = 0.0f;
            if (track.isGrabbedByLeft) maxSpeed = Mathf.Max(maxSpeed, leftHandVelocity.magnitude);
            if (track.isGrabbedByRight) maxSpeed = Mathf.Max(maxSpeed, rightHandVelocity.magnitude);
            return maxSpeed;
        }

        /// <summary>
        /// When both hands hold the head, the faster hand's velocity is used.
        /// </summary>
        private Vector3 GetGrabbingHandVelocityVector(EnemyHeadTrack track)
        {
            if (track.isGrabbedByLeft && track.isGrabbedByRight)
                return (leftHandVelocity.sqrMagnitude >= rightHandVelocity.sqrMagnitude) ? leftHandVelocity : rightHandVelocity;
            if (track.isGrabbedByLeft) return leftHandVelocity;
            if (track.isGrabbedByRight) return rightHandVelocity;
            return Vector3.zero;
        }

        /// <summary>
        /// The direction of the faster hand, with a tie going to the left hand. World forward is
        /// used when both hands are nearly still.
        /// </summary>
        public Vector3 GetDominantHandDirection()
        {
            Vector3 v = (leftHandVelocity.sqrMagnitude >= rightHandVelocity.sqrMagnitude) ? leftHandVelocity : rightHandVelocity;
            return v.sqrMagnitude > 0.01f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Looks for the sound file in a folder beside the mod assembly and creates the folder if
        /// needed. The path is only set when the file already exists.
        /// </summary>
        private void InitSound()
        {
            try
            {
                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(currentDir)) return;
                string soundFolder = Path.Combine(currentDir, SOUND_FOLDER_NAME);
                if (!Directory.Exists(soundFolder)) Directory.CreateDirectory(soundFolder);

                string filePath = Path.Combine(soundFolder, SOUND_FILE_NAME);
                if (File.Exists(filePath)) headBreakSoundPath = filePath;
            }
            catch { }
        }

        /// <summary>
        /// Plays asynchronously so the physics step is not blocked. Any failure, such as the call
        /// being unavailable, is ignored.
        /// </summary>
        private static void PlayWav(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                PlaySound(path, IntPtr.Zero, SND_FILENAME | SND_ASYNC | SND_NODEFAULT);
            }
            catch { }
        }

        /// <summary>
        /// Reads a point and normal from a ContactPoint directly, or by reflection from
        /// "point"/"m_Point" and "normal"/"m_Normal". For a ContactPoint, an all-zero result
        /// returns false.
        /// </summary>
        private static bool TryGetContactInfo(object contactObj, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.zero;

            if (contactObj == null) return false;

            if (contactObj is ContactPoint cp)
            {
                point = cp.point;
                normal = cp.normal;
                return point.sqrMagnitude > 0.0001f || normal.sqrMagnitude > 0.0001f;
            }

            bool gotPoint = TryGetVector3Member(contactObj, "point", out point) || TryGetVector3Member(contactObj, "m_Point", out point);
            bool gotNormal = TryGetVector3Member(contactObj, "normal", out normal) || TryGetVector3Member(contactObj, "m_Normal", out normal);
            return gotPoint || gotNormal;
        }

        /// <summary>
        /// Reads a Collision's relative velocity directly, and any other Vector3 field or property
        /// through reflection.
        /// </summary>
        private static bool TryGetVector3Member(object obj, string name, out Vector3 value)
        {
            value = Vector3.zero;
            if (obj == null) return false;

            Collision c = obj as Collision;
            if (c != null && name == "relativeVelocity")
            {
                value = c.relativeVelocity;
                return true;
            }

            object result = GetMemberValue(obj, name);
            if (result is Vector3 v3)
            {
                value = v3;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for an instance field first, then a property, public or not, and caches the result
        /// per type and name. Any exception returns null.
        /// </summary>
        private static object GetMemberValue(object obj, string name)
        {
            try
            {
                if (obj == null) return null;
                Type type = obj.GetType();
                int key = (RuntimeHelpers.GetHashCode(type) * 397) ^ name.GetHashCode();

                MemberInfo member;
                if (!memberCache.TryGetValue(key, out member))
                {
                    member = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (member == null) member = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    memberCache[key] = member;
                }

                FieldInfo field = member as FieldInfo;
                if (field != null) return field.GetValue(obj);

                PropertyInfo prop = member as PropertyInfo;
                if (prop != null) return prop.GetValue(obj);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first type with this short name in any loaded assembly. When an assembly
        /// fails to load fully, the types it did load are still searched.
        /// </summary>
        private static Type FindType(string shortName)
        {
            Assembly[] domainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < domainAssemblies.Length; i++)
            {
                Assembly asm = domainAssemblies[i];
                Type[] types = null;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch { continue; }

                if (types == null) continue;
                for (int j = 0; j < types.Length; j++)
                    if (types[j] != null && types[j].Name == shortName) return types[j];
            }
            return null;
        }

        /// <summary>
        /// Returns the first instance method with this name and a parameter count within the
        /// inclusive range. Overloads outside the range are skipped.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, int minParams, int maxParams)
        {
            if (type == null) return null;
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.Name != name) continue;
                int paramCount = method.GetParameters().Length;
                if (paramCount >= minParams && paramCount <= maxParams) return method;
            }
            return null;
        }

        /// <summary>
        /// Converts with Convert.ToSingle, where null gives 0. A value that cannot be converted
        /// also gives 0.
        /// </summary>
        private static float ToFloat(object obj)
        {
            try { return Convert.ToSingle(obj); }
            catch { return 0.0f; }
        }

        /// <summary>
        /// A Vector3 is returned as is. Any other object is read through its x, y and z members,
        /// and a member that is missing or unreadable becomes 0.
        /// </summary>
        private static Vector3 ToVector3(object obj)
        {
            if (obj == null) return Vector3.zero;
            if (obj is Vector3 v3) return v3;

            return new Vector3(
                ToFloat(GetMemberValue(obj, "x")),
                ToFloat(GetMemberValue(obj, "y")),
                ToFloat(GetMemberValue(obj, "z")));
        }
    }
}
