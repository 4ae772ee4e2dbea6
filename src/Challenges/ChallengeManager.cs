/*
 * Runs at most one challenge shrine per generated level, keeping all of its state in static fields
 * that this MonoBehaviour's Update drives. On the host, a Harmony postfix on level generation
 * rolls the configured chance and Update then places the shrine and its kind. Once a player starts
 * it, HostTick simulates that kind and Broadcast sends a compact Photon event that other clients
 * copy into the same statics in HandleEvent. ClientTick runs on every machine to read the interact
 * key, show messages, build and scale visuals and keep the HUD line. Chat, gun-shot, kill and
 * death hooks feed progress back to the host, where Finish ends the challenge and grants the
 * reward.
 */
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Cosmetics;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Patches;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Quests;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Photon.Realtime;

namespace IncreaseHardMod.Challenges
{
    /// <summary>
    /// Challenge shrines: the host places one on a generated level, runs it and broadcasts
    /// its state, with one shared end time; every client draws it.
    /// </summary>
    internal sealed class ChallengeManager : MonoBehaviour
    {
        /// <summary>
        /// Footprint handed to MysteryBoxEffect.TryFloor when a level point is tested for a clear
        /// patch of floor in Place.
        /// </summary>
        private static readonly Vector3 ShrineSize = new Vector3(1.0f, 0.9f, 1.0f);

        /// <summary>
        /// Photon event code of the state snapshot that Broadcast raises and HandleEvent parses.
        /// </summary>
        internal const byte EventCode = 168;
        /// <summary>
        /// Code a non-host raises, reliably and only to the master client, when its player presses
        /// interact at the shrine; HandleStartRequest answers it on the host.
        /// </summary>
        internal const byte StartRequestCode = 166;
        /// <summary>
        /// While the escort wisp or a carried flag is moving, an unchanged state is still resent
        /// this often; otherwise an unchanged state is repeated only once SyncInterval plus 8
        /// seconds have passed.
        /// </summary>
        private const float SyncInterval = 0.25f;
        /// <summary>
        /// Crates and sparks are scanned at most once every 0.1 seconds instead of every frame.
        /// </summary>
        private const float ScanInterval = 0.1f;
        /// <summary>
        /// Key under which this manager's line is shown and cleared in HudStatus.
        /// </summary>
        private const string StatusKey = "ihm.challenge";

        /// <summary>
        /// True on the Photon master client and in singleplayer, so a lone player runs the host
        /// simulation too.
        /// </summary>
        private static bool Host { get { return SemiFunc.IsMasterClientOrSingleplayer(); } }

        // The offered challenge, replicated to every client.
        private static bool _has;
        /// <summary>
        /// Identity of the level the state belongs to, from LevelKey; when it differs from the
        /// current level the state is stale and Update ignores it.
        /// </summary>
        private static string _key = "";
        private static Vector3 _shrine;
        private static float _yaw;
        /// <summary>
        /// Chosen challenge type; Begin can still replace it with a fallback kind before the
        /// challenge goes active.
        /// </summary>
        private static ChallengeKind _kind;
        private static ChallengePhase _phase;
        /// <summary>
        /// Count toward _total whose meaning depends on the kind: props broken or collected, kills,
        /// waves cleared, rounds finished, whole seconds held or rounded offered value.
        /// </summary>
        private static int _progress;
        /// <summary>
        /// Goal that _progress is compared against through ChallengeRules.Done.
        /// </summary>
        private static int _total;
        /// <summary>
        /// The w component holds a yaw in degrees for crates, a random angle up to 6.28 for targets
        /// and sparks, and the slot index for mushrooms.
        /// </summary>
        private static readonly List<Vector4> _props = new List<Vector4>();   // crates x,y,z,yaw
        /// <summary>
        /// Parallel to _props: whether each prop has already been hit, broken or collected;
        /// BreakProp sets it once.
        /// </summary>
        private static readonly List<bool> _propDone = new List<bool>();
        /// <summary>
        /// Parallel to _props: whether a target drifts; despite being set on the host, it also
        /// travels to clients as bit 2 of each prop's flag byte.
        /// </summary>
        private static readonly List<bool> _propDrift = new List<bool>();     // host only
        /// <summary>
        /// PhotonView id of the hunt target, or 0 when none, so clients can attach the beacon to
        /// the same monster.
        /// </summary>
        private static int _huntView;
        private static ChallengeReward _reward;
        /// <summary>
        /// Host Time.time when the challenge started; for the flag it is reset when the flag is
        /// planted, so the hold timer starts from zero.
        /// </summary>
        private static float _startedAt;
        /// <summary>
        /// Client-side deadline: local Time.time plus the seconds left that the host sent, so no
        /// clock needs to be shared for the HUD.
        /// </summary>
        private static float _endsAtLocal;

        // Escort.
        private static readonly List<Vector3> _path = new List<Vector3>();
        /// <summary>
        /// Follow radius for each route point, kept parallel to _path.
        /// </summary>
        private static readonly List<float> _pathRadius = new List<float>();
        /// <summary>
        /// Escort wisp position; the flag challenge reuses it as the position of the flag.
        /// </summary>
        private static Vector3 _wisp;
        /// <summary>
        /// Escort destination, or the flag base in the flag challenge.
        /// </summary>
        private static Vector3 _home;
        /// <summary>
        /// True while no living player is within the follow radius, which holds the wisp still and
        /// is drawn as waiting.
        /// </summary>
        private static bool _wispWaiting;

        // Host-only simulation.
        private static int _pathIndex;
        /// <summary>
        /// Next host time at which crates or sparks are scanned.
        /// </summary>
        private static float _nextScan;
        private static EnemyParent _huntTarget;
        /// <summary>
        /// Monsters this manager spawned for cull, waves and the flag; only these are counted for
        /// wave clearing and removed afterwards.
        /// </summary>
        private static readonly List<EnemyParent> _waveEnemies = new List<EnemyParent>();
        /// <summary>
        /// Wave monster to host time of death; RemoveDeadWaveMonsters removes each one six seconds
        /// later.
        /// </summary>
        private static readonly Dictionary<EnemyParent, float> _waveDead = new Dictionary<EnemyParent, float>();
        /// <summary>
        /// Host time at which the next wave or cull spawn may happen.
        /// </summary>
        private static float _nextWaveAt;
        /// <summary>
        /// Next host time at which nearby monsters are sent to investigate the shrine, the carrier
        /// or the base.
        /// </summary>
        private static float _nextLure;
        /// <summary>
        /// Accumulated seconds with a player inside the vigil ring; only whole seconds reach
        /// _progress.
        /// </summary>
        private static float _vigilHeld;
        /// <summary>
        /// Next host time of the offering scan, which runs twice a second.
        /// </summary>
        private static float _nextOfferingScan;

        // Mushroom sequence.
        private static readonly List<int> _seq = new List<int>();
        /// <summary>
        /// Index into _seq of the mushroom the players must step on next.
        /// </summary>
        private static int _step;
        /// <summary>
        /// Wrong steps so far; reaching ChallengeRules.MushroomMistakes loses the challenge.
        /// </summary>
        private static int _mistakes;
        /// <summary>
        /// SharedTime at which the current sequence starts being shown; it is sent to clients in
        /// milliseconds so every machine lights the same cap at once.
        /// </summary>
        private static float _showStart;
        /// <summary>
        /// Floor points found by PlanMushrooms at placement time and turned into props only when
        /// the challenge begins.
        /// </summary>
        private static readonly List<Vector3> _mushroomLayout = new List<Vector3>();
        /// <summary>
        /// Bitmask of mushrooms stood on during the previous host tick, bit i for mushroom i; a new
        /// press is judged against it.
        /// </summary>
        private static int _occupiedMushrooms;

        // Flag race. _flagStage: -1 cleanup, 0 question, 1 carrying, 2 base hold.
        private static int _flagStage;
        /// <summary>
        /// Length in metres of the guide route to the base, shown on the HUD while carrying; -1
        /// when there is no guide.
        /// </summary>
        private static float _flagGuideMetres = -1f;
        /// <summary>
        /// Last wave number announced, so each new wave gets exactly one message.
        /// </summary>
        private static int _shownProgress = -1;
        /// <summary>
        /// Operands and operator code of the flag's arithmetic question from
        /// ChallengeRules.MathQuestion; clients accept an operator code only from 0 to 2.
        /// </summary>
        private static int _qa, _qb, _qop, _carrierView;
        /// <summary>
        /// Host only: the avatar carrying the flag, or null when it lies on the ground or stands at
        /// the shrine.
        /// </summary>
        private static PlayerAvatar _carrier;
        /// <summary>
        /// Next host time at which a defence wave spawns at the flag base.
        /// </summary>
        private static float _nextFlagWave;
        /// <summary>
        /// Whether the single monster that chases the first flag carrier has spawned; it spawns
        /// once per challenge.
        /// </summary>
        private static bool _flagChaser;

        // Presentation (every client).
        private static readonly List<Component> _propVisuals = new List<Component>();
        /// <summary>
        /// Line drawn along the navmesh from the local player to the flag base while the flag is
        /// being carried.
        /// </summary>
        private static LineRenderer _flagGuide;
        /// <summary>
        /// Local time of the next replanning of the guide line.
        /// </summary>
        private static float _flagGuideAt;
        private static ShrineVisual _shrineVisual;
        private static WispVisual _wispVisual;
        private static WispHomeVisual _homeVisual;
        private static FloorRingVisual _ringVisual;
        private static readonly List<MushroomVisual> _mushrooms = new List<MushroomVisual>();
        private static HuntBeacon _beacon;
        /// <summary>
        /// Last values the presentation reacted to; -1 means nothing seen yet, so the first
        /// observation records a baseline without flashing or announcing.
        /// </summary>
        private static ChallengePhase _shownPhase;
        private static int _shownStep = -1;
        private static int _shownMistakes = -1;
        private static int _shownRound = -1;
        private static int _shownSlot = -1;   // slot whose cap is lit
        private static int _shownStage = -1;
        private static FlagVisual _flagVisual;
        private static FloorRingVisual _baseVisual;

        /// <summary>
        /// Seconds a finished shrine stays visible; during the last second every visual shrinks to
        /// nothing.
        /// </summary>
        private const float VanishSeconds = 3f;
        /// <summary>
        /// Local time the finish was first seen, or -1 while the challenge is not finished.
        /// </summary>
        private static float _finishedAt = -1f;

        // Target challenge: whoever stood near the shrine at its start stays rooted.
        private static bool _rootDecided;
        /// <summary>
        /// Whether the local player was inside the root radius when the target challenge was first
        /// seen active.
        /// </summary>
        private static bool _rooted;

        /// <summary>
        /// Photon server time wrapped to one hour so a float keeps sub-millisecond detail; for
        /// example 7265.5 seconds becomes 65.5. Singleplayer uses Time.time.
        /// </summary>
        internal static float SharedTime
        {
            get
            {
                return SemiFunc.IsMultiplayer() ? (float)(PhotonNetwork.Time % 3600d) : Time.time;
            }
        }

        /// <summary>
        /// True only while a target challenge is active.
        /// </summary>
        internal static bool FreeGunBattery
        {
            get { return _has && _phase == ChallengePhase.Active && _kind == ChallengeKind.Targets; }
        }

        /// <summary>
        /// Builds "levelsCompleted:levelName", so the same level map in a later round gives a
        /// different key; for example three completed levels yield "3:" followed by the level name.
        /// Empty with no run or level.
        /// </summary>
        private static string LevelKey()
        {
            RunManager run = RunManager.instance;
            if (run == null || run.levelCurrent == null)
                return "";
            return run.levelsCompleted.ToString() + ":" + run.levelCurrent.name;
        }

        /// <summary>During a target challenge, the local player who stood near the shrine
        /// when it started cannot walk or jump away.</summary>
        private void FixedUpdate()
        {
            // Any other state clears the root decision, so the next target challenge decides again
            // from scratch.
            if (!_has || _phase != ChallengePhase.Active || _kind != ChallengeKind.Targets
                || _key != LevelKey())
            {
                _rootDecided = _rooted = false;
                return;
            }
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            // Decided once, on the first fixed tick of the active challenge: players who walk in
            // later are not rooted, and rooted players cannot escape by walking out.
            if (!_rootDecided)
            {
                _rootDecided = true;
                _rooted = Near(me, ChallengeRules.RootRadius);
            }
            // Only the local avatar driven by this PlayerController is held; other players are
            // held on their own machines.
            if (!_rooted || me == null || me.isDisabled)
                return;
            PlayerController controller = PlayerController.instance;
            if (controller == null || controller.playerAvatarScript != me)
                return;
            // Speed is forced to zero and jumps are suppressed on every fixed tick, since each
            // override lasts only a short moment.
            controller.OverrideSpeed(0f, 0.12f, -1f);
            controller.OverrideJumpCooldown(0.2f);
            controller.JumpImpulse = false;
            controller.JumpInputBuffer = 0f;
            controller.VelocityImpulse = Vector3.zero;
            // Horizontal and upward velocity are removed but downward velocity is kept, so a
            // rooted player can still fall; for example (3, 2, -1) becomes (0, 0, 0) and (3, -4,
            // 1) becomes (0, -4, 0).
            if (controller.rb != null && !controller.rb.isKinematic)
            {
                Vector3 velocity = controller.rb.linearVelocity;
                controller.rb.linearVelocity = new Vector3(0f, Mathf.Min(velocity.y, 0f), 0f);
            }
        }

        private void Update()
        {
            // Any exception is logged as a warning, so one bad frame cannot stop later frames from
            // running.
            try
            {
                // Nothing runs until the level is generated, because placement and visuals need
                // level points and floors.
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
                    return;
                // Placement is deferred from the generation postfix to the first Update after
                // Generated is true, and the flag is cleared first so Place runs only once.
                if (Host && _placePending)
                {
                    _placePending = false;
                    Place();
                }
                // A client holding a state from an earlier level drops it; the host's own state is
                // cleared by the generation postfix instead.
                if (!_has || _key != LevelKey())
                {
                    if (_has && !Host)
                        Clear();
                    return;
                }
                // The host simulates first, so ClientTick draws the state of the same frame on the
                // host.
                if (Host)
                    HostTick();
                ClientTick();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[Challenge] Update failed: " + ex);
            }
        }

        /// <summary>
        /// Destroys every visual and returns all state to "no challenge". The host calls it after
        /// each level generation, and clients call it for a stale or new key.
        /// </summary>
        private static void Clear()
        {
            if (_shrineVisual != null)
                Object.Destroy(_shrineVisual.gameObject);
            if (_wispVisual != null)
                Object.Destroy(_wispVisual.gameObject);
            if (_homeVisual != null)
                Object.Destroy(_homeVisual.gameObject);
            if (_beacon != null)
                Object.Destroy(_beacon.gameObject);
            if (_ringVisual != null)
                Object.Destroy(_ringVisual.gameObject);
            if (_flagVisual != null)
                Object.Destroy(_flagVisual.gameObject);
            if (_baseVisual != null)
                Object.Destroy(_baseVisual.gameObject);
            if (_flagGuide != null)
                Object.Destroy(_flagGuide.gameObject);
            _flagGuideMetres = -1f;
            _flagChaser = false;
            foreach (MushroomVisual m in _mushrooms)
                if (m != null)
                    Object.Destroy(m.gameObject);
            _mushrooms.Clear();
            _seq.Clear();
            _mushroomLayout.Clear();
            _occupiedMushrooms = _mistakes = _step = 0;
            _showStart = 0f;
            _carrierView = _qop = _qb = _qa = _flagStage = 0;
            _carrier = null;
            _shownStage = _shownSlot = _shownRound = _shownMistakes = _shownStep = -1;
            _waveEnemies.Clear();
            _waveDead.Clear();
            _shownProgress = -1;
            foreach (Component v in _propVisuals)
                if (v != null)
                    Object.Destroy(v.gameObject);
            _propVisuals.Clear();
            _props.Clear();
            _propDone.Clear();
            _propDrift.Clear();
            _path.Clear();
            _pathRadius.Clear();
            _has = false;
            _key = "";
            _phase = ChallengePhase.Ready;
            _shownPhase = ChallengePhase.Ready;
            _finishedAt = -1f;
            _huntView = _total = _progress = 0;
            _reward = ChallengeReward.None;
            _huntTarget = null;
            _sent = null;
            HudStatus.Clear(StatusKey);
        }

        private static bool Russian => GameLanguage.Russian;
        /// <summary>
        /// Returns a fresh list of non-disabled avatars, or an empty list when the game has no
        /// player list.
        /// </summary>
        private static List<PlayerAvatar> Living()
        {
            List<PlayerAvatar> alive = new List<PlayerAvatar>();
            List<PlayerAvatar> all = SemiFunc.PlayerGetList();
            if (all != null)
            {
                foreach (PlayerAvatar p in all)
                    if (p != null && !p.isDisabled)
                        alive.Add(p);
            }
            return alive;
        }
        /// <summary>
        /// Tests a vertical cylinder around the shrine floor: less than 1.8 m above or below it and
        /// within radius horizontally. For radius 2.5, an offset of (2, 1, 1) gives 4 + 1 = 5 ≤
        /// 6.25, so the player counts as near.
        /// </summary>
        private static bool Near(PlayerAvatar p, float radius)
        {
            if (p == null || p.isDisabled)
                return false;
            Vector3 d = p.transform.position - _shrine;
            return Mathf.Abs(d.y) < 1.8f && d.x * d.x + d.z * d.z <= radius * radius;
        }

        // *** CHOOSING THE SHRINE ***

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        private static class OnGenerated
        {
            /// <summary>
            /// Runs on the host after each level generation: it wipes the last shrine and decides
            /// whether this level gets one.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!Host)
                    return;
                Clear();
                bool inLevel;
                // A failing level check counts as not a level, so no shrine is rolled.
                try { inLevel = SemiFunc.RunIsLevel(); }
                catch { inLevel = false; }
                // For example, a chance of 25 succeeds when Random.value * 100 is below 25, on a
                // quarter of levels.
                _placePending = inLevel && ModConfig.ChallengesEnabled.Value
                    && Random.value * 100f < ModConfig.ChallengeChancePercent.Value;
            }
        }
        /// <summary>
        /// Set by the generation postfix and consumed by Update once the level reports itself as
        /// generated.
        /// </summary>
        private static bool _placePending;

        /// <summary>
        /// Collects every level point with a clear floor away from the truck, the start room,
        /// extraction rooms and effect boxes, picks one at random and then rolls the kind.
        /// </summary>
        private static void Place()
        {
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (points == null || points.Count == 0)
                return;

            // Effect boxes get the first claim on empty floors.
            List<Vector3> claimed = new List<Vector3>(MysteryBoxEffect.Positions());
            // Positions of both effect box kinds already placed on this level.
            claimed.AddRange(SkillBoxEffect.Positions());
            List<(Vector3 floor, float yaw)> free = new List<(Vector3, float)>();
            foreach (LevelPoint p in points)
            {
                // Points in the truck, the start room, truck rooms or extraction rooms never hold
                // a shrine.
                if (p == null || p.Truck || p.inStartRoom)
                    continue;
                if (p.Room != null && (p.Room.Truck || p.Room.Extraction))
                    continue;
                if (!MysteryBoxEffect.TryFloor(p.transform.position, ShrineSize,
                    out Vector3 floor, out float yaw))
                    continue;
                bool taken = false;
                // A floor spot within 6 m of an effect box (36 is 6 squared) is left to the box.
                foreach (Vector3 c in claimed)
                    if ((c - floor).sqrMagnitude < 36f)
                    {
                        taken = true;
                        break;
                    }
                if (!taken)
                    free.Add((floor, yaw));
            }
            if (free.Count == 0)
            {
                Plugin.Log.LogInfo("[Challenge] No free spot for a shrine this level.");
                return;
            }

            (Vector3 floor, float yaw) chosen = free[Random.Range(0, free.Count)];
            _key = LevelKey();
            _has = true;
            _shrine = chosen.floor;
            _yaw = chosen.yaw;
            _phase = ChallengePhase.Ready;
            // The kind comes from one random roll; the checks below can downgrade it when the
            // level cannot host it.
            _kind = ChallengeRules.Kind(Random.value);
            // Mushrooms need a flat row of floor ahead of the shrine, so the shrine may move to a
            // different free spot that has one; if none has, the challenge becomes a vigil.
            if (_kind == ChallengeKind.Mushrooms)
            {
                // Try the remaining shrine spots until one has the floor-only path ahead.
                int first = Random.Range(0, free.Count);
                // Walks every free spot once, starting from a random index and wrapping around.
                for (int i = 0; i < free.Count; i++)
                {
                    (Vector3 floorAt, float shrineYaw) = free[(first + i) % free.Count];
                    if (PlanMushrooms(floorAt))
                    {
                        _shrine = floorAt;
                        _yaw = shrineYaw;
                        break;
                    }
                }
                // PlanMushrooms clears the layout when it fails, so an empty layout means no spot
                // worked.
                if (_mushroomLayout.Count == 0)
                    _kind = ChallengeKind.Vigil;
            }
            // An escort without a route falls back to targets.
            if (_kind == ChallengeKind.Escort && !PlanEscort(points))
                _kind = ChallengeKind.Targets;
            Plugin.Log.LogInfo("[Challenge] Shrine placed at " + _shrine + ": " + _kind + ".");
        }

        /// <summary>Plan the wisp's route from the shrine to its home.</summary>
        private static bool PlanEscort(List<LevelPoint> points)
        {
            // The shrine must be within 2 m of the navmesh for a route to start.
            if (!NavMesh.SamplePosition(_shrine, out NavMeshHit start, 2f, NavMesh.AllAreas))
                return false;

            var found = new List<EscortRoute.Point>();
            // EscortRoute.Plan fills found with the route points and returns the home; positions
            // and radii are copied into two parallel lists.
            if (!EscortRoute.Plan(start.position, points, ChallengeRules.EscortMinPath, ChallengeRules.EscortMaxPath, ChallengeRules.EscortFollowRadius,
                found, out Vector3 home, out int score))
                return false;

            _path.Clear();
            _pathRadius.Clear();
            foreach (EscortRoute.Point p in found)
            {
                _path.Add(p.Position);
                _pathRadius.Add(p.Radius);
            }
            _home = home;
            Plugin.Log.LogInfo("[Challenge] Wisp route: " + _path.Count + " points, obstacle score "
                + score + ".");
            return true;
        }

        /// <summary>
        /// Advances the active kind by one step, then removes dead wave monsters and broadcasts on
        /// every host frame, whatever the phase.
        /// </summary>
        private static void HostTick()
        {
            float now = Time.time;
            // The flag checks its own time limits because its hold stage restarts the timer; every
            // other kind loses when ChallengeRules.Expired says so.
            if (_phase == ChallengePhase.Active)
            {
                if (_kind == ChallengeKind.Flag)
                    FlagStep(now);
                else if (ChallengeRules.Expired(_startedAt, now, _kind))
                    Finish(false, "time");
                else if (_kind == ChallengeKind.Escort)
                    EscortStep();
                else if (_kind == ChallengeKind.Mushrooms)
                    MushroomStep();
                else if (_kind == ChallengeKind.Smash
                    && now >= _nextScan)
                {
                    _nextScan = now + ScanInterval;
                    ScanCrates();
                }
                else if (_kind == ChallengeKind.Hunt
                    && (_huntTarget == null || !_huntTarget.Spawned)
                    && _progress == 0)
                    PickHuntTarget();
                else if (_kind == ChallengeKind.Cull)
                    CullStep(now);
                else if (_kind == ChallengeKind.Waves)
                    WavesStep(now);
                else if (_kind == ChallengeKind.Vigil)
                    VigilStep(now);
                else if (_kind == ChallengeKind.Sparks && now >= _nextScan)
                {
                    _nextScan = now + ScanInterval;
                    ScanSparks();
                }
                else if (_kind == ChallengeKind.Offering && now >= _nextOfferingScan)
                {
                    _nextOfferingScan = now + 0.5f;
                    ScanOffering();
                }
            }
            // Runs even after a finish, so dead monsters are still removed after their delay.
            RemoveDeadWaveMonsters(now, false);
            // An unforced broadcast is sent only when the state changed or a resend interval has
            // passed.
            Broadcast(false);
        }

        // Host starts the shrine, whether asked over the network or locally.

        internal static void HandleStartRequest(EventData e)
        {
            // Clients cannot be trusted to name the starter, so the sender's actor is mapped to a
            // Steam id and then to an avatar; an unknown sender is ignored.
            if (!Host)
                return;
            string steam = Skills.SkillStore.SteamIdOfActor(e.Sender);
            if (!string.IsNullOrEmpty(steam))
                HostStartRequest(SemiFunc.PlayerAvatarGetFromSteamID(steam));
        }

        private static void HostStartRequest(PlayerAvatar who)
        {
            // The host itself checks the phase and that the starter stands within 2.5 m
            // horizontally of the shrine.
            if (!Host || !_has || _phase != ChallengePhase.Ready || !Near(who, 2.5f))
                return;
            Plugin.Log.LogInfo("[Challenge] " + SemiFunc.PlayerGetName(who) + " started the shrine.");
            Begin();
        }

        // *** THE SHRINE ***

        /// <summary>Interact near the shrine starts it.</summary>
        private static void WatchInteract()
        {
            // Only a shrine that is waiting can be started.
            if (_phase != ChallengePhase.Ready)
                return;
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            if (!Near(me, ChallengeRules.StartRadius))
                return;
            // Interact pressed while chatting or with the skill tree open does not start the
            // shrine.
            bool typing = ChatManager.instance != null && ChatManager.instance.chatActive;
            if (typing || Skills.SkillTreeScreen.IsOpen
                || !SemiFunc.InputDown(InputKey.Interact))
                return;
            // The host starts it directly, while a client asks the master client over a reliable
            // event.
            if (Host)
                HostStartRequest(me);
            else if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(StartRequestCode, null,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
        }

        /// <summary>
        /// Prepares the props, counters and timers for the rolled kind, replaces kinds that cannot
        /// run here with a fallback, then goes active and forces a broadcast.
        /// </summary>
        private static void Begin()
        {
            _progress = 0;
            _props.Clear();
            _propDone.Clear();
            _propDrift.Clear();
            // A hunt with no spawned monster to chase becomes a cull, whose setup lies in the
            // default case.
            if (_kind == ChallengeKind.Hunt && !PickHuntTarget())
                _kind = ChallengeKind.Cull;

            switch (_kind)
            {
                case ChallengeKind.Escort:
                    _pathIndex = 1;
                    // The wisp starts on the first route point, and index 1 is the point it moves
                    // to next.
                    _wisp = _path.Count > 0 ? _path[0] : _shrine + Vector3.up * 1.2f;
                    _total = 1;
                    break;
                case ChallengeKind.Targets:
                    PlaceTargets();
                    _total = _props.Count;
                    break;
                case ChallengeKind.Smash:
                    PlaceCrates();
                    _total = _props.Count;
                    break;
                case ChallengeKind.Hunt:
                    _total = 1;
                    break;
                case ChallengeKind.Waves:
                    _total = ChallengeRules.WaveCount;
                    _nextWaveAt = Time.time + 3f;
                    _waveEnemies.Clear();
                    _waveDead.Clear();
                    break;
                case ChallengeKind.Vigil:
                    StartVigil();
                    break;
                case ChallengeKind.Sparks:
                    PlaceSparks();
                    _total = _props.Count;
                    break;
                case ChallengeKind.Offering:
                    // The offering goal scales with the total value of all valuables on the level.
                    _total = ChallengeRules.OfferingTarget(LevelLootValue());
                    _nextOfferingScan = 0f;
                    break;
                case ChallengeKind.Mushrooms:
                    PlaceMushrooms();
                    StartMushrooms();
                    break;
                case ChallengeKind.Flag:
                    StartFlag();
                    break;
                default:
                    // Cull and every kind without its own case: the kill goal depends on how many
                    // players are alive.
                    _total = ChallengeRules.CullTarget(Living().Count);
                    _waveEnemies.Clear();
                    _waveDead.Clear();
                    _nextWaveAt = Time.time + 2f;
                    break;
            }

            // Waves with nothing to spawn become a cull.
            if (_kind == ChallengeKind.Waves && WaveSetups(1).Count == 0)
            {
                _kind = ChallengeKind.Cull;
                _total = ChallengeRules.CullTarget(Living().Count);
            }
            // The && binds tighter than ||: the vigil fallback covers mushrooms with too few props
            // and a flag with no base, and _flagStage is reset to 0 for the vigil.
            if (_kind == ChallengeKind.Mushrooms && _props.Count < ChallengeRules.MushroomMinCount
                || _kind == ChallengeKind.Flag && _flagStage < 0)
            {
                _kind = ChallengeKind.Vigil;
                _props.Clear();
                _propDone.Clear();
                _propDrift.Clear();
                _seq.Clear();
                _flagStage = 0;
                StartVigil();
            }
            // Fewer than four sparks is too few to collect, so the vigil replaces it.
            if (_kind == ChallengeKind.Sparks && _props.Count < 4)
            {
                _kind = ChallengeKind.Vigil;
                _props.Clear();
                _propDone.Clear();
                _propDrift.Clear();
                StartVigil();
            }
            // Targets or crates below ChallengeRules.MinProps become a cull, so a sparse layout
            // never leaves a trivial goal.
            if ((_kind == ChallengeKind.Targets || _kind == ChallengeKind.Smash)
                && _props.Count < ChallengeRules.MinProps)
            {
                _kind = ChallengeKind.Cull;
                _props.Clear();
                _propDone.Clear();
                _propDrift.Clear();
                _total = ChallengeRules.CullTarget(Living().Count);
            }

            // The start time is set after every fallback, so the time limit belongs to the kind
            // that actually runs.
            _phase = ChallengePhase.Active;
            _startedAt = Time.time;
            Plugin.Log.LogInfo("[Challenge] Started " + _kind + ": goal " + _total + ".");
            Broadcast(true);
        }

        // *** TARGETS ***

        private static void PlaceTargets()
        {
            // Only players near the shrine at this moment add eyes; they are the ones FixedUpdate
            // will root.
            int n = ChallengeRules.PropCount(Random.value);
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            // The shrine's head height is always an eye; players within the root radius add their
            // own eye points.
            List<Vector3> eyes = new List<Vector3> { _shrine + Vector3.up * 1.4f };
            foreach (PlayerAvatar p in Living())
                if (Near(p, ChallengeRules.RootRadius))
                    eyes.Add(p.transform.position + Vector3.up * 1.5f);

            // Up to 240 random tries; the count may end below n, which Begin checks against
            // MinProps.
            for (int attempt = 0; attempt < 240 && _props.Count < n; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                // Each try lands 5 to 13 m out horizontally and 1.2 to 3.2 m above the shrine
                // floor.
                Vector3 pos = _shrine + dir * Random.Range(5f, 13f) + Vector3.up * Random.Range(1.2f, 3.2f);
                // A target needs a clear 1 m sphere around it.
                if (Physics.CheckSphere(pos, 1f, mask, QueryTriggerInteraction.Ignore))
                    continue;
                // Every third target drifts: the check is true when two, five, eight targets
                // already exist.
                bool drift = (_props.Count + 1) % 3 == 0;
                if (!InSight(eyes, pos, drift, mask))
                    continue;
                bool apart = true;
                foreach (Vector4 q in _props)
                    if (((Vector3)q - pos).sqrMagnitude < 4f)
                    {
                        apart = false;
                        break;
                    }
                if (!apart)
                    continue;
                _props.Add(new Vector4(pos.x, pos.y, pos.z, Random.Range(0f, 6.28f)));
                _propDone.Add(false);
                _propDrift.Add(drift);
            }
        }

        /// <summary>Whether a target is in sight somewhere on its travel, measured from an
        /// eye rather than from under the shrine.</summary>
        private static bool InSight(List<Vector3> eyes, Vector3 target, bool drift, int mask)
        {
            // A drifting target is tested at its centre and at both ends of a ±0.9 m sideways,
            // ±0.3 m vertical offset; every spot must be visible from every eye.
            Vector3[] spots = drift
                ? new[] { target, target + new Vector3(0.9f, 0.3f, 0f), target - new Vector3(0.9f, 0.3f, 0f) }
                : new[] { target };
            foreach (Vector3 eye in eyes)
                foreach (Vector3 spot in spots)
                {
                    Vector3 to = spot - eye;
                    // A spot less than 1 m from any eye is rejected.
                    if (to.magnitude < 1f)
                        return false;
                    // Start 60 cm out, so walls against either body never count as blocking.
                    if (Physics.Linecast(eye + to.normalized * 0.6f, spot,
                        mask, QueryTriggerInteraction.Ignore))
                        return false;
                }
            return true;
        }

        // *** CRATES ***

        private static void PlaceCrates()
        {
            // Crates stand on flat floor the shrine can see, within 1.8 to 9 m, at most 160 tries.
            int n = ChallengeRules.PropCount(Random.value);
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            Vector3 size = CrateVisual.Size;
            for (int attempt = 0; attempt < 160 && _props.Count < n; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 above = _shrine + dir * Random.Range(1.8f, 9f) + Vector3.up * 1.5f;
                // Rejects a spot hidden from the shrine at 1.5 m height, one with no floor within
                // 3.5 m below, or a floor sloped more than 15 degrees.
                if (Physics.Linecast(_shrine + Vector3.up * 1.5f, above, mask, QueryTriggerInteraction.Ignore)
                    || !Physics.Raycast(above, Vector3.down, out RaycastHit hit, 3.5f, mask,
                        QueryTriggerInteraction.Ignore)
                    || Vector3.Angle(hit.normal, Vector3.up) > 15f)
                    continue;
                float yaw = Random.Range(0f, 360f);
                // The crate box, lifted 3 cm off the floor, must touch nothing on any layer at its
                // random yaw.
                if (Physics.CheckBox(hit.point + Vector3.up * (size.y * 0.5f + 0.03f), size * 0.5f,
                    Quaternion.Euler(0f, yaw, 0f), Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    continue;
                bool apart = true;
                foreach (Vector4 q in _props)
                    if (((Vector3)q - hit.point).sqrMagnitude < 1.4f)
                    {
                        apart = false;
                        break;
                    }
                if (!apart)
                    continue;
                _props.Add(new Vector4(hit.point.x, hit.point.y, hit.point.z, yaw));
                _propDone.Add(false);
                _propDrift.Add(false);
            }
        }

        /// <summary>A crate breaks when a swung melee weapon or a fast thrown object touches it.</summary>
        private static void ScanCrates()
        {
            // The overlap box is the crate grown by 12 cm on each side, so a touching swing or
            // object is caught.
            Vector3 half = CrateVisual.Size * 0.5f + Vector3.one * 0.12f;
            for (int i = 0; i < _props.Count; i++)
            {
                if (_propDone[i])
                    continue;
                Vector4 c = _props[i];
                foreach (Collider col in Physics.OverlapBox(
                    new Vector3(c.x, c.y + CrateVisual.Size.y * 0.5f, c.z), half,
                    Quaternion.Euler(0f, c.w, 0f), Physics.AllLayers, QueryTriggerInteraction.Collide))
                {
                    // The crate's own colliders are skipped.
                    if (col == null || col.GetComponentInParent<CrateVisual>() != null)
                        continue;
                    // A swing counts only while an active hurt collider belongs to a melee item.
                    bool swung = col.GetComponent<HurtCollider>() != null
                        && col.GetComponentInParent<ItemMelee>() != null
                        && col.gameObject.activeInHierarchy;
                    Rigidbody body = col.attachedRigidbody;
                    // A grabbable object counts only when moving at
                    // ChallengeRules.CrateImpactSpeed or faster.
                    bool thrown = body != null && body.GetComponentInParent<PhysGrabObject>() != null
                        && body.linearVelocity.magnitude >= ChallengeRules.CrateImpactSpeed;
                    if (swung | thrown)
                    {
                        BreakProp(i);
                        // Stops checking this crate once it breaks.
                        break;
                    }
                }
            }
        }

        private static void BreakProp(int i)
        {
            // Guards against an index out of range, a prop already done and a challenge no longer
            // active, so a prop counts once. Crates, targets and sparks all use it.
            if (i < 0 || i >= _propDone.Count || _propDone[i] || _phase != ChallengePhase.Active)
                return;
            _propDone[i] = true;
            _progress++;
            // The last prop finishes the challenge, which broadcasts itself; otherwise the new
            // progress is sent at once.
            if (ChallengeRules.Done(_progress, _total))
            {
                Finish(true, "all");
                return;
            }
            Broadcast(true);
        }

        // *** HUNT ***

        /// <summary>The hardest spawned monster, the healthiest among equals.</summary>
        private static bool PickHuntTarget()
        {
            // Picks the spawned monster with the highest difficulty, breaking ties by current
            // health.
            EnemyDirector director = EnemyDirector.instance;
            EnemyParent best = null;
            if (director != null && director.enemiesSpawned != null)
                foreach (EnemyParent e in director.enemiesSpawned)
                {
                    if (e == null || !e.Spawned || e.Enemy == null)
                        continue;
                    if (best == null || e.difficulty > best.difficulty
                        || e.difficulty == best.difficulty && Health(e) > Health(best))
                        best = e;
                }
            _huntTarget = best;
            // The view is looked for on the Enemy first, then anywhere under the parent.
            PhotonView view = best != null && best.Enemy != null
                ? best.Enemy.GetComponent<PhotonView>() ?? best.GetComponentInChildren<PhotonView>()
                : null;
            // A view id of 0 tells clients there is no beacon to place.
            _huntView = view != null ? view.ViewID : 0;
            return best != null;
        }

        private static int Health(EnemyParent e)
        {
            if (e == null || e.Enemy == null || e.Enemy.Health == null)
                return 0;
            return e.Enemy.Health.health;
        }

        // *** ESCORT ***

        /// <summary>The wisp moves along its route only while someone is close to it.</summary>
        private static void EscortStep()
        {
            bool escorted = false;
            // The follow radius of the point the wisp is heading to; past the last point the
            // default radius from ChallengeRules is used.
            float radius = _pathIndex < _pathRadius.Count ? _pathRadius[_pathIndex] : ChallengeRules.EscortFollowRadius;
            foreach (PlayerAvatar p in Living())
                if ((p.transform.position + Vector3.up * 0.6f - _wisp).sqrMagnitude <= radius * radius)
                {
                    escorted = true;
                    break;
                }
            _wispWaiting = !escorted;
            // Reaching the end of the route wins even when nobody is near.
            if (_pathIndex >= _path.Count)
            {
                Finish(true, "home");
                return;
            }
            if (!escorted)
                return;
            // Moves at ChallengeRules.EscortSpeed metres per second toward the current target
            // point.
            _wisp = Vector3.MoveTowards(_wisp, _path[_pathIndex], ChallengeRules.EscortSpeed * Time.deltaTime);
            // Within the arrival radius the next point becomes the target.
            if ((_wisp - _path[_pathIndex]).sqrMagnitude < ChallengeRules.EscortArriveRadius * ChallengeRules.EscortArriveRadius)
                _pathIndex++;
        }

        // *** WOODEN MUSHROOMS ***

        /// <summary>Search the floor ahead of a shrine spot for seven flat, clear mushroom
        /// spots in two rows, turning 22.5 degrees per attempt and trying a tighter gap
        /// second.</summary>
        private static bool PlanMushrooms(Vector3 shrine)
        {
            // Tries up to 32 layouts, 16 headings for each of two gaps; the first complete one
            // stays in _mushroomLayout.
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            // The sight line from the eye ends 0.75 m above each spot, the probe plus 0.2 m.
            float probe = 0.55f;
            float heading = Random.Range(0f, 360f);
            Vector3 eye = shrine + Vector3.up * 1.6f;

            foreach (float gap in new[] { ChallengeRules.MushroomSpacing, 1.38f })
                for (int attempt = 0; attempt < 16; attempt++)
                {
                    _mushroomLayout.Clear();
                    Quaternion along = Quaternion.Euler(0f, heading + attempt * 22.5f, 0f);
                    for (int k = 0; k < ChallengeRules.MushroomCount; k++)
                    {
                        // The first three sit in a front row across -1, 0 and 1 gap at 3.1 m
                        // ahead; the rest form a back row across -1.5, -0.5, 0.5, 1.5 gap, one gap
                        // further ahead.
                        float across = (k < 3 ? k - 1f : k - 4.5f) * gap;
                        float forward = k < 3 ? 3.1f : 3.1f + gap;
                        // Casts down from 1 m above; it rejects a spot more than 22 cm from the
                        // shrine's floor height, a normal with y below 0.97, a blocked sight line
                        // from the eye, or anything inside a clearance box from about 0.08 to 2.36
                        // m above the floor.
                        if (!Physics.Raycast(shrine
                            + along * new Vector3(across, 1f, forward),
                            Vector3.down, out RaycastHit hit, 1.45f, mask,
                            QueryTriggerInteraction.Ignore)
                            || Mathf.Abs(hit.point.y - shrine.y) > 0.22f
                            || hit.normal.y < 0.97f
                            || Physics.Linecast(eye,
                                hit.point + Vector3.up * (probe + 0.2f),
                                mask, QueryTriggerInteraction.Ignore)
                            || Physics.CheckBox(hit.point + Vector3.up * 1.22f,
                                new Vector3(0.53f, 1.14f, 0.53f), along, mask,
                                QueryTriggerInteraction.Ignore))
                            break;
                        _mushroomLayout.Add(hit.point);
                    }
                    // A break leaves the layout short, so only a full count is accepted.
                    if (_mushroomLayout.Count == ChallengeRules.MushroomCount)
                        return true;
                }
            _mushroomLayout.Clear();
            return false;
        }

        private static void PlaceMushrooms()
        {
            // The w component stores the slot index, so every client builds the mushrooms in the
            // same order and numbering.
            foreach (Vector3 point in _mushroomLayout)
            {
                _props.Add(new Vector4(point.x, point.y, point.z, _props.Count));
                _propDone.Add(false);
                _propDrift.Add(false);
            }
        }

        private static void StartMushrooms()
        {
            // The goal is a number of finished rounds.
            _total = ChallengeRules.MushroomRounds;
            _step = _mistakes = 0;
            _seq.Clear();
            _occupiedMushrooms = 0;
            // Too few mushrooms leaves an empty sequence; Begin then switches to the vigil.
            if (_props.Count < ChallengeRules.MushroomMinCount)
                return;
            // Fills the first round to the length ChallengeRules.MushroomLength gives for round
            // one.
            for (int k = 0; k < ChallengeRules.MushroomLength(1); k++)
                AddToSequence();
            // The showing begins 3 seconds from now on the shared clock.
            _showStart = SharedTime + 3f;
        }

        private static void AddToSequence()
        {
            // Never repeats the previous mushroom when more than one exists, so each step needs a
            // move.
            int previous = _seq.Count > 0 ? _seq[_seq.Count - 1] : -1;
            int next;
            do { next = Random.Range(0, _props.Count); }
            while (next == previous && _props.Count > 1);
            _seq.Add(next);
        }

        /// <summary>Seconds since showing began, wrapped against the host clock's hourly
        /// modulus so a clock step through the hour does not show every mushroom again.</summary>
        private static float MushroomElapsed()
        {
            // Example: a start stamp of 3599 and a wrapped clock of 1 give -3598, which becomes 2
            // after adding 3600.
            float elapsed = SharedTime - _showStart;
            if (!SemiFunc.IsMultiplayer())
                return elapsed;
            if (elapsed < -1800f) elapsed += 3600f;
            else if (elapsed > 1800f) elapsed -= 3600f;
            return elapsed;
        }

        private static bool MushroomShowing()
        {
            // Each slot is shown for 0.9 s, so a sequence of four shows for 3.6 s; time before the
            // start also counts as showing.
            float elapsed = MushroomElapsed();
            return elapsed < _seq.Count * 0.9f;
        }

        /// <summary>Index of the mushroom a grounded player stands on, or -1.</summary>
        private static int MushroomUnder(PlayerAvatar p)
        {
            // Only a grounded player who is not tumbling or dead can press a mushroom.
            if (!p.isGrounded || p.isTumbling || p.deadSet)
                return -1;
            // The local player is measured by the controller's collider, others by their avatar
            // collision collider.
            Collider col = p.isLocal ? PlayerController.instance?.col
                : p.playerAvatarCollision?.Collider;
            if (col == null)
                return -1;
            Bounds b = col.bounds;
            // The foot point is the bottom centre of the collider's bounds.
            Vector3 foot = new Vector3(b.center.x, b.min.y, b.center.z);
            // The first mushroom that supports the foot wins.
            for (int i = 0; i < _mushrooms.Count; i++)
                if (_mushrooms[i] != null && _mushrooms[i].Supports(foot))
                    return i;
            return -1;
        }

        /// <summary>Host. Reads which mushrooms are stood on and judges a new press.</summary>
        private static void MushroomStep()
        {
            // Collects into a bitmask every mushroom that any living player stands on in this
            // tick.
            int occupied = 0;
            foreach (PlayerAvatar p in Living())
            {
                int under = MushroomUnder(p);
                if (under >= 0)
                    occupied |= 1 << under;
            }

            // A press is judged against the occupancy of the previous tick, which is then
            // replaced by this one.
            int foot = _step < _seq.Count
                ? ChallengeRules.MushroomPress(_occupiedMushrooms, occupied, _seq[_step], MushroomShowing())
                : -1;
            // Stored even when nothing is pressed, so a player must step off and back on to press
            // the same mushroom again.
            _occupiedMushrooms = occupied;
            if (foot < 0)
                return;
            PressMushroom(foot);
        }

        /// <summary>Host. A right one advances the step, and a finished sequence starts the
        /// next, longer round; a wrong one is a mistake.</summary>
        private static void PressMushroom(int index)
        {
            // Ignores presses after the sequence is already complete.
            if (_step >= _seq.Count)
                return;
            if (_seq[_step] == index)
            {
                _step++;
                if (_step >= _seq.Count)
                {
                    // A finished sequence is one completed round.
                    _progress++;
                    if (ChallengeRules.Done(_progress, _total))
                    {
                        Finish(true, "path");
                        return;
                    }
                    // The next round repeats the same sequence with one more step, restarts from
                    // the first step and is shown again after 1.8 s.
                    AddToSequence();
                    _step = 0;
                    _showStart = SharedTime + 1.8f;
                }
            }
            else
            {
                // A wrong mushroom restarts the same sequence from the beginning and shows it
                // again after 1.8 s.
                _mistakes++;
                if (_mistakes >= ChallengeRules.MushroomMistakes)
                {
                    Finish(false, "mistakes");
                    return;
                }
                _step = 0;
                _showStart = SharedTime + 1.8f;
            }
            Broadcast(true);
        }

        // *** PLANT THE FLAG ***

        private static void StartFlag()
        {
            _flagStage = -1;                  // unplayable until the base is chosen

            // No base plan means no flag challenge.
            if (!PlanFlagBase())
                return;

            (_qa, _qb, _qop) = ChallengeRules.MathQuestion(
                Random.value, Random.value, Random.value);

            _flagStage = 0;                   // the question is open
            _carrier = null;
            _carrierView = 0;
            _flagChaser = false;
            _wisp = _shrine + Vector3.up * 1.05f;     // the flag stands at the shrine
            _total = 120;
            Plugin.Log.LogInfo("[Challenge] Flag question " + ChallengeRules.MathText(_qa, _qb, _qop)
                + " = " + ChallengeRules.MathAnswer(_qa, _qb, _qop) + "; base at " + _home + ".");
        }

        /// <summary>A reachable floor spot 22 to 50 m of path from the shrine, where the
        /// party must carry the flag and then hold it.</summary>
        private static bool PlanFlagBase()
        {
            // Shuffles the level points, then takes the first one that lies on the navmesh outside
            // the truck, truck rooms and the start room, with a complete path from the shrine.
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (points == null || !NavMesh.SamplePosition(_shrine, out NavMeshHit start,
                2f, NavMesh.AllAreas))
                return false;
            // A random spot in a random direction rather than always the first valid one.
            List<LevelPoint> candidates = new List<LevelPoint>(points);
            // Fisher–Yates shuffle of a copy, so the level's own list is not reordered.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int other = Random.Range(0, i + 1);
                LevelPoint held = candidates[i];
                candidates[i] = candidates[other];
                candidates[other] = held;
            }
            // One path object is reused for every candidate.
            NavMeshPath scratch = new NavMeshPath();
            foreach (LevelPoint p in candidates)
            {
                if (p == null || p.Truck || p.inStartRoom
                    || (p.Room != null && p.Room.Truck))
                    continue;
                if (!NavMesh.SamplePosition(p.transform.position, out NavMeshHit floor,
                    2f, NavMesh.AllAreas))
                    continue;
                // Only a complete path counts; partial paths could leave the base unreachable.
                if (!NavMesh.CalculatePath(start.position, floor.position,
                    NavMesh.AllAreas, scratch) || scratch.status != NavMeshPathStatus.PathComplete)
                    continue;

                // Far enough to be a walk with the flag, near enough to finish fighting.
                float walked = 0f;
                // The walked length is the sum of the corner-to-corner distances, not the straight
                // line.
                for (int i = 1; i < scratch.corners.Length; i++)
                    walked += Vector3.Distance(scratch.corners[i - 1], scratch.corners[i]);
                if (walked < ChallengeRules.FlagMinPath || walked > ChallengeRules.FlagMaxPath)
                    continue;
                _home = floor.position;
                return true;
            }
            return false;
        }

        /// <summary>A party member writes the answer in chat. The first right answer frees
        /// the flag; a wrong one is ignored.</summary>
        private static void OnChat(PlayerAvatar who, string message)
        {
            // Only answers during the open question stage of an active flag on the host count.
            if (!Host || !_has || _phase != ChallengePhase.Active
                || _kind != ChallengeKind.Flag || _flagStage != 0 || who == null)
                return;
            // Messages that do not parse as a number are ignored.
            int? answer = ChallengeRules.ParseAnswer(message);
            if (answer == null)
                return;
            if (answer.Value != ChallengeRules.MathAnswer(_qa, _qb, _qop))
            {
                Plugin.Log.LogInfo("[Challenge] " + SemiFunc.PlayerGetName(who)
                    + " answered " + answer.Value + ": wrong.");
                return;
            }
            Plugin.Log.LogInfo("[Challenge] " + SemiFunc.PlayerGetName(who)
                + " answered the flag question.");
            _flagStage = 1;                              // the flag can now be taken
            Broadcast(true);
        }

        /// <summary>
        /// Stages 0 and 1 share the first time limit; stage 2 counts a fixed hold from the planting
        /// moment.
        /// </summary>
        private static void FlagStep(float now)
        {
            if (_flagStage < 2)
            {
                if (ChallengeRules.Expired(_startedAt, now, ChallengeKind.Flag))
                {
                    Finish(false, "time");
                    return;
                }

                // Until the question is answered the flag stays at the shrine.
                if (_flagStage == 0)
                    return;

                // A carrier who dies or leaves drops the flag where they were.
                if (_carrier != null
                    && (_carrier.isDisabled || !_carrier.gameObject.activeInHierarchy))
                {
                    // The flag is dropped 0.1 m above where the carrier was.
                    _wisp = _carrier.transform.position + Vector3.up * 0.1f;
                    _carrier = null;
                    _carrierView = 0;
                    Broadcast(true);
                }
                // With no carrier, the first living player whose point 0.9 m above the feet is
                // within the pickup radius of the flag takes it.
                if (_carrier == null)
                {
                    foreach (PlayerAvatar p in Living())
                        if ((p.transform.position + Vector3.up * 0.9f - _wisp).sqrMagnitude
                            <= ChallengeRules.FlagPickupRadius * ChallengeRules.FlagPickupRadius)
                        {
                            _carrier = p;
                            _carrierView = p.photonView != null ? p.photonView.ViewID : 0;
                            // SpawnWave is asked for exactly one monster of wave 1 at the carrier,
                            // and its lure comes three seconds later.
                            if (!_flagChaser)
                            {
                                _flagChaser = true;     // one enemy follows the first carrier
                                SpawnWave(1, p.transform.position, 1);
                                _nextLure = now + 3f;
                            }
                            Broadcast(true);
                            break;
                        }
                    return;
                }

                // The flag rides 1.15 m above the carrier for the host's logic; clients draw it
                // from FlagFoot.
                _wisp = _carrier.transform.position + Vector3.up * 1.15f;
                // Every six seconds monsters within 30 m are sent to investigate the carrier.
                if (now >= _nextLure)
                {
                    _nextLure = now + 6f;
                    try { SemiFunc.EnemyInvestigate(_carrier.transform.position, 30f, false); }
                    catch { }
                }
                Vector3 delta = _carrier.transform.position - _home;
                // The base is reached within 2 m vertically and the base radius horizontally.
                if (Mathf.Abs(delta.y) < 2f && delta.x * delta.x + delta.z * delta.z
                    <= ChallengeRules.FlagBaseRadius * ChallengeRules.FlagBaseRadius)
                {
                    // The flag is planted: the second stage counts from that moment.
                    _flagStage = 2;
                    _carrier = null;
                    _carrierView = 0;
                    _wisp = _home;
                    // Restarting _startedAt lets RemainingNow count down FlagDefendSeconds from
                    // the plant.
                    _startedAt = now;
                    _progress = 0;
                    _waveEnemies.Clear();
                    _waveDead.Clear();
                    _nextFlagWave = now + 4f;
                    _nextLure = now + 6f;
                    Plugin.Log.LogInfo("[Challenge] Flag planted at its base.");
                    Broadcast(true);
                }
                return;
            }
            // Holding the base: waves grow every 30 seconds until the time is up.
            float held = now - _startedAt;
            // Progress becomes the whole seconds held; for example 37.8 s gives 37.
            _progress = Mathf.FloorToInt(held);       // whole seconds held

            if (held >= ChallengeRules.FlagDefendSeconds)
            {
                Finish(true, "held");
                return;
            }
            if (now >= _nextFlagWave)
            {
                _nextFlagWave = now + ChallengeRules.FlagWaveEvery;
                // The wave number sets both the enemy pools and the size: 1 before the first
                // FlagWaveEvery seconds, 2 after it, never above 3; the first wave comes four
                // seconds after planting.
                SpawnWave(Mathf.Min(3, 1 + Mathf.FloorToInt(held / ChallengeRules.FlagWaveEvery)), _home);
            }
            if (now >= _nextLure)
            {
                _nextLure = now + 6f;
                try { SemiFunc.EnemyInvestigate(_home, 45f, false); }
                catch { }
            }
        }

        // *** CULL ***

        private static void CullStep(float now)
        {
            // Counts this manager's monsters that are spawned and not yet recorded dead.
            int standing = 0;
            foreach (EnemyParent m in _waveEnemies)
                if (m != null && !_waveDead.ContainsKey(m) && m.Spawned)
                    standing++;

            int remaining = _total - _progress;
            // A new monster comes every four seconds or more while fewer than min(3, kills still
            // needed) stand; its wave number rises from 1 (progress 0–1) to 2 (2–3) and 3 (4 and
            // up), so harder pools join as kills mount.
            if (now >= _nextWaveAt && standing < Mathf.Min(3, remaining))
            {
                _nextWaveAt = now + 4f;
                SpawnWave(1 + Mathf.Min(2, _progress / 2), _shrine, 1);
                _nextLure = now + 2f;
            }
            // Every six seconds monsters within 45 m are sent to investigate the shrine.
            if (now >= _nextLure)
            {
                _nextLure = now + 6f;
                try { SemiFunc.EnemyInvestigate(_shrine, 45f, false); }
                catch { }
            }
        }

        private static float RemainingNow(float now)
        {
            // During the flag hold, the seconds left come from FlagDefendSeconds since planting,
            // never below zero.
            return _kind == ChallengeKind.Flag && _flagStage == 2
                ? Mathf.Max(0f, ChallengeRules.FlagDefendSeconds - (now - _startedAt))
                : ChallengeRules.Remaining(_startedAt, now, _kind);
        }

        internal static void OnEnemyKilled(EnemyParent enemy)
        {
            if (!Host || !_has || _phase != ChallengePhase.Active)
                return;
            // Deaths are timed only for this manager's own monsters, so RemoveDeadWaveMonsters can
            // clear them later.
            if ((_kind == ChallengeKind.Cull || _kind == ChallengeKind.Waves
                || _kind == ChallengeKind.Flag)
                && enemy != null && _waveEnemies.Contains(enemy) && !_waveDead.ContainsKey(enemy))
                _waveDead[enemy] = Time.time;
            // Any monster's death counts toward a cull, whether or not the cull spawned it.
            if (_kind == ChallengeKind.Cull)
            {
                _progress++;
                if (ChallengeRules.Done(_progress, _total))
                    Finish(true, "kills");
                else
                    Broadcast(true);
            }
            else if (_kind == ChallengeKind.Hunt && enemy != null && enemy == _huntTarget)
            {
                _progress = 1;
                Finish(true, "hunted");
            }
        }

        internal static void OnPlayerDeath()
        {
            if (!Host || !_has || _phase != ChallengePhase.Active)
                return;
            // A death while the flag base is held fails the challenge too.
            if (!ChallengeRules.DeathFails(_kind)
                && !(_kind == ChallengeKind.Flag && _flagStage == 2))
                return;
            Finish(false, "death");
        }

        private static void Finish(bool won, string why)
        {
            // Sets the result, which ClientTick uses to fade the shrine out.
            _phase = won ? ChallengePhase.Won : ChallengePhase.Lost;
            _wispWaiting = false;
            // The && binds tighter: lost waves, any cull and any flag remove their remaining
            // monsters at once.
            if (_kind == ChallengeKind.Waves && !won || _kind == ChallengeKind.Cull
                || _kind == ChallengeKind.Flag)
                RemoveDeadWaveMonsters(Time.time, true);
            _carrier = null;
            _carrierView = 0;
            // Rewards are granted only on a win, and before the broadcast, so clients receive the
            // final reward kind.
            if (won)
                GiveReward();
            Plugin.Log.LogInfo("[Challenge] " + _kind + " " + (won ? "won" : "lost")
                + " (" + why + "); reward " + _reward + ".");
            Broadcast(true);
        }

        private static void GiveReward()
        {
            // A reward that cannot be delivered falls back to one skill point for everyone.
            _reward = ChallengeRules.Reward(Random.value, ModConfig.CostumeRewardsEnabled.Value);
            Vector3 at = _shrine + Vector3.up * 1.4f;

            if (_reward == ChallengeReward.Upgrade)
            {
                Item item = QuestRewards.PickAvailableUpgrade();
                if (item == null || !QuestRewards.SpawnItemAt(item, at, Quaternion.identity))
                    _reward = ChallengeReward.SkillPoint;          // pool ran dry or spawn failed
            }
            else if (_reward == ChallengeReward.Cosmetic
                && QuestRewards.SpawnCosmetic(QuestRank.F, at) == null)
                _reward = ChallengeReward.SkillPoint;
            // Costume and skill point rewards go to all players; the kind's English name labels
            // the grant.
            if (_reward == ChallengeReward.Costume)
                CostumeRewards.GrantToAll("shrine " + ChallengeRules.Name(_kind, false));
            if (_reward == ChallengeReward.SkillPoint)
                QuestRewards.GrantSkillPointsToAll(1, "challenge " + ChallengeRules.Name(_kind, false));

            // Every living player with a Steam id gets one completion toward their quest rank.
            foreach (PlayerAvatar p in Living())
                if (!string.IsNullOrEmpty(p.steamID))
                    QuestRankProgress.AddCompletion(p.steamID);
        }

        // *** REPLICATION ***

        private static string _sent;
        /// <summary>
        /// Host time before which an unchanged, moving state is not resent.
        /// </summary>
        private static float _nextSync;

        private static void Broadcast(bool force)
        {
            // Only the master client broadcasts, only in a multiplayer room, and only while a
            // shrine exists.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !_has)
                return;
            float now = Time.time;
            int humans = PhotonNetwork.CurrentRoom.PlayerCount;

            // Change signature of the state; it includes the room's player count, so a newly
            // joined player gets a full snapshot right away.
            string v = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}",
                _key,
                _phase,
                _kind,
                _progress,
                _total,
                _props.Count,
                _wispWaiting,
                humans,
                _step,
                _mistakes,
                _seq.Count,
                _flagStage,
                _carrierView);
            // A moving wisp or carried flag changes position without changing the signature, so it
            // is resent every SyncInterval.
            bool walking = _phase == ChallengePhase.Active
                && (_kind == ChallengeKind.Escort
                    || (_kind == ChallengeKind.Flag && _carrierView != 0));
            // Skips when not forced, the signature is unchanged, nothing is moving, and the
            // 8-second resend is not yet due.
            if (!force && v == _sent && !(walking && now >= _nextSync)
                && !(now >= _nextSync + 8f))
                return;

            _sent = v;
            _nextSync = now + SyncInterval;

            // Props are flattened as x, y, z, w; five props make 20 floats.
            float[] props = new float[_props.Count * 4];
            byte[] flags = new byte[_props.Count];
            for (int i = 0; i < _props.Count; i++)
            {
                props[i * 4] = _props[i].x;
                props[i * 4 + 1] = _props[i].y;
                props[i * 4 + 2] = _props[i].z;
                props[i * 4 + 3] = _props[i].w;
                // Bit 1 marks a done prop and bit 2 a drifting one; a done, drifting target sends
                // 3.
                flags[i] = (byte)((_propDone[i] ? 1 : 0) | (_propDrift[i] ? 2 : 0));
            }
            // Seconds left rather than an end time, so each client adds it to its own clock.
            float left = _phase == ChallengePhase.Active ? RemainingNow(now) : 0f;

            // Eight fixed header slots followed by the mushroom sequence.
            int[] ints = new int[8 + _seq.Count];
            ints[0] = _step;
            ints[1] = _mistakes;
            // The start stamp travels in milliseconds; for example 123.4567 becomes 123457.
            ints[2] = Mathf.RoundToInt(_showStart * 1000f);
            ints[3] = _flagStage;
            ints[4] = _qa;
            ints[5] = _qb;
            ints[6] = _qop;
            ints[7] = _carrierView;
            for (int i = 0; i < _seq.Count; i++)
                ints[8 + i] = _seq[i];

            // Eight elements in the order HandleEvent checks: key, shrine pose, counters, time
            // left, wisp and home, props, flags and ints.
            object[] data = {
                _key,
                new float[] { _shrine.x, _shrine.y, _shrine.z, _yaw },
                new int[] { (int)_kind, (int)_phase, _progress, _total, _huntView,
                    (int)_reward, _wispWaiting ? 1 : 0 },
                left,
                new float[] { _wisp.x, _wisp.y, _wisp.z,
                              _home.x, _home.y, _home.z },
                props,
                flags,
                ints,
            };
            // Sent reliably to everyone but the host.
            PhotonNetwork.RaiseEvent(EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        internal static void HandleEvent(EventData e)
        {
            // Drops any event that does not have exactly this shape, before any state is touched.
            if (!(e.CustomData is object[] d) || d.Length != 8
                || !(d[0] is string key) || key.Length > 256
                || !(d[1] is float[] sh) || sh.Length != 4
                || !(d[2] is int[] ints) || ints.Length != 7)
                return;
            if (!(d[3] is float left))
                return;
            // At most 20 props, and a header of 8 followed by up to 16 sequence entries.
            if (!(d[4] is float[] wp) || wp.Length != 6
                || !(d[5] is float[] p) || !(d[6] is byte[] f)
                || p.Length != f.Length * 4 || f.Length > 20
                || !(d[7] is int[] seq) || seq.Length < 8 || seq.Length > 24)
                return;
            // Every sequence entry must name an existing prop.
            for (int i = 8; i < seq.Length; i++)
                if (seq[i] < 0 || seq[i] >= f.Length)
                    return;
            // The flag stage must be 0 to 2 and the operator code 0 to 2.
            if (seq[3] < 0 || seq[3] > 2 || seq[6] < 0 || seq[6] > 2)
                return;
            // Non-finite floats are rejected, so positions and times cannot turn into NaN or
            // infinity.
            foreach (float v in sh)
                if (!NetworkPayload.Finite(v))
                    return;
            foreach (float v in wp)
                if (!NetworkPayload.Finite(v))
                    return;
            foreach (float v in p)
                if (!NetworkPayload.Finite(v))
                    return;
            // The kind, phase and reward must be valid enum values before they are cast.
            if (!NetworkPayload.Finite(left) || ints[0] < 0 || ints[0] >= ChallengeRules.KindCount
                || ints[1] < 0 || ints[1] > 3 || ints[5] < 0 || ints[5] > 4)
                return;

            // A new key means a new shrine: everything is cleared before the new data is applied.
            if (key != _key || !_has)
            {
                Clear();
                _key = key;
                _has = true;
            }
            _shrine = new Vector3(sh[0], sh[1], sh[2]);
            _yaw = sh[3];
            _kind = (ChallengeKind)ints[0];
            _phase = (ChallengePhase)ints[1];
            _progress = ints[2];
            _total = ints[3];
            _huntView = ints[4];
            _reward = (ChallengeReward)ints[5];
            _wispWaiting = ints[6] != 0;
            // The local deadline is refreshed on every snapshot.
            _endsAtLocal = Time.time + left;
            _wisp = new Vector3(wp[0], wp[1], wp[2]);
            _home = new Vector3(wp[3], wp[4], wp[5]);
            _step = seq[0];
            _mistakes = seq[1];
            _showStart = seq[2] / 1000f;
            _flagStage = seq[3];
            _qa = seq[4];
            _qb = seq[5];
            _qop = seq[6];
            _carrierView = seq[7];
            _seq.Clear();
            for (int i = 8; i < seq.Length; i++)
                _seq.Add(seq[i]);

            // Prop visuals are rebuilt only when the count changes; otherwise they are kept and
            // restyled in ClientTick.
            if (_props.Count != f.Length)               // rebuild the visuals on size change
            {
                foreach (Component v in _propVisuals)
                    if (v != null) Object.Destroy(v.gameObject);
                _propVisuals.Clear();
            }
            _props.Clear();
            _propDone.Clear();
            _propDrift.Clear();
            for (int i = 0; i < f.Length; i++)
            {
                _props.Add(new Vector4(p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]));
                _propDone.Add((f[i] & 1) != 0);
                _propDrift.Add((f[i] & 2) != 0);
            }
        }

        // *** PRESENTATION ***

        private static void ClientTick()
        {
            ShowMessages();
            WatchInteract();

            // Won and Lost follow Active in the phase enum, so >= Won means finished.
            bool finished = _phase >= ChallengePhase.Won;
            if (!finished)
                _finishedAt = -1f;
            else if (_finishedAt < 0f)
                _finishedAt = Time.time;
            float idle = finished ? Time.time - _finishedAt : 0f;
            // After VanishSeconds every visual is gone and the HUD line is cleared, while the
            // state stays until the next level.
            if (finished && idle >= VanishSeconds)
            {
                if (_shrineVisual != null)
                {
                    Object.Destroy(_shrineVisual.gameObject);
                    _shrineVisual = null;
                }
                if (_homeVisual != null)
                {
                    Object.Destroy(_homeVisual.gameObject);
                    _homeVisual = null;
                }
                if (_wispVisual != null)
                {
                    Object.Destroy(_wispVisual.gameObject);
                    _wispVisual = null;
                }
                if (_beacon != null)
                {
                    Object.Destroy(_beacon.gameObject);
                    _beacon = null;
                }
                if (_ringVisual != null)
                {
                    Object.Destroy(_ringVisual.gameObject);
                    _ringVisual = null;
                }
                if (_flagVisual != null)
                {
                    Object.Destroy(_flagVisual.gameObject);
                    _flagVisual = null;
                }
                if (_baseVisual != null)
                {
                    Object.Destroy(_baseVisual.gameObject);
                    _baseVisual = null;
                }
                foreach (MushroomVisual m in _mushrooms)
                    if (m != null)
                        Object.Destroy(m.gameObject);
                _mushrooms.Clear();
                foreach (Component v in _propVisuals)
                    if (v != null)
                        Object.Destroy(v.gameObject);
                _propVisuals.Clear();
                HudStatus.Clear(StatusKey);
                return;
            }
            // Full size until one second is left, then linear; for example idle 2.5 s gives scale
            // 0.5.
            float scale = finished ? Mathf.Clamp01((VanishSeconds - idle) / 1.0f) : 1f;

            // Built lazily, so a client receiving its first snapshot mid-level gets the shrine
            // too.
            if (_shrineVisual == null)
                _shrineVisual = ShrineVisual.Create(_shrine, _yaw);
            _shrineVisual.transform.localScale = Vector3.one * scale;
            if (_homeVisual != null)
                _homeVisual.transform.localScale = Vector3.one * scale;

            bool active = _phase == ChallengePhase.Active;
            // The label shows only while the shrine waits to be started.
            _shrineVisual.SetState(_phase, _phase == ChallengePhase.Ready ? ShrineLabel() : "");

            if (_kind == ChallengeKind.Escort && active)
            {
                if (_homeVisual == null)
                    _homeVisual = WispHomeVisual.Create(_home);
                if (_wispVisual == null)
                    _wispVisual = WispVisual.Create(_wisp);
                _wispVisual.MoveTo(_wisp, _wispWaiting);
            }
            else if (_wispVisual != null)
            {
                _wispVisual.MoveTo(_home + Vector3.up * 0.6f, false);
                _wispVisual.transform.localScale = _shrineVisual.transform.localScale;
            }

            // Vigil and offering both draw a floor ring, with each kind's radius and colour.
            if ((_kind == ChallengeKind.Vigil || _kind == ChallengeKind.Offering) && active)
            {
                if (_ringVisual == null)
                    _ringVisual = FloorRingVisual.Create(_shrine,
                        _kind == ChallengeKind.Vigil ? ChallengeRules.VigilRadius : ChallengeRules.OfferingRadius,
                        _kind == ChallengeKind.Vigil ? ChallengeProps.Wisp : ChallengeProps.Gold);
            }
            else if (_ringVisual != null)
                _ringVisual.transform.localScale = Vector3.one * scale;

            if ((_kind == ChallengeKind.Targets || _kind == ChallengeKind.Smash
                || _kind == ChallengeKind.Sparks) && _props.Count > 0)
            {
                // Visuals are added in prop order until they match the prop count, choosing the
                // visual by kind.
                while (_propVisuals.Count < _props.Count)
                {
                    int i = _propVisuals.Count;
                    Vector4 p = _props[i];
                    _propVisuals.Add(_kind == ChallengeKind.Targets
                        ? (Component)TargetVisual.Create(new Vector3(p.x, p.y, p.z),
                            _propDrift[i], p.w)
                        : _kind == ChallengeKind.Sparks
                            ? SparkVisual.Create(new Vector3(p.x, p.y, p.z), p.w)
                            : CrateVisual.Create(new Vector3(p.x, p.y, p.z), p.w));
                }
                for (int i = 0; i < _propVisuals.Count && i < _propDone.Count; i++)
                {
                    if (_propVisuals[i] == null)
                        continue;
                    // On finish, props that were never completed vanish, leaving the finished ones
                    // in their done look.
                    if (finished && !_propDone[i])
                    {
                        Object.Destroy(_propVisuals[i].gameObject);
                        continue;
                    }
                    if (_propVisuals[i] is TargetVisual tv)
                        tv.SetHit(_propDone[i]);
                    else if (_propVisuals[i] is CrateVisual cv)
                        cv.SetBroken(_propDone[i]);
                    else if (_propVisuals[i] is SparkVisual sv)
                        sv.SetCollected(_propDone[i]);
                }
            }

            // Every client builds the mushrooms in the same order.
            if (_kind == ChallengeKind.Mushrooms && _props.Count > 0)
            {
                // Mushroom visuals are built in prop order, each with its slot index.
                while (_mushrooms.Count < _props.Count)
                {
                    Vector4 m = _props[_mushrooms.Count];
                    _mushrooms.Add(MushroomVisual.Create(new Vector3(m.x, m.y, m.z), (int)m.w));
                }
                foreach (MushroomVisual m in _mushrooms)
                    if (m != null)
                        m.transform.localScale = Vector3.one * scale;
                // Caps are lit only while the challenge is active.
                if (active)
                    MushroomLights();
            }

            // The flag is drawn from the moment the question is answered, and still while fading
            // after the finish.
            if (_kind == ChallengeKind.Flag && _flagStage >= 1 && (active || finished))
            {
                if (_flagVisual == null)
                    _flagVisual = FlagVisual.Create(_wisp);
                _flagVisual.MoveTo(FlagFoot());
                bool held = _flagStage == 1 && LocalCarries();
                // The local carrier sees a smaller flag, at 0.7 of full size.
                _flagVisual.transform.localScale = Vector3.one * scale * (held ? 0.7f : 1f);
            }
            UpdateFlagGuide(active);
            // The base ring has a map dot so players can find the base.
            if (_kind == ChallengeKind.Flag && active && _flagStage >= 0)
            {
                if (_baseVisual == null)
                {
                    _baseVisual = FloorRingVisual.Create(_home, ChallengeRules.FlagBaseRadius,
                        ChallengeProps.Hunt);
                    ChallengeProps.MapDot(_baseVisual.gameObject, ChallengeProps.Hunt);
                }
            }
            else if (_baseVisual != null)
                _baseVisual.transform.localScale = Vector3.one * scale;

            // Retried every tick until the view resolves; the host can also fall back to its own
            // target's transform.
            if (_kind == ChallengeKind.Hunt && active && _huntView != 0 && _beacon == null)
            {
                // Retried every tick until the target's view resolves.
                PhotonView view = PhotonView.Find(_huntView);
                Transform at = view != null ? view.transform
                    : Host && _huntTarget != null && _huntTarget.Enemy != null
                        ? _huntTarget.Enemy.transform : null;
                if (at != null)
                    _beacon = HuntBeacon.Create(at);
            }
            else if (!active && _beacon != null)
            {
                Object.Destroy(_beacon.gameObject);
                _beacon = null;
            }

            // The host reads its own timer, while clients count down to the deadline they were
            // sent.
            float remaining = Host
                ? RemainingNow(Time.time)
                : Mathf.Max(0f, _endsAtLocal - Time.time);
            if (active)
                HudStatus.Show(StatusKey, StatusLine(remaining));
            else
                HudStatus.Clear(StatusKey);
        }

        private static string StatusLine(float remaining)
        {
            // The flag line shows its stage, the question and whether someone carries it.
            if (_kind == ChallengeKind.Flag)
            {
                string line = ChallengeRules.FlagStatus(
                    _flagStage, ChallengeRules.MathText(_qa, _qb, _qop),
                    _carrierView != 0 || (Host && _carrier != null) ? 1 : 0, remaining, Russian);
                // While carrying, the distance to the base is appended in whole metres.
                return _flagStage == 1 && _flagGuideMetres >= 0f
                    ? line + "  " + (Russian ? "БАЗА" : "BASE") + " "
                        + Mathf.RoundToInt(_flagGuideMetres) + " " + (Russian ? "М" : "M")
                    : line;
            }
            string status = ChallengeRules.Status(_kind, _progress, _total, remaining, Russian);
            if (_kind != ChallengeKind.Mushrooms)
                return status;
            // Shows WATCH during the showing, otherwise the step counter and misses.
            string state = MushroomShowing()
                ? (Russian ? "СМОТРИТЕ" : "WATCH")
                : (Russian ? "ШАГ " : "STEP ") + (_step + 1) + "/" + _seq.Count;
            return status + "  " + state + "  "
                + (Russian ? "ОШИБКИ" : "MISSES") + " " + _mistakes + "/"
                + ChallengeRules.MushroomMistakes;
        }

        /// <summary>Light the cap of the slot being shown, off again once all have
        /// shown. The shown slot is recomputed here from the shared start stamp, so
        /// arriving late cannot skip or repeat a new round's first slot.</summary>
        private static void MushroomLights()
        {
            float elapsed = MushroomElapsed();
            // The slot is the 0.9 s window elapsed falls in, and the cap is lit for its first
            // 0.648 s; for example elapsed 2.0 gives slot 2, 0.2 s into its window, so it is lit.
            int slot = elapsed >= 0f && elapsed < _seq.Count * 0.9f
                ? Mathf.FloorToInt(elapsed / 0.9f) : -1;
            bool lit = slot >= 0
                && elapsed - slot * 0.9f < 0.648f;
            for (int i = 0; i < _mushrooms.Count; i++)
                if (_mushrooms[i] != null)
                    _mushrooms[i].Hold(lit && slot < _seq.Count && _seq[slot] == i);
            // Lit(true) fires once per newly shown slot.
            if (slot != _shownSlot)
            {
                _shownSlot = slot;
                if (slot >= 0 && slot < _seq.Count && _seq[slot] < _mushrooms.Count
                    && _mushrooms[_seq[slot]] != null)
                    _mushrooms[_seq[slot]].Lit(true);
            }
            // A finished round turns every cap off, a new mistake flashes them all, and a
            // right step lights its cap.
            if (_shownRound >= 0 && _progress > _shownRound)
            {
                foreach (MushroomVisual m in _mushrooms)
                    if (m != null) m.Lit(false);
            }
            else if (_shownMistakes >= 0 && _mistakes > _shownMistakes)
            {
                foreach (MushroomVisual m in _mushrooms)
                    if (m != null)
                        m.Mistake();
                SemiFunc.UIFocusText(Russian
                    ? "НЕ ТОТ ГРИБ! СМОТРИТЕ ЕЩЁ РАЗ"
                    : "WRONG MUSHROOM! WATCH AGAIN",
                    ChallengeProps.Lose, Color.white, 2.5f);
            }
            else if (_shownStep >= 0 && _step > _shownStep && _step - 1 < _seq.Count
                && _seq[_step - 1] < _mushrooms.Count && _mushrooms[_seq[_step - 1]] != null)
                _mushrooms[_seq[_step - 1]].Lit(true);
            // Remembers what was seen; the first call moves these from -1 to real values without
            // flashing or lighting.
            _shownStep = _step;
            _shownMistakes = _mistakes;
            _shownRound = _progress;
        }

        /// <summary>Whether the local player carries the flag.</summary>
        private static bool LocalCarries()
        {
            // The host knows the carrier directly, while clients resolve the carrier's PhotonView
            // and check ownership.
            if (Host)
                return _carrier != null && _carrier.isLocal;
            if (_carrierView == 0)
                return false;
            PhotonView view = PhotonView.Find(_carrierView);
            return view != null && view.IsMine;
        }

        private static void UpdateFlagGuide(bool active)
        {
            // Hides the guide and forgets the distance when no flag is being carried or the local
            // player is gone.
            if (!active || _kind != ChallengeKind.Flag || _flagStage != 1
                || PlayerAvatar.instance == null || PlayerAvatar.instance.isDisabled)
            {
                if (_flagGuide != null)
                    _flagGuide.enabled = false;
                _flagGuideMetres = -1f;
                return;
            }
            if (Time.time < _flagGuideAt)
                return;
            _flagGuideAt = Time.time + 0.5f;          // replanned twice a second

            // Created once and reused; a shader that cannot be found leaves the default material.
            if (_flagGuide == null)
            {
                GameObject g = new GameObject("IHM Flag Guide");
                _flagGuide = g.AddComponent<LineRenderer>();
                _flagGuide.useWorldSpace = true;
                _flagGuide.widthMultiplier = 0.14f;
                _flagGuide.numCornerVertices = 3;
                _flagGuide.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                _flagGuide.receiveShadows = false;
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                    _flagGuide.material = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                Color c = ChallengeProps.Hunt;
                _flagGuide.startColor = new Color(c.r, c.g, c.b, 0.9f);
                _flagGuide.endColor = new Color(c.r, c.g, c.b, 0.35f);
            }

            Vector3 from = PlayerAvatar.instance.transform.position;
            NavMeshPath path = new NavMeshPath();
            // Both ends are snapped to the navmesh within 3 m; a path with fewer than two corners
            // hides the line.
            if (!NavMesh.SamplePosition(from, out NavMeshHit a, 3f, NavMesh.AllAreas)
                || !NavMesh.SamplePosition(_home, out NavMeshHit b, 3f, NavMesh.AllAreas)
                || !NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path)
                || path.corners.Length < 2)
            {
                _flagGuide.enabled = false;
                _flagGuideMetres = Vector3.Distance(from, _home);   // straight line, no route guess
                return;
            }
            float metres = 0f;
            _flagGuide.positionCount = path.corners.Length;
            for (int i = 0; i < path.corners.Length; i++)
            {
                // Each corner is lifted 12 cm so the line stays above the floor.
                _flagGuide.SetPosition(i, path.corners[i] + Vector3.up * 0.12f);
                if (i > 0)
                    metres += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            }
            _flagGuide.enabled = true;
            _flagGuideMetres = metres;
        }

        /// <summary>A carried flag is in its holder's hand; the base flag rests on the red
        /// ring.</summary>
        private static Vector3 FlagFoot()
        {
            // A carried flag is placed by its holder, a planted one sits at the base, and
            // otherwise it stands at the shrine or lies where it was dropped.
            PlayerAvatar holder = null;
            if (Host)
                holder = _carrier;
            else if (_carrierView != 0)
            {
                PhotonView view = PhotonView.Find(_carrierView);
                holder = view != null ? view.GetComponent<PlayerAvatar>() : null;
            }
            if (holder != null && _flagStage == 1)
            {
                // The local carrier sees it at the lower corner of the view.
                Camera cam = holder.isLocal ? Camera.main : null;
                // The local carrier sees it 0.5 m right, 0.85 m ahead and 1.45 m below the camera;
                // other players see it 1.1 m up and 0.25 m behind the holder.
                return cam != null
                    ? cam.transform.position + cam.transform.right * 0.5f
                        + cam.transform.forward * 0.85f - cam.transform.up * 1.45f
                    : holder.transform.position + Vector3.up * 1.1f
                        - holder.transform.forward * 0.25f;
            }
            if (_flagStage == 2)
                return _home;
            return (_wisp - (_shrine + Vector3.up * 1.05f)).sqrMagnitude < 0.01f
                ? _shrine + Vector3.up * 0.9f               // still at the shrine
                : _wisp - Vector3.up * 0.1f;
        }

        private static string ShrineLabel()
        {
            // The prompt with the interact key is added only within the prompt radius.
            string name = ChallengeRules.Name(_kind, Russian).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            if (!Near(SemiFunc.PlayerAvatarLocal(), ChallengeRules.PromptRadius))
                return name;
            string key;
            // If the key name cannot be read, "E" is shown.
            try { key = SemiFunc.InputDisplayReplaceTags("[interact]", "", ""); }
            catch { key = "E"; }
            return "[" + key + "] " + (Russian ? "НАЧАТЬ" : "START") + " · " + name;
        }

        /// <summary>One HUD message per change, shown to everyone by their own avatar.</summary>
        private static void ShowMessages()
        {
            // Each phase change shows its message once; _shownProgress is reset so the waves
            // message does not repeat.
            if (_phase != _shownPhase)
            {
                if (_phase == ChallengePhase.Active)
                    SemiFunc.UIFocusText(ChallengeRules.Name(_kind, Russian).ToUpper(System.Globalization.CultureInfo.InvariantCulture) + ": "
                        + (_kind == ChallengeKind.Flag ? ChallengeRules.MathText(_qa, _qb, _qop) + " = ? " : "")
                        + ChallengeRules.Goal(_kind, _total, Russian),
                        ChallengeProps.Gold, Color.white, 5f);
                else if (_phase == ChallengePhase.Won)
                    SemiFunc.UIFocusText((Russian ? "ИСПЫТАНИЕ ПРОЙДЕНО: " : "CHALLENGE COMPLETE: ")
                        + ChallengeRules.RewardText(_reward, Russian).ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                        ChallengeProps.Win, Color.white, 4f);
                else if (_phase == ChallengePhase.Lost)
                    SemiFunc.UIFocusText(Russian ? "ИСПЫТАНИЕ ПРОВАЛЕНО" : "CHALLENGE FAILED",
                        ChallengeProps.Lose, Color.white, 3f);
                _shownPhase = _phase;
                _shownProgress = _progress;
            }

            // Announced once per change - the flag's callout to get it is shown above.
            if (_kind == ChallengeKind.Flag && _phase == ChallengePhase.Active && _flagStage != _shownStage)
            {
                // Requires a stage already seen, so a client first seeing stage 1 is not told the
                // answer was correct.
                if (_shownStage >= 0 && _flagStage == 1)
                    SemiFunc.UIFocusText(Russian
                        ? "ВЕРНО! ВОЗЬМИТЕ ФЛАГ У СВЯТИЛИЩА И НЕСИТЕ К КРАСНОМУ КРУГУ"
                        : "CORRECT! TAKE THE FLAG FROM THE SHRINE TO THE RED RING",
                        ChallengeProps.Win, Color.white, 4f);
                else if (_flagStage == 2)
                    SemiFunc.UIFocusText(Russian
                        ? "ФЛАГ УСТАНОВЛЕН! ПРОДЕРЖИТЕСЬ 2 МИНУТЫ, НИКТО НЕ ДОЛЖЕН УМЕРЕТЬ"
                        : "FLAG PLANTED! HOLD FOR 2 MINUTES, NOBODY MAY DIE",
                        ChallengeProps.Hunt, Color.white, 4f);
                _shownStage = _flagStage;
            }
            // Announces the coming wave, for example progress 1 of 3 shows "WAVE 2/3".
            if (_kind == ChallengeKind.Waves && _phase == ChallengePhase.Active
                && _progress != _shownProgress)
            {
                _shownProgress = _progress;
                if (_progress > 0 && _progress < _total)
                    SemiFunc.UIFocusText((Russian ? "ВОЛНА " : "WAVE ") + (_progress + 1) + "/" + _total,
                        ChallengeProps.Hunt, Color.white, 3f);
            }
        }

        /// <summary>
        /// Box around the shrine that aim rays are tested against for pings.
        /// </summary>
        private static readonly Vector3 PingSize = new Vector3(1.1f, 1.5f, 1.1f);

        /// <summary>Whether an aim ray is on the shrine, for pings.</summary>
        internal static bool TryAim(Ray ray, float maxDistance, out Vector3 marker, out float distance)
        {
            marker = default;
            distance = 0f;
            // No ping target when there is no shrine, it is finished, belongs to another level, or
            // is not drawn.
            if (!_has || _phase >= ChallengePhase.Won || _key != LevelKey()
                || _shrineVisual == null)
                return false;
            // The ray is tested against a box at the shrine's yaw, up to maxDistance.
            if (!PingTargets.RayBox(ray, _shrine, _yaw, PingSize, maxDistance, out distance))
                return false;
            marker = _shrine + Vector3.up * 1.1f;
            return true;
        }

        /// <summary>
        /// Returns just the name, or with info also the kind and whether it waits or runs.
        /// </summary>
        internal static string PingLabel(bool info)
        {
            string name = Russian ? "Святилище испытаний" : "Challenge Shrine";
            if (!info)
                return name;
            string state = _phase == ChallengePhase.Active
                ? (Russian ? "идёт" : "running")
                : (Russian ? "нажмите взаимодействие, чтобы начать" : "press interact to start");
            return name + ": " + ChallengeRules.Name(_kind, Russian) + " (" + state + ")";
        }

        internal static void Flare(float seconds)
        {
            if (_shrineVisual != null)
                _shrineVisual.Flare(seconds);
        }

        // *** CULL, WAVES & HUNT (host spawns) ***

        /// <summary>Host. A wave ends when all its monsters are dead or gone; then the next one
        /// comes after a pause.</summary>
        private static void WavesStep(float now)
        {
            // A wave is cleared when none of its monsters is alive and unrecorded, spawned or with
            // a despawn timer at or below zero.
            if (_waveEnemies.Count > 0)
            {
                bool cleared = true;
                foreach (EnemyParent m in _waveEnemies)
                    if (m != null && !_waveDead.ContainsKey(m) && (m.Spawned || m.DespawnedTimer <= 0f))
                    {
                        cleared = false;
                        break;
                    }
                if (!cleared)
                {
                    // While the wave stands, monsters are sent to investigate the shrine every six
                    // seconds.
                    if (now >= _nextLure)
                    {
                        _nextLure = now + 6f;
                        try { SemiFunc.EnemyInvestigate(_shrine, 45f, false); }
                        catch { }
                    }
                    return;
                }
                // The list is emptied before the next wave, so the cleared monsters no longer
                // count.
                _waveEnemies.Clear();
                _progress++;
                if (ChallengeRules.Done(_progress, _total))
                {
                    Finish(true, "waves");
                    return;
                }
                _nextWaveAt = now + ChallengeRules.WaveBreak;
                Broadcast(true);
                return;
            }
            if (now < _nextWaveAt)
                return;
            // The wave number is progress plus one, so pools and size grow with each wave.
            SpawnWave(_progress + 1, _shrine);
            _nextLure = now + 4f;
            // A wave with no spawns counts as survived, so the challenge still moves on.
            if (_waveEnemies.Count == 0)
            {
                // Nothing could spawn: the wave counts as survived.
                _progress++;
                if (ChallengeRules.Done(_progress, _total))
                {
                    Finish(true, "waves");
                    return;
                }
                _nextWaveAt = now + ChallengeRules.WaveBreak;
            }
        }

        private static List<EnemySetup> WaveSetups(int wave = 1)
        {
            List<EnemySetup> pool = new List<EnemySetup>();
            EnemyDirector director = EnemyDirector.instance;
            if (director == null)
                return pool;

            // Only setups with one to three spawn objects enter the pool.
            void Add(List<EnemySetup> list)
            {
                if (list == null)
                    return;
                foreach (EnemySetup s in list)
                    if (s != null && s.spawnObjects != null && s.spawnObjects.Count > 0
                        && s.spawnObjects.Count <= 3)
                        pool.Add(s);
            }
            // Harder pools join from the second and third wave.
            Add(director.enemiesDifficulty1);
            // Difficulty 2 pools join from wave 2 and difficulty 3 pools from wave 3.
            if (wave >= 2)
                Add(director.enemiesDifficulty2);
            if (wave >= 3)
                Add(director.enemiesDifficulty3);
            // With nothing found, any difficulty will do.
            if (pool.Count == 0)
            {
                Add(director.enemiesDifficulty1);
                Add(director.enemiesDifficulty2);
                Add(director.enemiesDifficulty3);
            }
            return pool;
        }

        /// <summary>Host. Spawns wave monsters at level points 12 to 32 m from the centre,
        /// or at any level point when none is at that distance.</summary>
        private static void SpawnWave(int wave, Vector3 centre, int exactCount = 0)
        {
            List<EnemySetup> setups = WaveSetups(wave);
            if (setups.Count == 0)
                return;

            // Seats are level points 12 to 32 m in a straight line from the centre, outside the
            // truck, the start room and truck rooms.
            List<Vector3> seats = new List<Vector3>();
            List<LevelPoint> all = SemiFunc.LevelPointsGetAll();
            if (all != null)
                foreach (LevelPoint p in all)
                    if (p != null && !p.Truck && !p.inStartRoom
                        && (p.Room == null || !p.Room.Truck))
                    {
                        float d = Vector3.Distance(p.transform.position, centre);
                        if (d >= 12f && d <= 32f)
                            seats.Add(p.transform.position);
                    }
            // With no seat in range, any level point outside the truck and start room is used.
            if (seats.Count == 0 && all != null)
                foreach (LevelPoint p in all)
                    if (p != null && !p.Truck && !p.inStartRoom)
                        seats.Add(p.transform.position);
            if (seats.Count == 0)
                return;

            // An exact count overrides ChallengeRules.WaveSize, which depends on the wave and
            // living players.
            int count = exactCount > 0 ? exactCount : ChallengeRules.WaveSize(wave, Living().Count);
            for (int i = 0; i < count; i++)
            {
                EnemySetup setup = setups[Random.Range(0, setups.Count)];
                Vector3 at = seats[Random.Range(0, seats.Count)];
                // Every spawn object of the chosen setup is spawned at the same seat.
                foreach (PrefabRef prefab in setup.spawnObjects)
                {
                    try
                    {
                        // In multiplayer they spawn as room objects, with spawn data from
                        // EnemyFloaterHalloweenState.
                        GameObject go = SemiFunc.IsMultiplayer()
                            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, at,
                                Quaternion.identity, 0, EnemyFloaterHalloweenState.SpawnData(prefab))
                            : Object.Instantiate(prefab.Prefab, at, Quaternion.identity);
                        EnemyParent parent = go != null ? go.GetComponent<EnemyParent>() : null;
                        if (parent == null)
                            continue;
                        // Marks setup done and the first spawn point used, then teleports the
                        // enemy onto the seat.
                        parent.SetupDone = true;
                        parent.firstSpawnPointUsed = true;
                        Enemy enemy = go.GetComponentInChildren<Enemy>();
                        if (enemy != null)
                            enemy.EnemyTeleported(at);
                        // Only spawns with an EnemyParent are tracked; a failed spawn is logged
                        // and skipped.
                        _waveEnemies.Add(parent);
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogWarning("[Challenge] Wave spawn of " + setup.name + " failed: " + ex.Message);
                    }
                }
            }
            Plugin.Log.LogInfo("[Challenge] Wave " + wave + ": spawned " + _waveEnemies.Count + " monster(s).");
        }

        /// <summary>Remove a dead wave monster after a short death presentation, or every
        /// wave monster at once when a challenge ends.</summary>
        private static void RemoveDeadWaveMonsters(float now, bool all)
        {
            const float deathShowTime = 6f;
            // Returns early when no death is pending and no full removal is asked.
            if (_waveDead.Count == 0 && !(all && _waveEnemies.Count > 0))
                return;

            List<EnemyParent> remove = new List<EnemyParent>();
            // Null entries, every entry on a full removal, and deaths at least six seconds old are
            // removed.
            foreach (KeyValuePair<EnemyParent, float> e in _waveDead)
                if (e.Key == null || all || now - e.Value >= deathShowTime)
                    remove.Add(e.Key);
            // A full removal also takes wave monsters that are still alive.
            if (all)
                foreach (EnemyParent enemy in _waveEnemies)
                    if (!remove.Contains(enemy))
                        remove.Add(enemy);

            foreach (EnemyParent parent in remove)
            {
                _waveDead.Remove(parent);
                _waveEnemies.Remove(parent);
                if (parent == null)
                    continue;
                try
                {
                    // Removed from the director's spawned list before destruction, so the director
                    // does not track a destroyed monster.
                    if (EnemyDirector.instance != null)
                        EnemyDirector.instance.enemiesSpawned.Remove(parent);
                    if (SemiFunc.IsMultiplayer())
                        PhotonNetwork.Destroy(parent.gameObject);
                    else
                        Object.Destroy(parent.gameObject);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("[Challenge] Removing a wave monster failed: " + ex.Message);
                }
            }
        }

        // *** VIGIL, SPARKS & OFFERING ***

        private static void StartVigil()
        {
            // The vigil goal is 40 whole seconds with someone in the ring; the first lure comes
            // after four seconds.
            _total = 40;
            _vigilHeld = 0f;
            _nextLure = Time.time + 4f;
        }

        /// <summary>Time with anyone inside the ring counts; monsters are lured to it.</summary>
        private static void VigilStep(float now)
        {
            bool anyHere = false;
            foreach (PlayerAvatar p in Living())
                if (Near(p, ChallengeRules.VigilRadius))
                {
                    anyHere = true;
                    break;
                }
            // Time counts only on frames with a living player inside the vigil radius.
            if (anyHere)
                _vigilHeld += Time.deltaTime;

            // Every eight seconds monsters within 30 m are sent to investigate the shrine.
            if (now >= _nextLure)
            {
                _nextLure = now + 8f;
                try { SemiFunc.EnemyInvestigate(_shrine, 30f, false); }
                catch { }
            }

            // Progress changes only on a new whole second, so the broadcast signature changes at
            // most once a second.
            int seconds = Mathf.FloorToInt(_vigilHeld);
            if (seconds == _progress)
                return;
            _progress = seconds;
            if (ChallengeRules.Done(_progress, _total))
                Finish(true, "held");
        }

        private static void PlaceSparks()
        {
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (points == null)
                return;
            // Shuffled, so the sparks spread over the level.
            List<LevelPoint> order = new List<LevelPoint>(points);
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            foreach (LevelPoint p in order)
            {
                if (_props.Count >= ChallengeRules.SparkCount)
                    break;
                if (p == null || p.Truck || p.inStartRoom)
                    continue;
                if (p.Room != null && p.Room.Truck)
                    continue;
                // Sparks float 1.1 m above their point, within the min and max distance of the
                // shrine.
                Vector3 at = p.transform.position + Vector3.up * 1.1f;
                float d = Vector3.Distance(at, _shrine);
                if (d < ChallengeRules.SparkMinDistance || d > ChallengeRules.SparkMaxDistance)
                    continue;
                bool apart = true;
                foreach (Vector4 q in _props)
                    if (((Vector3)q - at).sqrMagnitude < 36f)
                    {
                        apart = false;
                        break;
                    }
                if (!apart)
                    continue;
                _props.Add(new Vector4(at.x, at.y, at.z, Random.Range(0f, 6.28f)));
                _propDone.Add(false);
                _propDrift.Add(false);
            }
        }

        private static void ScanSparks()
        {
            List<PlayerAvatar> living = Living();
            // A spark is collected when a point 0.8 m above a player's feet is within the spark
            // radius.
            float grabSquared = ChallengeRules.SparkRadius * ChallengeRules.SparkRadius;
            for (int i = 0; i < _props.Count; i++)
            {
                if (_propDone[i])
                    continue;
                Vector3 at = new Vector3(_props[i].x, _props[i].y, _props[i].z);
                foreach (PlayerAvatar p in living)
                    if ((p.transform.position + Vector3.up * 0.8f - at).sqrMagnitude <= grabSquared)
                    {
                        BreakProp(i);
                        break;
                    }
                // Stops once the last spark finishes the challenge.
                if (_phase != ChallengePhase.Active)
                    return;
            }
        }

        private static float LevelLootValue()
        {
            // Sums the current dollar value of every valuable in the scene.
            float total = 0f;
            foreach (ValuableObject valuable in
                Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                if (valuable != null)
                    total += valuable.dollarValueCurrent;
            return total;
        }

        private static void ScanOffering()
        {
            float worth = 0f;
            float radiusSquared = ChallengeRules.OfferingRadius * ChallengeRules.OfferingRadius;
            foreach (ValuableObject valuable in
                Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (valuable == null)
                    continue;
                Vector3 d = valuable.transform.position - _shrine;
                // Counts valuables from 1 m below to 2.5 m above the shrine floor and within the
                // offering radius horizontally.
                if (d.y < -1f || d.y > 2.5f || d.x * d.x + d.z * d.z > radiusSquared)
                    continue;
                worth += valuable.dollarValueCurrent;
            }
            // Progress is the rounded total value in the ring, so it can also fall when a valuable
            // is taken away or damaged.
            int current = Mathf.RoundToInt(worth);
            if (current == _progress)
                return;            // nothing placed, taken or valued since the last look
            _progress = current;
            if (ChallengeRules.Done(_progress, _total))
                Finish(true, "offered");
        }

        // *** CHAT ANSWERS ***

        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
        private static class ChatReceived
        {
            /// <summary>
            /// Runs on the master client after a chat RPC is received.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(PlayerAvatar __instance, string _message, PhotonMessageInfo _info)
            {
                if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient || __instance == null)
                    return;
                // Only the avatar's owner may speak for it.
                if (__instance.photonView == null || _info.Sender == null
                    || _info.Sender.ActorNumber != __instance.photonView.OwnerActorNr)
                    return;
                OnChat(__instance, _message);
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSend")]
        private static class ChatSentAlone
        {
            /// <summary>
            /// In singleplayer there is no RPC, so the local send is read instead.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(PlayerAvatar __instance, string _message)
            {
                if (SemiFunc.IsMultiplayer())
                    return;
                OnChat(__instance, _message);
            }
        }

        // *** SHOTS ***

        [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
        private static class GunShot
        {
            /// <summary>
            /// On the host, every gun shot is tested from the muzzle to where the bullet ended.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(ItemGun __instance, Vector3 _endPosition)
            {
                if (!Host || __instance == null || __instance.gunMuzzle == null)
                    return;
                OnShot(__instance.gunMuzzle.position, _endPosition);
            }
        }

        private static void OnShot(Vector3 from, Vector3 to)
        {
            // Only targets and crates react to shots.
            if (!_has || _phase != ChallengePhase.Active
                || _kind != ChallengeKind.Targets && _kind != ChallengeKind.Smash)
                return;
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.01f)
                return;
            Ray ray = new Ray(from, delta / length);
            // Drifting targets are placed with TargetVisual.Position at the shared time.
            float now = SharedTime;
            for (int i = 0; i < _props.Count; i++)
            {
                if (_propDone[i])
                    continue;
                Vector4 p = _props[i];
                if (_kind == ChallengeKind.Targets)
                {
                    Vector3 at = TargetVisual.Position(new Vector3(p.x, p.y, p.z),
                        _propDrift[i], p.w, now);
                    // Projects the target onto the shot; it must lie ahead of the muzzle and no
                    // more than 0.5 m past the end point.
                    float along = Vector3.Dot(at - from, ray.direction);
                    if (along < 0f || along > length + 0.5f)
                        continue;
                    // A hit needs the shot to pass within the target hit radius; for example a 0.4
                    // m miss with a 0.5 m radius counts.
                    if ((ray.GetPoint(along) - at).sqrMagnitude
                        <= ChallengeRules.TargetHitRadius * ChallengeRules.TargetHitRadius)
                        BreakProp(i);
                }
                else
                {
                    // Exact hit instead of a fixed-length segment that could pass just
                    // short of a wall's face when fired from behind it.
                    if (PingTargets.RayBox(ray, new Vector3(p.x, p.y, p.z), p.w,
                        CrateVisual.Size + Vector3.one * 0.1f, length + 0.5f, out _))
                        BreakProp(i);
                }
            }
        }
    }
}
