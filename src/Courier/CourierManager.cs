/*
 * Runs a host-decided courier system over Photon. Each client sends its chosen look and its orders
 * as requests; the host, or a single player, keeps one CourierSim for every player whose last look
 * is not negative, ticks them each frame, and broadcasts their packed state and any hidden gacha
 * coin to the other clients. The host also applies those same arrays to its own screen. Every
 * client turns each snapshot into CourierVisual models and the Infos table the HUD reads.
 * Everything is torn down when the world is left, the level object changes, or a non-host hears no
 * state for over three seconds. The static event handlers need Instance, which Awake sets.
 */
namespace IncreaseHardMod.Courier;

using System;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Visuals;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>The couriers, synced over <see cref="StateCode"/> and <see cref="RequestCode"/> events.
/// Requests go to the host, which checks them, decides and answers; only then does anything happen.
/// One courier per player, and everyone sees the same ones.</summary>
internal sealed class CourierManager : MonoBehaviour
{
    /// <summary>
    /// Event code for every host-to-client message. The payload's first byte picks the kind: 0 for
    /// a world snapshot, 1 for a notice to one player, 2 for a head route.
    /// </summary>
    internal const byte StateCode = 163;

    /// <summary>
    /// Event code for client-to-host orders, whose payload is exactly { op byte, int a, int b }.
    /// </summary>
    internal const byte RequestCode = 162;

    /// <summary>
    /// Set in Awake. HandleRequest and HandleState drop events while it is null.
    /// </summary>
    internal static CourierManager Instance;

    /// <summary>Order codes carried in a request.</summary>
    internal enum Op : byte
    {
        /// <summary>
        /// Pet is 1 and each later member counts up from it, so HandleRequest's range check from
        /// Pet to HeadFetch covers exactly these fifteen codes. A member added after HeadFetch
        /// would be rejected until that check is widened.
        /// </summary>
        Pet = 1, Charge, Fetch, Ally, Cart, Dash, Fly, Follow, Look,
        Stash, Unstash, Coin, Store, HeadTrail, HeadFetch,
    }

    /// <summary>The latest state per courier as received: health, cooldowns, job and backpack, kept here so the HUD can
    /// read them.</summary>
    internal struct Info
    {
        /// <summary>
        /// Hp and MaxHp come straight from the host's sim at send time.
        /// </summary>
        public float Hp;
        public float MaxHp;
        /// <summary>
        /// Seconds left, computed by the host as max(0, readyAt − now). It only changes when the
        /// next snapshot is applied.
        /// </summary>
        public float DashLeft;

        /// <summary>
        /// Seconds left before the knocked-out courier is back, computed the same way as DashLeft.
        /// </summary>
        public float DownLeft;
        public CourierJob Job;

        public bool Flying;
        /// <summary>
        /// Taken from the Down bit of the flags byte. Flying has its own byte.
        /// </summary>
        public bool Down;

        /// <summary>
        /// Slots is sent as one byte.
        /// </summary>
        public int Slots;
        /// <summary>
        /// The host's StashLabels string split on '|'. It is an empty array when that string is
        /// null or empty.
        /// </summary>
        public string[] Stash;
    }

    /// <summary>
    /// Host only: the simulation for each owner's actor number. Clients never fill it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, CourierSim> _sims = new System.Collections.Generic.Dictionary<int, CourierSim>();

    /// <summary>
    /// Host only: the last look each actor asked for. A negative value means that player gets no
    /// courier. ClearAll leaves this table alone, so looks survive level changes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, int> _looks = new System.Collections.Generic.Dictionary<int, int>();

    /// <summary>
    /// Every client: the model built for each actor from the latest state.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, CourierVisual> _visuals = new System.Collections.Generic.Dictionary<int, CourierVisual>();

    /// <summary>
    /// Kept in step with _visuals by Apply, which adds and removes entries for the same actors.
    /// </summary>
    internal readonly System.Collections.Generic.Dictionary<int, Info> Infos = new System.Collections.Generic.Dictionary<int, Info>();

    /// <summary>
    /// Reset to int.MinValue on every new level so that Update sends the current look again.
    /// </summary>
    private int _sentLook = int.MinValue;

    /// <summary>
    /// Throttles state events to one every 0.1 s.
    /// </summary>
    private float _nextSend;

    /// <summary>
    /// Time of the last accepted snapshot. Update compares it against the three-second timeout for
    /// non-hosts.
    /// </summary>
    private float _lastState;

    /// <summary>
    /// The LevelGenerator seen last. A different object means a new level has started.
    /// </summary>
    private UnityEngine.Object _level;

    private readonly CourierMenu _menu = new CourierMenu();

    /// <summary>
    /// Added lazily to this GameObject the first time a route is shown.
    /// </summary>
    private CourierHeadRoute _headRoute;

    /// <summary>
    /// Host coin id, drawn from 1 up. On the wire, 0 means there is no coin.
    /// </summary>
    private int _coinId;

    private bool _coinActive;

    private UnityEngine.Vector3 _coinPos;

    private CourierCoin _coinVisual;

    /// <summary>
    /// Earliest time this client may send another claim for the coin it is touching.
    /// </summary>
    private float _nextClaim;

    /// <summary>
    /// Set once per level so the coin reminder shows at most once.
    /// </summary>
    private bool _coinHinted;

    /// <summary>
    /// Id of the coin drawn on this client, or 0 when none is drawn.
    /// </summary>
    private int _shownCoin;

    /// <summary>
    /// Holding the pet button repeats a pat no sooner than this time.
    /// </summary>
    private float _nextPet;

    private void Awake()
    {
        Instance = this;

        CourierGacha.GiveStarterCoin();
    }

    /// <summary>
    /// Photon owner actor number, or 0 when the avatar or its view is missing.
    /// </summary>
    internal static int ActorOf(PlayerAvatar p)
      => p == null || p.photonView == null ? 0 : p.photonView.OwnerActorNr;

    internal static int LocalActor => ActorOf(PlayerAvatar.instance);

    internal static bool Ru => Localization.GameLanguage.Russian;

    /// <summary>
    /// Picks the Russian text when the game language is Russian. Every player-facing string here
    /// goes through it.
    /// </summary>
    internal static string L(string en, string ru) => Ru ? ru : en;

    /// <summary>
    /// True only when the level has generated, the local avatar exists, and the run is in a level,
    /// the shop or the lobby. Any exception from the game's singletons counts as not in the world.
    /// </summary>
    private static bool InWorld()
    {
        try
        {
            return LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && PlayerAvatar.instance != null
              && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
        }
        catch { return false; }
    }

    private void Update()
    {
        // Outside the world all couriers and the coin are removed and the menu closes. Nothing
        // else runs this frame.
        if (!InWorld())
        {
            if (_sims.Count > 0 || _visuals.Count > 0)
            {
                ClearAll();
            }

            _menu.Close();

            return;
        }

        UnityEngine.Object lvl = LevelGenerator.Instance;
        // A new level starts from nothing. The host rolls the coin only after ClearAll, so the new
        // coin is not wiped straight away.
        if (lvl != _level)
        {
            ClearAll();
            _level = lvl;
            _sentLook = int.MinValue;
            _coinHinted = false;
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                PlaceCoin();
            }
        }

        // Runs before the look and host work, but only fires once gameplay is ready.
        CoinReminder();

        var look = CourierGacha.LookToSend();
        // On the host, Request calls Handle directly, so the host's own look lands in _looks just
        // like a client's.
        if (look != _sentLook)
        {
            _sentLook = look;
            Request(Op.Look, look, 0);
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Turning the courier option off on the host drops every sim. The next snapshots then
            // carry none, and each client's Apply removes its models.
            if (ModConfig.CourierEnabled.Value)
            {
                HostTick();
            }
            else if (_sims.Count > 0)
            {
                ClearAll();
            }
        }
        else if (Time.time - _lastState > 3f && _visuals.Count > 0)
        {
            // The host stopped sending state.
            ClearAll();
        }

        // Petting, coin pickup and the menu run on every client, host or not, after the state work
        // above.
        PetInput();

        CoinTick();

        _menu.Tick(this);
    }

    /// <summary>Only says it when there is something it could actually do with one.</summary>
    private void CoinReminder()
    {
        // Returns without hinting until the option is on and gameplay is ready.
        if (_coinHinted || !ModConfig.CourierEnabled.Value || !LevelInfoHud.GameplayReady)
        {
            return;
        }

        // Marked as shown before the coin count is checked, so a level that starts with no coins
        // uses up its one hint.
        _coinHinted = true;

        var n = CourierGacha.Coins;
        if (n <= 0)
        {
            return;
        }

        var key = ModConfig.CourierMenuKey.Value.ToString();

        HudNotify.Toast(
          L($"{n} GACHA COIN{(n == 1 ? "" : "S")} TO SPEND: PRESS [{key}] TO PULL A COURIER", $"МОНЕТ ГАЧИ: {n}. НАЖМИТЕ [{key}], ЧТОБЫ ПОЛУЧИТЬ КУРЬЕРА"),
          HudStyle.Title,
          6f,
          "courier_coin_hint");
    }

    /// <summary>
    /// Clears host and client state together. _looks and _sentLook are left as they are.
    /// </summary>
    private void ClearAll()
    {
        _headRoute?.Clear();

        foreach (var v in _visuals.Values)
        {
            if (v != null)
            {
                Destroy(v.gameObject);
            }
        }

        _visuals.Clear();
        _sims.Clear();
        Infos.Clear();

        // Hides the host's coin. The coin is only placed again when a new level is detected.
        _coinActive = false;
        if (_coinVisual != null)
        {
            Destroy(_coinVisual.gameObject);
        }
    }

    /// <summary>
    /// Tries the truck's level path first, then the truck safety spawn point, then the local
    /// player, and finally the origin. Exceptions from the first two fall through to the player.
    /// </summary>
    private static Vector3 TruckPoint()
    {
        try
        {
            if (LevelGenerator.Instance != null && LevelGenerator.Instance.LevelPathTruck != null)
            {
                return LevelGenerator.Instance.LevelPathTruck.transform.position;
            }

            if (TruckSafetySpawnPoint.instance != null)
            {
                return TruckSafetySpawnPoint.instance.transform.position;
            }
        }
        catch { }

        return PlayerAvatar.instance == null ? Vector3.zero : PlayerAvatar.instance.transform.position;
    }

    /// <summary>Host only. Keeps one courier for every player that has sent a look, advances them all, and tells everyone
    /// where they are.</summary>
    private void HostTick()
    {
        // No player list means no tick at all: sims neither move nor get sent this frame.
        var list = GameDirector.instance == null ? null : GameDirector.instance.PlayerList;
        if (list == null)
        {
            return;
        }

        var present = new System.Collections.Generic.HashSet<int>();
        foreach (var p in list)
        {
            if (p == null)
            {
                continue;
            }

            var actor = ActorOf(p);
            // Players with no look, or a negative one, are left out of present, so any courier
            // they had is removed below.
            if (!_looks.TryGetValue(actor, out var have) || have < 0)
            {
                continue;
            }

            present.Add(actor);

            if (!_sims.TryGetValue(actor, out var sim))
            {
                // Starts just behind its owner.
                var at = CourierSim.Ground(p.transform.position - (p.transform.forward * 1.2f));
                // The last argument records whether the run was on a level when the courier was
                // made.
                _sims[actor] = sim = new CourierSim(actor, p, at, SemiFunc.RunIsLevel());
            }

            // Refreshed every frame so the sim always holds the avatar currently in PlayerList.
            sim.Owner = p;
        }

        // Removals are collected first, because removing from a Dictionary while enumerating its
        // keys throws.
        var gone = new System.Collections.Generic.List<int>();
        foreach (var actor in _sims.Keys)
        {
            if (!present.Contains(actor))
            {
                gone.Add(actor);
            }
        }

        foreach (var actor in gone)
        {
            // A leaving player's courier has its job cancelled and its backpack emptied before it
            // is dropped.
            _sims[actor].Cancel();
            _sims[actor].UnstashAll();
            _sims.Remove(actor);
        }

        var point = TruckPoint();
        var dt = Time.deltaTime;
        foreach (var sim in _sims.Values)
        {
            // Each sim steps with the frame time and the truck point. A non-null result is a
            // notice for that courier's owner.
            var said = sim.Tick(dt, point);
            if (said.HasValue)
            {
                Notify(sim.Actor, said.Value.notice, said.Value.arg);
            }
        }

        // The state, packed into one flat array per field type.
        var n = _sims.Count;
        // Layout per courier i: floats[8i..8i+7] hold x, y, z, yaw, hp, dash seconds left, down
        // seconds left and maxHp. bytes[5i..5i+4] hold flags, mood, job, flying and slots. For
        // example, the second courier (i = 1) uses floats 8–15 and bytes 5–9. HandleState checks
        // these exact lengths, so both sides must change together.
        var actors = new int[n];
        var floats = new float[n * 8];
        var bytes = new byte[n * 5];
        var looks = new int[n];
        var stash = new string[n];

        var i = 0;
        foreach (var sim in _sims.Values)
        {
            actors[i] = sim.Actor;
            floats[i * 8] = sim.Pos.x;
            floats[(i * 8) + 1] = sim.Pos.y;
            floats[(i * 8) + 2] = sim.Pos.z;
            floats[(i * 8) + 3] = sim.Yaw;
            floats[(i * 8) + 4] = sim.Hp;
            // Sent as time remaining rather than an absolute time, because Time.time differs
            // between machines.
            floats[(i * 8) + 5] = Mathf.Max(0, sim.DashReadyAt - Time.time);
            floats[(i * 8) + 6] = Mathf.Max(0, sim.DownUntil - Time.time);
            floats[(i * 8) + 7] = sim.MaxHp;
            bytes[i * 5] = (byte)sim.Flags;
            bytes[(i * 5) + 1] = (byte)sim.Mood;
            bytes[(i * 5) + 2] = (byte)sim.Job;
            bytes[(i * 5) + 3] = (byte)(sim.Flying ? 1 : 0);
            bytes[(i * 5) + 4] = (byte)sim.Slots;
            stash[i] = sim.StashLabels();
            // Every sim was made for an actor with a look, so the fallback of 0 covers only a look
            // removed since then.
            looks[i] = _looks.TryGetValue(sim.Actor, out var lk) ? lk : 0;
            i++;
        }

        // Empty when there is no coin. ApplyCoin treats that, or an id of 0, as no coin.
        var coinAt = _coinActive ? new[] { _coinPos.x, _coinPos.y, _coinPos.z } : new float[0];

        // The host's own screen, alongside the event it is about to send (the event goes to the others only).
        Apply(actors, floats, bytes, looks, stash);
        ApplyCoin(_coinActive ? _coinId : 0, coinAt);

        // Snapshots are only sent in multiplayer while in a room, at most every 0.1 s. Unreliable
        // sending is enough because each snapshot fully replaces the one before.
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && Time.time >= _nextSend)
        {
            _nextSend = Time.time + 0.1f;
            PhotonNetwork.RaiseEvent(
              StateCode,
              new object[] { (byte)0, actors, floats, bytes, looks, stash, _coinActive ? _coinId : 0, coinAt },
              new RaiseEventOptions { Receivers = ReceiverGroup.Others },
              SendOptions.SendUnreliable);
        }
    }

    /// <summary>Notices go only to the player they are about, since the host hears every courier but most are not theirs to
    /// report.</summary>
    private void Notify(int actor, CourierNotice notice, string arg)
    {
        // The host's own notices, and every notice in single player, are shown here without a
        // network trip.
        if (actor == LocalActor || !SemiFunc.IsMultiplayer())
        {
            ShowNotice(actor, notice, arg);

            return;
        }

        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        // Kind 1 goes only to the affected player and is sent reliably, because a notice is sent
        // once and not repeated.
        PhotonNetwork.RaiseEvent(
          StateCode,
          new object[] { (byte)1, actor, (byte)notice, arg ?? "" },
          new RaiseEventOptions { TargetActors = new[] { actor } },
          SendOptions.SendReliable);
    }

    /// <summary>Runs on the host: takes one request apart, checks the sender, and either acts or sends back why not.</summary>
    private void Handle(int sender, Op op, int a, int b)
    {
        // Look and Coin need no courier of the sender's own, so they are handled before the sim
        // lookup.
        if (op == Op.Look)
        {
            // The value is stored as sent. A negative look removes this player's courier on the
            // next HostTick.
            _looks[sender] = a;

            return;
        }

        if (op == Op.Coin)
        {
            // a is the id of the coin the sender claims to be touching.
            ClaimCoin(sender, a);

            return;
        }

        if (op == Op.Pet)
        {
            // Anyone may pet anyone's courier.
            if (_sims.TryGetValue(a, out var petted))
            {
                petted.Petted();
            }

            return;
        }

        // Any other order from a player with no courier is dropped without a reply.
        if (!_sims.TryGetValue(sender, out var sim))
        {
            return;
        }

        // Checked before the Down test, so a knocked-out courier can still hand items back.
        if (op == Op.Unstash)
        {
            // Takes one item back out of the courier's backpack.
            if (sim.TryUnstash(a))
            {
                Notify(sender, CourierNotice.Stashed, "-");
            }

            return;
        }

        if (sim.Down)
        {
            // The reason travels as its byte value written in decimal text. ShowNotice parses it
            // back.
            Notify(sender, CourierNotice.Refused, ((byte)CourierReason.KnockedOut).ToString());

            return;
        }

        // Orders that work only on a level. Dash, Fly, Follow and Unstash also work in the shop or
        // lobby.
        var needsLevel = op == Op.Charge || op == Op.Fetch || op == Op.Ally || op == Op.Cart || op == Op.Stash || op == Op.Store || op == Op.HeadTrail || op == Op.HeadFetch;
        if (needsLevel && !SemiFunc.RunIsLevel())
        {
            Notify(sender, CourierNotice.Refused, ((byte)CourierReason.LevelsOnly).ToString());

            return;
        }

        PhysGrabObject item = null;
        // For these orders a is a PhotonView id. An unknown id leaves item null, and the matching
        // Try method decides what to reply.
        if (op == Op.Charge || op == Op.Fetch || op == Op.Ally || op == Op.Stash || op == Op.Store)
        {
            var view = PhotonView.Find(a);
            if (view != null)
            {
                item = view.GetComponent<PhysGrabObject>();
            }

            // Without this two couriers could answer the same item.
            if (item != null && ReservedByAnother(sim, item))
            {
                Notify(sender, CourierNotice.Refused, ((byte)CourierReason.ItemBusy).ToString());

                return;
            }
        }

        // Each Try returns a refusal reason, or null when the order was accepted. b == 1 is passed
        // as a flag for Charge, b is a teammate's actor for Ally, and a non-zero a turns flying on
        // for Fly. Follow and the others have no case and give null.
        var why = op switch
        {
            Op.Charge => sim.TryCharge(item, b == 1),
            Op.Fetch => sim.TryFetch(item),
            Op.Ally => sim.TryAlly(item, FindPlayer(b)),
            Op.Cart => sim.TryCart(),
            Op.Dash => sim.TryDash(),
            Op.Fly => sim.TryFly(a != 0),
            Op.Stash => sim.TryStash(item),
            Op.Store => sim.TryStore(item),
            Op.HeadTrail => FindHead(sim, false),
            Op.HeadFetch => FindHead(sim, true),
            _ => null,
        };

        // Follow drops whatever it was doing.
        if (op == Op.Follow)
        {
            sim.Cancel();
        }

        // A refusal takes priority. Otherwise Stash gets its own notice, and only level orders get
        // "started", so Dash, Fly and Follow succeed silently.
        if (why.HasValue)
        {
            Notify(sender, CourierNotice.Refused, ((byte)why.Value).ToString());
        }
        else if (op == Op.Stash)
        {
            // "+" selects the put-away wording in ShowNotice; "-" selects the hand-back wording.
            Notify(sender, CourierNotice.Stashed, "+");
        }
        else if (needsLevel && op != Op.HeadTrail)
        {
            // Head trails say their own thing when the route is shown.
            Notify(sender, CourierNotice.Started, ((byte)op).ToString());
        }
    }

    /// <summary>True when some other courier is already carrying, wearing or otherwise holding that item.</summary>
    private bool ReservedByAnother(CourierSim sim, PhysGrabObject item)
    {
        // Scans every sim. The sim passed in is skipped, so re-ordering one's own item is not
        // blocked.
        foreach (var other in _sims.Values)
        {
            if (other != sim && other.HasItem(item))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Finds the player head with the shortest route from <paramref name="sim"/>'s owner, and either shows the
    /// route (<paramref name="carry"/> false) or takes the head and brings it back.</summary>
    private CourierReason? FindHead(CourierSim sim, bool carry)
    {
        // The perk level is read from the sim under a different key for carrying and for showing
        // the trail.
        if (sim.Level(carry ? "IHM_ST_CourierHeadFetch" : "IHM_ST_CourierHeadTrail") <= 0)
        {
            return CourierReason.NeedPerk;
        }

        // A disabled owner has no position to route from, so it gets the same answer as finding no
        // head.
        if (sim.Owner == null || sim.Owner.isDisabled || GameDirector.instance == null)
        {
            return CourierReason.NoHead;
        }

        var from = sim.Owner.transform.position;
        PlayerDeathHead best = null;
        Vector3[] bestRoute = null;
        var bestLen = float.PositiveInfinity;
        var tooFar = false;
        var busy = false;

        foreach (var p in GameDirector.instance.PlayerList)
        {
            // The owner's own head is never a target, and only heads CourierHeadRoute.Active
            // accepts are considered.
            if (p == null || p == sim.Owner || !CourierHeadRoute.Active(p.playerDeathHead))
            {
                continue;
            }

            var head = p.playerDeathHead;
            // Routes run from the owner's position to the head's grab midpoint. Heads with no path
            // are skipped.
            var route = CourierHeadRoute.Path(from, head.physGrabObject.midPoint);
            if (route == null || route.Length == 0)
            {
                continue;
            }

            // Carrying is limited to heads within a few rooms.
            if (carry && !CourierHeadRoute.WithinRoomLimit(route))
            {
                tooFar = true;

                continue;
            }

            // A head the courier cannot pick up, or that another courier holds, is skipped when
            // carrying. Showing the trail does not check this.
            if (carry && (!CourierSim.CanPickUp(head.physGrabObject) || ReservedByAnother(sim, head.physGrabObject)))
            {
                busy = true;

                continue;
            }

            // The winner is the shortest route length, not the straight-line distance.
            var len = CourierHeadRoute.Length(route);
            if (len < bestLen)
            {
                bestLen = len;
                best = head;
                bestRoute = route;
            }
        }

        if (best == null)
        {
            // Reasons are ranked: busy beats too far, which beats none. For example, one head too
            // far away plus one held by another courier gives ItemBusy.
            return busy ? CourierReason.ItemBusy : tooFar ? CourierReason.HeadTooFar : CourierReason.NoHead;
        }

        if (carry)
        {
            // Takes the head and brings it back.
            sim.FetchHead(best);
        }
        else
        {
            // A head with no PhotonView is sent with view id 0.
            SendHeadRoute(sim.Actor, best.photonView == null ? 0 : best.photonView.ViewID, bestRoute);
        }

        return null;
    }

    /// <summary>Sends the route to a found head to one player. <paramref name="route"/> is the corners in order from the
    /// owner; it goes out once per request and is drawn by whoever receives it.</summary>
    private void SendHeadRoute(int actor, int headView, Vector3[] route)
    {
        // The host's own player, and a single player, draw the route directly.
        if (!SemiFunc.IsMultiplayer() || actor == LocalActor)
        {
            ShowHeadRoute(headView, route);

            return;
        }

        // Routes longer than MaxCorners are not sent, because HandleState would reject them
        // anyway.
        if (!PhotonNetwork.InRoom || route.Length > CourierHeadRoute.MaxCorners)
        {
            return;
        }

        // Corner i goes into flat[3i..3i+2]. For example, three corners become nine floats.
        var flat = new float[route.Length * 3];
        for (var i = 0; i < route.Length; i++)
        {
            flat[i * 3] = route[i].x;
            flat[(i * 3) + 1] = route[i].y;
            flat[(i * 3) + 2] = route[i].z;
        }

        PhotonNetwork.RaiseEvent(
          StateCode,
          new object[] { (byte)2, headView, flat },
          new RaiseEventOptions { TargetActors = new[] { actor } },
          SendOptions.SendReliable);
    }

    /// <summary>Draws the route to the head, either from the host's own answer or off a host's event.</summary>
    private void ShowHeadRoute(int headView, Vector3[] route)
    {
        if (_headRoute == null)
        {
            // The route drawer is added to this GameObject once and reused after that.
            _headRoute = gameObject.AddComponent<CourierHeadRoute>();
        }

        _headRoute.Show(headView, route);

        HudNotify.Toast(L("FOLLOW THE TRAIL TO THE HEAD", "СЛЕДУЙТЕ ПО ЛИНИИ К ГОЛОВЕ"), HudStyle.Info, 3f, "courier");
    }

    /// <summary>The player's avatar by actor, if they are in the room.</summary>
    internal static PlayerAvatar FindPlayer(int actor)
    {
        var list = GameDirector.instance == null ? null : GameDirector.instance.PlayerList;
        if (list != null)
        {
            foreach (var p in list)
            {
                if (p != null && ActorOf(p) == actor)
                {
                    return p;
                }
            }
        }

        return null;
    }

    /// <summary>Asks for an order: answered directly when this client is the host, otherwise sent to them.</summary>
    internal void Request(Op op, int a, int b)
    {
        // The host acts as its own sender, using its local actor number.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            Handle(LocalActor, op, a, b);

            return;
        }

        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        // Sent reliably to the master client only, with the same three-part shape that
        // HandleRequest checks.
        PhotonNetwork.RaiseEvent(
          RequestCode,
          new object[] { (byte)op, a, b },
          new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
          SendOptions.SendReliable);
    }

    /// <summary>A request arrived here: only meaningful when this client is the host.</summary>
    internal static void HandleRequest(EventData e)
    {
        // With the option off on this client, every request is ignored.
        if (Instance == null || !ModConfig.CourierEnabled.Value)
        {
            return;
        }

        // Only the exact types and count are accepted. Anything else is dropped silently.
        if (e.CustomData is not object[] data || data.Length != 3 || data[0] is not byte op || data[1] is not int a || data[2] is not int b)
        {
            return;
        }

        // A value that is not a courier order is ignored.
        if (op < (byte)Op.Pet || op > (byte)Op.HeadFetch)
        {
            return;
        }

        // e.Sender, Photon's actor number for the sender, decides whose courier receives the
        // order; nothing in the payload does.
        Instance.Handle(e.Sender, (Op)op, a, b);
    }

    /// <summary>A broadcast of the world, refreshing the visuals and the HUD's view of it.</summary>
    internal static void HandleState(EventData e)
    {
        if (Instance == null)
        {
            return;
        }

        // Anything without a leading kind byte is dropped.
        if (e.CustomData is not object[] data || data.Length == 0 || data[0] is not byte kind)
        {
            return;
        }

        // A snapshot is accepted only with exactly the HostTick layout, at most 64 couriers, and
        // either no coin or exactly three coordinates. With 2 couriers, for example, f must hold
        // 16 floats and b 10 bytes.
        if (kind == 0 && data.Length == 8
          && data[1] is int[] actors && data[2] is float[] f && data[3] is byte[] b && data[4] is int[] lk && data[5] is string[] st && data[6] is int coinId && data[7] is float[] coinAt
          && actors.Length <= 64 && f.Length == actors.Length * 8 && b.Length == actors.Length * 5 && lk.Length == actors.Length && st.Length == actors.Length
          && (coinAt.Length == 0 || coinAt.Length == 3))
        {
            // Only drawn while in a level, the shop or the lobby.
            if (!InWorld())
            {
                return;
            }

            // Only valid snapshots received in the world reset the three-second timeout.
            Instance._lastState = Time.time;
            Instance.Apply(actors, f, b, lk, st);

            Instance.ApplyCoin(coinId, coinAt);
        }
        else if (kind == 1 && data.Length == 4 && data[1] is int actor && data[2] is byte notice && data[3] is string arg && arg.Length < 200)
        {
            // Notices about anyone else are dropped in ShowNotice.
            ShowNotice(actor, (CourierNotice)notice, arg);
        }
        else if (kind == 2 && data.Length == 3 && data[1] is int headView && data[2] is float[] flat
          && flat.Length is >= 3 and <= CourierHeadRoute.MaxCorners * 3 && flat.Length % 3 == 0 && InWorld())
        {
            // The route to a teammate's head, from the host that found it.
            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            // The reverse of SendHeadRoute's flattening: corner i comes from flat[3i..3i+2].
            var route = new Vector3[flat.Length / 3];
            for (var i = 0; i < route.Length; i++)
            {
                route[i] = new Vector3(flat[i * 3], flat[(i * 3) + 1], flat[(i * 3) + 2]);
            }

            Instance.ShowHeadRoute(headView, route);
        }
    }

    /// <summary>
    /// Makes or restyles one model per actor, drives it from the arrays, and rebuilds that actor's
    /// Info. Actors missing from this snapshot lose both.
    /// </summary>
    private void Apply(int[] actors, float[] f, byte[] b, int[] looks, string[] stash)
    {
        var seen = new System.Collections.Generic.HashSet<int>();
        for (var i = 0; i < actors.Length; i++)
        {
            var actor = actors[i];
            seen.Add(actor);

            // v == null also covers a model that Unity has destroyed elsewhere.
            if (!_visuals.TryGetValue(actor, out var v) || v == null)
            {
                try
                {
                    _visuals[actor] =
                      v = CourierVisual.Create(looks[i]);
                }
                catch (Exception e)
                {
                    // A failed build leaves that actor with no model or Info this time. The actor
                    // stays in seen and the build is tried again on the next snapshot.
                    Plugin.Log.LogError($"[Courier] Could not build the courier model: {e.Message}");

                    continue;
                }
            }
            else if (v.Look != looks[i])
            {
                v.SetLook(looks[i]);
            }

            v.Drive(new Vector3(f[i * 8], f[(i * 8) + 1], f[(i * 8) + 2]), f[(i * 8) + 3], (CourierFlags)b[i * 5], (CourierMood)b[(i * 5) + 1]);

            Infos[actor] = new Info
            {
                Hp = f[(i * 8) + 4],
                MaxHp = f[(i * 8) + 7],
                DashLeft = f[(i * 8) + 5],
                DownLeft = f[(i * 8) + 6],
                Job = (CourierJob)b[(i * 5) + 2],
                Flying = b[(i * 5) + 3] != 0,
                Down = (b[i * 5] & (byte)CourierFlags.Down) != 0,
                Slots = b[(i * 5) + 4],
                Stash = string.IsNullOrEmpty(stash[i]) ? new string[0] : stash[i].Split('|'),
            };
        }

        // Collected first, then removed, for the same enumeration reason as in HostTick.
        var gone = new System.Collections.Generic.List<int>();
        foreach (var actor in _visuals.Keys)
        {
            if (!seen.Contains(actor))
            {
                gone.Add(actor);
            }
        }

        foreach (var actor in gone)
        {
            if (_visuals[actor] != null)
            {
                Destroy(_visuals[actor].gameObject);
            }

            _visuals.Remove(actor);
            Infos.Remove(actor);
        }
    }

    /// <summary>A courier's own answer, for this client.</summary>
    private static void ShowNotice(int actor, CourierNotice notice, string arg)
    {
        // In multiplayer, notices about other players' couriers are dropped. In single player
        // every notice is shown.
        if (actor != LocalActor && SemiFunc.IsMultiplayer())
        {
            return;
        }

        // The name comes from the low four bits of this client's own look, whichever courier the
        // notice came from.
        var name = CourierLook.Name(CourierLook.Local & 15).ToUpperInvariant();

        switch (notice)
        {
            case CourierNotice.Refused:
                // Text that does not parse leaves why at 0.
                byte.TryParse(arg, out var why);
                HudNotify.Toast($"{name}: {Reason((CourierReason)why)}", HudStyle.Bad, 3f, "courier");
                Instance?.CallOwn(CourierMood.Sad);
                break;
            case CourierNotice.Started:
                HudNotify.Toast(L($"{name}: ON IT!", $"{name}: УЖЕ БЕГУ!"), HudStyle.Info, 2f, "courier");
                Instance?.CallOwn(CourierMood.Surprised);
                break;
            case CourierNotice.Done:
                // A Done argument is "job|item". A missing or empty item falls back to a generic
                // word, and an unknown job gives "done".
                var parts = (arg ?? "").Split('|');
                byte.TryParse(parts[0], out var job);
                var item = parts.Length > 1 && parts[1].Length > 0 ? parts[1].ToUpperInvariant() : L("ITEM", "ПРЕДМЕТ");
                var what = (CourierJob)job switch
                {
                    CourierJob.Charge => L("CHARGED AND BACK: " + item, "ЗАРЯЖЕНО И ДОСТАВЛЕНО: " + item),
                    CourierJob.Fetch => L("BROUGHT FROM THE TRUCK: " + item, "ПРИНЁС ИЗ МАШИНЫ: " + item),
                    CourierJob.Ally => L("DELIVERED TO TEAMMATE: " + item, "ОТНЁС СОЮЗНИКУ: " + item),
                    CourierJob.Cart => L("THE C.A.R.T. IS HERE", "ТЕЛЕЖКА НА МЕСТЕ"),
                    CourierJob.Store => L("LEFT IN THE TRUCK: " + item, "В МАШИНЕ: " + item),
                    CourierJob.Head => L("BROUGHT BACK THE HEAD", "ПРИНЁС ГОЛОВУ"),
                    CourierJob.Soul => L("SOUL IN THE C.A.R.T.: " + item, "ДУША В ТЕЛЕЖКЕ: " + item),
                    _ => L("DONE", "ГОТОВО"),
                };
                HudNotify.Toast($"{name}: {what}", HudStyle.Good, 3f, "courier");
                break;
            case CourierNotice.Found:
                HudNotify.Toast(L($"{name} FOUND AN UPGRADE: {arg?.ToUpperInvariant()}", $"{name} НАШЁЛ УЛУЧШЕНИЕ: {arg?.ToUpperInvariant()}"), HudStyle.Title, 5f, "courier_find");
                // Any failure while playing the sound is ignored, so the toast still shows.
                try { ItemAudio.Cue("courier_find", 0.45f).Play(PlayerAvatar.instance.transform.position); } catch { }
                break;
            case CourierNotice.Down:
                HudNotify.Toast(L($"{name} WAS KNOCKED OUT: BACK AT THE TRUCK IN {arg} S", $"{name} ВЫБИТ: ВЕРНЁТСЯ К МАШИНЕ ЧЕРЕЗ {arg} С"), HudStyle.Bad, 4f, "courier");
                break;
            case CourierNotice.CoinGot:
                // Adds the coin on the client that receives this notice. Only the claiming player
                // is sent it.
                CourierGacha.AddCoin();
                break;
            case CourierNotice.Stashed:
                HudNotify.Toast(arg == "+" ? L($"{name}: PUT IT IN MY BACKPACK", $"{name}: УБРАЛ В РЮКЗАК") : L($"{name}: HERE YOU GO", $"{name}: ДЕРЖИ"), HudStyle.Good, 2f, "courier");
                break;
            case CourierNotice.Back:
                HudNotify.Toast(L($"{name} IS BACK AT THE TRUCK", $"{name} СНОВА У МАШИНЫ"), HudStyle.Good, 3f, "courier");
                break;
        }
    }

    /// <summary>
    /// Any value not listed here, including 0 from a failed parse, falls back to the generic
    /// refusal.
    /// </summary>
    internal static string Reason(CourierReason r) => r switch
    {
        CourierReason.NotHolding => L("HOLD THE ITEM IN YOUR HANDS FIRST", "СНАЧАЛА ВОЗЬМИТЕ ПРЕДМЕТ В РУКИ"),
        CourierReason.BatteryFull => L("ITS BATTERY IS ALREADY FULL", "ЕГО БАТАРЕЯ УЖЕ ПОЛНАЯ"),
        CourierReason.NoBattery => L("IT HAS NO BATTERY TO CHARGE", "ЕМУ НЕЧЕГО ЗАРЯЖАТЬ"),
        CourierReason.NoStation => L("THE CHARGING STATION IS EMPTY OR MISSING", "ЗАРЯДНАЯ СТАНЦИЯ ПУСТА ИЛИ ЕЁ НЕТ"),
        CourierReason.TooHeavy => L("TOO HEAVY FOR ME", "СЛИШКОМ ТЯЖЕЛО"),
        CourierReason.NotInTruck => L("THAT ITEM IS NOT IN THE TRUCK ANY MORE", "ЭТОГО ПРЕДМЕТА УЖЕ НЕТ В МАШИНЕ"),
        CourierReason.Valuable => L("I DON'T CARRY VALUABLES", "ЦЕННОСТИ Я НЕ НОШУ"),
        CourierReason.NoTeammate => L("NO TEAMMATE TO DELIVER TO", "НЕКОМУ ДОСТАВИТЬ"),
        CourierReason.NoCart => L("NO FREE C.A.R.T. NEARBY", "РЯДОМ НЕТ СВОБОДНОЙ ТЕЛЕЖКИ"),
        CourierReason.NeedPerk => L("NEEDS A COURIER PERK", "НУЖЕН ПЕРК КУРЬЕРА"),
        CourierReason.Cooldown => L("STILL CATCHING MY BREATH", "ЕЩЁ ПЕРЕВОЖУ ДУХ"),
        CourierReason.KnockedOut => L("KNOCKED OUT", "ВЫБИТ"),
        CourierReason.LevelsOnly => L("ONLY ON A LEVEL", "ТОЛЬКО НА УРОВНЕ"),
        CourierReason.Gone => L("THE ITEM IS GONE", "ПРЕДМЕТ ПРОПАЛ"),
        CourierReason.BackpackFull => L("MY BACKPACK IS FULL", "РЮКЗАК ПОЛОН"),
        CourierReason.ItemBusy => L("THAT ITEM IS BUSY", "ПРЕДМЕТ ЗАНЯТ"),
        CourierReason.ChargeTimedOut => L("I BROUGHT IT BACK WITHOUT A FULL CHARGE", "ВЕРНУЛ ПРЕДМЕТ БЕЗ ПОЛНОЙ ЗАРЯДКИ"),
        CourierReason.NoHead => L("NO REACHABLE DEATH HEAD", "НЕТ ДОСТУПНОЙ ГОЛОВЫ"),
        CourierReason.HeadTooFar => L("THE HEAD IS MORE THAN THREE ROOMS AWAY", "ДО ГОЛОВЫ БОЛЬШЕ ТРЁХ КОМНАТ"),
        _ => L("CAN'T DO THAT", "НЕ МОГУ"),
    };

    /// <summary>Has this client's own courier react when it is surprised.</summary>
    private void CallOwn(CourierMood mood)
    {
        // Only Surprised makes the local model react. Other moods change nothing here.
        if (_visuals.TryGetValue(LocalActor, out var v) && v != null && mood == CourierMood.Surprised)
        {
            v.Call();
        }
    }

    /// <summary>Host decides whether a coin is hidden this level, at a level point away from the truck.</summary>
    private void PlaceCoin()
    {
        _coinActive = false;

        // Random.value is compared with the configured chance, so a chance of 0.3 hides a coin on
        // about 30% of levels. Only levels get a coin, not the shop or lobby.
        if (!ModConfig.CourierEnabled.Value || !SemiFunc.RunIsLevel() || UnityEngine.Random.value >= ModConfig.CourierCoinChance.Value)
        {
            return;
        }

        var points = SemiFunc.LevelPointsGetAll();
        if (points == null || points.Count == 0)
        {
            return;
        }

        var truck = TruckPoint();
        // Up to 20 random level points are tried for one at least 25 units from the truck. If
        // every pick is too close, no coin appears this level.
        for (var tries = 0; tries < 20; tries++)
        {
            var p = points[UnityEngine.Random.Range(0, points.Count)];
            if (p == null || Vector3.Distance(p.transform.position, truck) < 25f)
            {
                continue;
            }

            // The coin sits 0.45 units above the ground under the chosen point.
            _coinPos = CourierSim.Ground(p.transform.position) + (Vector3.up * 0.45f);
            // The integer Random.Range excludes its maximum, so ids run from 1 to int.MaxValue − 1
            // and never equal the 0 that means no coin.
            _coinId = UnityEngine.Random.Range(1, int.MaxValue);
            _coinActive = true;
            Plugin.Log.LogInfo($"[Courier] A gacha coin is hidden at {_coinPos}.");

            return;
        }
    }

    private void ClaimCoin(int actor, int id)
    {
        // A claim must name the current coin. Stale or repeated claims after pickup are ignored.
        if (!_coinActive || id != _coinId)
        {
            return;
        }

        var p = FindPlayer(actor);
        // The host checks the claimant's own position against a 2.5 unit radius. This is looser
        // than the 1.2 unit range the client uses before asking.
        if (p == null || p.isDisabled || Vector3.Distance(p.transform.position, _coinPos) > 2.5f)
        {
            return;
        }

        // The first valid claimant takes the coin. The next snapshot carries id 0, which makes
        // every client's ApplyCoin collect the visual.
        _coinActive = false;
        Notify(actor, CourierNotice.CoinGot, "");
    }

    private void ApplyCoin(int id, float[] at)
    {
        // No coin, or a bad position, plays the collect effect on any shown coin and forgets its
        // id.
        if (id == 0 || at.Length != 3)
        {
            if (_coinVisual != null)
            {
                _coinVisual.Collect();
                _coinVisual = null;
            }

            _shownCoin = 0;

            return;
        }

        // A different id, or a missing visual, rebuilds the coin at the new position.
        if (id != _shownCoin || _coinVisual == null)
        {
            if (_coinVisual != null)
            {
                Destroy(_coinVisual.gameObject);
            }

            _coinVisual = CourierCoin.Create(new Vector3(at[0], at[1], at[2]));
            _shownCoin = id;
        }
    }

    private void CoinTick()
    {
        // Only a coin that is drawn and has an id can be claimed, at most every 0.5 s.
        if (_coinVisual == null || _shownCoin == 0 || Time.time < _nextClaim)
        {
            return;
        }

        var p = PlayerAvatar.instance;
        if (p == null || p.isDisabled)
        {
            return;
        }

        // Measured from a point 0.5 units above the avatar's origin to the coin, within 1.2 units.
        if (Vector3.Distance(p.transform.position + (Vector3.up * 0.5f), _coinVisual.transform.position) > 1.2f)
        {
            return;
        }

        _nextClaim = Time.time + 0.5f;
        // Keeps asking every 0.5 s while touching the coin, until a snapshot removes it.
        Request(Op.Coin, _shownCoin, 0);
    }

    private void PetInput()
    {
        // No petting while the courier menu is open or chat has focus.
        if (_menu.Open || (ChatManager.instance != null && ChatManager.instance.chatActive))
        {
            return;
        }

        // A fresh press, or a held key with a pause between pats.
        var stroke = SemiFunc.InputDown(InputKey.MouseRight);
        var holding = SemiFunc.InputHold(InputKey.MouseRight);
        if (!stroke && !(holding && Time.time >= _nextPet))
        {
            return;
        }

        var p = PlayerAvatar.instance;
        var cam = Camera.main;
        if (p == null || cam == null || p.isDisabled)
        {
            return;
        }

        // Not while the hand is busy with something else.
        if (p.physGrabber != null && p.physGrabber.grabbed)
        {
            return;
        }

        // Reach is the game's grab range, or 4 units when there is no grabber.
        var reach = p.physGrabber != null ? p.physGrabber.grabRange : 4f;
        var eye = cam.transform.position;
        var look = cam.transform.forward;

        CourierVisual aim = null;
        int aimed = 0;
        // Starts at the reach and shrinks to each accepted courier's distance, so the nearest
        // courier along the view wins.
        var bestDist = reach;

        foreach (var pair in _visuals)
        {
            var v = pair.Value;
            // Knocked-out couriers cannot be petted.
            if (v == null || (Infos.TryGetValue(pair.Key, out var i) && i.Down))
            {
                continue;
            }

            var to = v.Centre - eye;
            // along is the distance along the view ray to the courier's centre. Couriers behind
            // the camera or past the current best are skipped.
            var along = Vector3.Dot(to, look);
            if (along <= 0f || along > bestDist)
            {
                continue;
            }

            // The sideways miss must be 0.33 units or less. For example, a courier 2 units ahead
            // and 0.2 to the side passes.
            var offAxis = (to - (look * along)).magnitude;
            if (offAxis > 0.33f)
            {
                continue;
            }

            // Skipped when something other than a player is in the way.
            if (Physics.Raycast(eye, look, out var hit, along - 0.25f, ~0, QueryTriggerInteraction.Ignore)
              && hit.collider.GetComponentInParent<PlayerAvatar>() == null)
            {
                continue;
            }

            bestDist = along;
            aim = v;
            aimed = pair.Key;
        }

        if (aim == null)
        {
            return;
        }

        // The pat plays locally right away, and the host is told so it can update the petted sim.
        _nextPet = Time.time + 0.9f;
        aim.PetReaction();
        Request(Op.Pet, aimed, 0);
    }

    /// <summary>
    /// This client's own model, or null before its first snapshot.
    /// </summary>
    internal CourierVisual OwnVisual => _visuals.TryGetValue(LocalActor, out var v) ? v : null;

    private void OnDestroy()
    {
        // Clears couriers and the coin when this component goes away, then closes the menu.
        ClearAll();
        _menu.Close();
    }
}
