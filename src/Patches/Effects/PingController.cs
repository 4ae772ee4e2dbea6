/*
 * Turns the local player's crosshair into a typed ping, shows it, and replays pings that arrive
 * from other players. PingFromAim casts from the camera centre and runs the hit through
 * ClassifyHit and Classify to get a PingType, marker point, label and optional PhysGrabObject.
 * PingTargets may then override that result with an unobstructed target. SpawnPing builds the
 * outline graphic and records an ActivePing, after which the label is announced and broadcast with
 * a view ID. AddNetworkPing turns that view ID back into a player or physics object and goes
 * through the same SpawnPing and Announce path. The static _pings and _pingedPlayers collections
 * hold all state; Tick must run regularly to expire pings and follow moving targets, and the caps
 * evict whichever ping expires first.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>Aim pings, owner outline, diegetic beacon and networked callouts.</summary>
    internal static class PingController
    {
        /// <summary>
        /// Every live ping, local or remote, in the order it was added. Each entry owns its
        /// PingOutline, and Remove closes that graphic before dropping the entry, so entries should
        /// leave this list only through Remove.
        /// </summary>
        private static readonly List<ActivePing> _pings = new List<ActivePing>();
        /// <summary>
        /// Holds the Time.time at which each avatar was last pinged as a player target, for
        /// RecentlyPinged. Keys can outlive their avatars, and SpawnPing prunes the destroyed ones
        /// once the dictionary grows past 16.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, float> _pingedPlayers = new Dictionary<PlayerAvatar, float>();

        /// <summary>
        /// English label prefixes with their Russian replacements for Localize. Only the first pair
        /// that matches is applied, so each label is translated by at most one entry.
        /// </summary>
        private static readonly (string en, string ru)[] Words =
        {
            ("Cosmetic Box", "Коробка с косметикой"), ("Cosmetic (", "Косметика ("), ("Location", "Метка"),
            ("Player", "Игрок"), ("Enemy", "Монстр"), ("Scooter", "Самокат"), ("Valuable", "Ценность"),
            ("Upgrade", "Улучшение"), ("Weapon", "Оружие"), ("Item", "Предмет"), ("Object", "Объект"),
            ("You", "Вы"), ("Battery Crystal", "Энергокристалл"), ("Skill Box", "Ящик навыков"),
            ("Mystery Box", "Ящик-сюрприз"), ("Challenge Shrine", "Святилище испытаний"),
        };

        /// <summary>
        /// One live ping. Expire is an absolute Time.time. Tick refreshes Pos for tracked objects
        /// and players. Sender, Local and Type together decide which older ping a new one replaces.
        /// </summary>
        internal sealed class ActivePing
        {
            public PingType Type;
            public WeaponKind Kind;
            public Vector3 Pos;
            public float Expire;
            public bool Local;
            public string Sender;
            public PingOutline Graphic;
            public EnemyParent Enemy;
        }

        /// <summary>
        /// Returns the live list itself behind a read-only interface, so callers see later
        /// additions and removals without copying.
        /// </summary>
        internal static IReadOnlyList<ActivePing> Active
        {
            get { return _pings; }
        }

        internal static bool RecentlyPinged(PlayerAvatar avatar)
        {
            float at;
            // True only while less than the configured ping duration has passed since this avatar
            // was last pinged; a null or never-pinged avatar gives false. Example: pinged at 10 s
            // with a 6 s duration, it stays recent until Time.time reaches 16.
            return avatar != null && _pingedPlayers.TryGetValue(avatar, out at) && Time.time < at + ModConfig.PingDurationSeconds.Value;
        }

        /// <summary>Aims at whatever is under the crosshair (enemy, then cart, scooter, cosmetic,
        /// valuable, item, player, else location), places a ping and broadcasts it.</summary>
        public static void PingFromAim()
        {
            if (!ModConfig.PingEnabled.Value) return;
            // Without the Ping Anywhere upgrade nothing is placed, whatever is under the
            // crosshair; only a grey hint is shown.
            if (!OwnsPingAnywhere())
            {
                Announce(GameLanguage.Russian ? "Нужен навык «Командные метки»" : "Requires Ping Anywhere", Color.gray, "");
                return;
            }
            Camera cam = ActiveCamera();
            if (cam == null) return;
            float range = ModConfig.PingMaxDistance.Value;
            // Viewport point (0.5, 0.5) is the screen centre, so the ray follows the crosshair.
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            PingType type;
            Vector3 pos;
            PhysGrabObject physGrab = null;
            string label;
            // The info perk makes Classify and ClassifyHit use names, values and rarities instead
            // of generic words such as "Item".
            bool info = OwnsPingInfo();

            RaycastHit hit;
            bool hitSomething = TryAim(ray, range, out hit);
            if (hitSomething)
            {
                // The hit can still classify as Location when it is plain geometry, such as a wall
                // from TryAim's solid fallback.
                ClassifyHit(hit, info, out type, out pos, out physGrab, out label);
                label = AddSkillInfo(label, type, hit.collider, physGrab);
            }
            else
            {
                type = PingType.Location;
                // A miss marks the far end of the ray, e.g. a point 50 units ahead when the
                // configured maximum distance is 50.
                pos = ray.GetPoint(range);
                label = "Location";
            }
            // Shrines and boxes have no collider sized for an aimed ray; an unobstructed centre
            // hit may win, never one behind walls.
            PingTargets.Hit target;
            // The 0.05 tolerance lets a target at almost the same depth as the surface hit win the
            // tie. Blocked then rejects it if vision-obstructing geometry lies between the eye and
            // that distance along the ray.
            if (PingTargets.TryAim(ray, range, info, out target) && (!hitSomething || target.Distance <= hit.distance + 0.05f) && !Blocked(ray.origin, ray.GetPoint(target.Distance)))
            {
                type = target.Type;
                pos = target.Marker;
                physGrab = null;
                label = target.Label;
            }
            if (type == PingType.Location)
            {
                // Before placing a location, the oldest local location ping is evicted once the
                // location cap is reached.
                if (OwnsPingAnywhere()) EnforceLocationCap();
                else
                {
                    Announce(GameLanguage.Russian ? "Нужен навык «Командные метки»" : "Requires the Ping Anywhere perk", Color.gray, "");
                    return;
                }
            }
            string sender = LocalName();
            // Only player pings look up an avatar. After a miss the default RaycastHit has no
            // collider, and PlayerAt returns null for it.
            PlayerAvatar player = type == PingType.Player ? PlayerAt(hit.collider) : null;
            EnemyParent monster;
            // SpawnPing also picks the final colour, including a monster's tier colour, so the
            // announcement matches the marker.
            Color color = SpawnPing(type, pos, physGrab, true, sender, player, label, out monster);
            Announce(label, color, sender, type, monster);
            TradeOffs.LocalPinged(pos, ModConfig.PingDurationSeconds.Value);
            TradeOffs.HostPinged(SemiFunc.PlayerAvatarLocal(), pos);
            // A player's view wins over an object's view. A value of 0 tells receivers the ping is
            // a bare position with nothing to attach to.
            int view = player != null && player.photonView != null ? player.photonView.ViewID : physGrab != null && physGrab.photonView != null ? physGrab.photonView.ViewID : 0;
            // With no network instance the ping simply stays local.
            ModNetwork.Instance?.BroadcastPing((byte)type, pos, label, sender, view);
        }

        /// <summary>
        /// Vision-obstruction raycast from one point towards another. It stops 0.1 short so the
        /// target's own surface is not counted, which means any distance of 0.1 or less is never
        /// blocked; trigger colliders are ignored.
        /// </summary>
        private static bool Blocked(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float length = d.magnitude - 0.1f;
            return length > 0f && Physics.Raycast(from, d.normalized, length, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        }

        /// <summary>First pingable or solid collider along an aim ray; a thin sphere along the
        /// same line may still find an unobstructed pingable object up to that point.</summary>
        internal static bool TryAim(Ray ray, float maxDistance, out RaycastHit selected)
        {
            // Vision-obstructing layers plus the Player layer, minus Ignore Raycast and UI.
            int mask = (SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Player")) & ~LayerMask.GetMask("Ignore Raycast", "UI");
            // Triggers are included so trigger volumes on pingable objects can be selected.
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            RaycastHit[] hits = Physics.RaycastAll(ray, maxDistance, mask, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            selected = default(RaycastHit);
            bool hasSolid = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;
                PlayerAvatar player = PlayerAt(hit.collider);
                // The local player's own body is skipped so the aim never selects yourself.
                if (player != null && player.isLocal) continue;
                PingType type;
                Vector3 pos;
                PhysGrabObject physGrab;
                string label;
                // info is false because only the type matters here; PingFromAim classifies the
                // selected hit again to build its label.
                ClassifyHit(hit, false, out type, out pos, out physGrab, out label);
                // The nearest pingable collider wins at once, even when it is a trigger.
                if (type != PingType.Location)
                {
                    selected = hit;
                    return true;
                }
                // A non-pingable trigger is passed through, but a non-pingable solid collider ends
                // the scan. It is kept as the fallback so PingFromAim can still mark a location on
                // it.
                if (!hit.collider.isTrigger)
                {
                    selected = hit;
                    hasSolid = true;
                    break;
                }
            }
            // The sphere pass reaches only 2 cm past a solid hit: a wall at 4.00 limits it to
            // 4.02, which finds thin objects lying on the wall but nothing behind it.
            float range = hasSolid ? Mathf.Min(maxDistance, selected.distance + 0.02f) : maxDistance;
            // A 0.035 radius sphere catches small objects that the thin centre ray slips past.
            RaycastHit[] bodyHits = Physics.SphereCastAll(ray, 0.035f, range, mask, QueryTriggerInteraction.Collide);
            Array.Sort(bodyHits, (a, b) => a.distance.CompareTo(b.distance));
            Camera cam = ActiveCamera();
            foreach (RaycastHit hit in bodyHits)
            {
                PlayerAvatar player = PlayerAt(hit.collider);
                if (player != null && player.isLocal) continue;
                PingType type;
                Vector3 pos;
                PhysGrabObject physGrab;
                string label;
                ClassifyHit(hit, false, out type, out pos, out physGrab, out label);
                // Only physics objects can be confirmed by projecting their renderers, so players
                // and plain geometry from the sphere pass are skipped, as is everything when no
                // camera exists.
                if (type == PingType.Location || physGrab == null || cam == null) continue;
                bool aimed = false;
                // The object counts as aimed at only if the screen rectangle of one visible,
                // non-decoration mesh renderer contains the display centre. This rejects a sphere
                // that merely grazes an object off to the side.
                foreach (Renderer r in physGrab.GetComponentsInChildren<Renderer>())
                {
                    if ((r is MeshRenderer || r is SkinnedMeshRenderer) && r.enabled && !r.forceRenderingOff && !Decoration.Is(r))
                    {
                        Rect projected;
                        if (PingOutline.ProjectBounds(cam, r.bounds, out projected) && projected.Contains(HudProjection.DisplayRect(cam).center))
                        {
                            aimed = true;
                            break;
                        }
                    }
                }
                if (!aimed) continue;
                Vector3 toHit = hit.point - ray.origin;
                // A straight, trigger-ignoring ray from the eye to the sphere contact checks that
                // nothing stands in front of the object.
                RaycastHit[] between = Physics.RaycastAll(ray.origin, toHit.normalized, toHit.magnitude, mask, QueryTriggerInteraction.Ignore);
                bool blocked = false;
                foreach (RaycastHit part in between)
                {
                    PlayerAvatar localPlayer = PlayerAt(part.collider);
                    // Colliders of the local player and of the object itself do not block.
                    // Anything within 1 cm of the contact distance is the contact surface and does
                    // not block either.
                    if (localPlayer != null && localPlayer.isLocal) continue;
                    if (part.collider.GetComponentInParent<PhysGrabObject>() == physGrab) continue;
                    if (part.distance + 0.01f >= toHit.magnitude) continue;
                    blocked = true;
                    break;
                }
                if (blocked) continue;
                selected = hit;
                return true;
            }
            // Nothing pingable was found: the result is true with the solid hit if one was seen,
            // otherwise false with a default hit.
            return hasSolid;
        }

        /// <summary>
        /// Resolves a collider to its avatar, also through a PlayerTumble, which refers to its
        /// avatar rather than sitting under it. A null collider or a collider with no owner gives
        /// null.
        /// </summary>
        internal static PlayerAvatar PlayerAt(Collider collider)
        {
            if (collider == null) return null;
            PlayerAvatar player = collider.GetComponentInParent<PlayerAvatar>();
            if (player == null)
            {
                PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
                if (tumble == null) return null;
                player = tumble.playerAvatar;
            }
            return player;
        }

        /// <summary>
        /// Other players come first and the local player never matches. For any other collider, a
        /// PhysGrabObject above it or on its rigidbody becomes both the marker source and the
        /// search scope that Classify uses.
        /// </summary>
        internal static void ClassifyHit(RaycastHit hit, bool info, out PingType type, out Vector3 pos, out PhysGrabObject physGrab, out string label)
        {
            PlayerAvatar player = PlayerAt(hit.collider);
            if (player != null && !player.isLocal)
            {
                type = PingType.Player;
                // The marker floats 0.8 above the avatar's root position.
                pos = player.transform.position + Vector3.up * 0.8f;
                physGrab = null;
                // Angle brackets become square brackets because the label later goes into text
                // that carries size tags.
                label = !info || string.IsNullOrEmpty(player.playerName) ? "Player" : player.playerName.Replace("<", "[").Replace(">", "]");
                return;
            }
            Transform t = hit.collider.transform;
            Rigidbody body = hit.collider.attachedRigidbody;
            physGrab = t.GetComponentInParent<PhysGrabObject>() ?? (body != null ? body.GetComponent<PhysGrabObject>() : null);
            Transform physicalRoot = physGrab != null ? physGrab.transform : body != null ? body.transform : null;
            Classify(t, physicalRoot, hit.point, info, out type, out pos, ref physGrab, out label);
        }

        // A component may sit above the hit collider, or anywhere below the physics root.
        private static T Find<T>(Transform hit, Transform physicalRoot) where T : Component
        {
            // Searches up from the hit collider first, then the whole physics root including
            // inactive children; with no root only the upward search runs.
            T component = hit.GetComponentInParent<T>();
            return component != null ? component : physicalRoot != null ? physicalRoot.GetComponentInChildren<T>(true) : null;
        }

        /// <summary>
        /// Priority runs enemy, cart, scooter, cosmetic, valuable, item, bare physics object, then
        /// location; the first component found decides. physGrab is passed by ref so a component's
        /// own PhysGrabObject can replace the one taken from the hit, and the marker uses its
        /// centre when there is one.
        /// </summary>
        private static void Classify(Transform t, Transform scope, Vector3 hitPoint, bool info, out PingType type, out Vector3 pos, ref PhysGrabObject physGrab, out string label)
        {
            EnemyParent enemy = Find<EnemyParent>(t, scope);
            if (enemy != null)
            {
                type = PingType.Enemy;
                // Enemies use their rigidbody's physics object so the outline follows the body
                // rather than the collider that was hit.
                if (enemy.Enemy != null && enemy.Enemy.Rigidbody != null && enemy.Enemy.Rigidbody.physGrabObject != null)
                    physGrab = enemy.Enemy.Rigidbody.physGrabObject;
                pos = physGrab != null ? physGrab.centerPoint : hitPoint;
                label = info && !string.IsNullOrEmpty(enemy.enemyName) ? enemy.enemyName : "Enemy";
                return;
            }
            PhysGrabCart cart = Find<PhysGrabCart>(t, scope);
            if (cart != null)
            {
                type = PingType.Cart;
                if (cart.physGrabObject != null) physGrab = cart.physGrabObject;
                pos = physGrab != null ? physGrab.centerPoint : cart.transform.position;
                // Carts keep this fixed label even with the info perk.
                label = "C.A.R.T.";
                return;
            }
            ItemVehicle vehicle = Find<ItemVehicle>(t, scope);
            if (vehicle != null)
            {
                type = PingType.Scooter;
                pos = physGrab != null ? physGrab.centerPoint : vehicle.transform.position;
                label = "Scooter";
                return;
            }
            CosmeticWorldObject cosmetic = Find<CosmeticWorldObject>(t, scope);
            if (cosmetic != null)
            {
                type = PingType.CosmeticBox;
                pos = physGrab != null ? physGrab.centerPoint : cosmetic.transform.position;
                label = info ? "Cosmetic (" + cosmetic.rarity + ")" : "Cosmetic Box";
                return;
            }
            ValuableObject valuable = Find<ValuableObject>(t, scope);
            if (valuable != null)
            {
                type = PingType.Valuable;
                if (valuable.physGrabObject != null) physGrab = valuable.physGrabObject;
                pos = physGrab != null ? physGrab.centerPoint : valuable.transform.position;
                // Example: a current value of 1234.6 on an object named "Valuable Vase(Clone)"
                // gives "$1235 Vase".
                label = info ? "$" + Mathf.RoundToInt(valuable.dollarValueCurrent) + " " + Clean(valuable.name) : "Valuable";
                return;
            }
            ItemAttributes item = Find<ItemAttributes>(t, scope);
            if (item != null)
            {
                // An item is an upgrade if it has an ItemUpgrade component or an upgrade item
                // type. Upgrades never get a weapon kind, so they cannot also become Weapon.
                bool upgrade = Find<ItemUpgrade>(t, scope) != null || (item.item != null && (item.item.itemType == SemiFunc.itemType.player_upgrade || item.item.itemType == SemiFunc.itemType.item_upgrade));
                WeaponKind kind = upgrade ? WeaponKind.None : WeaponOf(item);
                type = upgrade ? PingType.Upgrade : kind != WeaponKind.None ? PingType.Weapon : PingType.Item;
                // When the hit gave no physics object, the item's own hierarchy is searched in
                // both directions.
                if (physGrab == null) physGrab = item.GetComponentInParent<PhysGrabObject>() ?? item.GetComponentInChildren<PhysGrabObject>(true);
                pos = physGrab != null ? physGrab.centerPoint : item.transform.position;
                label = info ? ItemDisplayName.Get(item) : upgrade ? "Upgrade" : kind != WeaponKind.None ? "Weapon" : "Item";
                return;
            }
            // A grabbable object with none of the known components still pings as an item, or as
            // an upgrade when an ItemUpgrade is found.
            if (physGrab != null)
            {
                type = Find<ItemUpgrade>(t, scope) != null ? PingType.Upgrade : PingType.Item;
                pos = physGrab.centerPoint;
                label = info ? Clean(physGrab.name) : type == PingType.Upgrade ? "Upgrade" : "Object";
                return;
            }
            // Nothing was recognised. physGrab is cleared so no outline attaches, and the marker
            // sits at the hit point.
            type = PingType.Location;
            physGrab = null;
            pos = hitPoint;
            label = "Location";
        }

        /// <summary>Networked callout from another player. <paramref name="label"/>, sender and
        /// monster skill visibility arrive as the same wire formats the local aim pass uses.</summary>
        public static void AddNetworkPing(byte type, Vector3 pos, string label, string sender, int viewID)
        {
            if (!ModConfig.PingEnabled.Value) return;
            PhysGrabObject physGrab = null;
            PlayerAvatar player = null;
            // A view ID of 0 means the sender attached the ping to nothing.
            if (viewID != 0)
            {
                PhotonView view = PhotonView.Find(viewID);
                // Player pings look for the avatar on, above and below the view; every other type
                // looks for a PhysGrabObject instead.
                if (view != null && type == (byte)PingType.Player)
                    player = view.GetComponent<PlayerAvatar>() ?? view.GetComponentInParent<PlayerAvatar>() ?? view.GetComponentInChildren<PlayerAvatar>();
                else if (view != null)
                    physGrab = view.GetComponent<PhysGrabObject>() ?? view.GetComponentInChildren<PhysGrabObject>() ?? view.GetComponentInParent<PhysGrabObject>();
            }
            // Type bytes above Shrine are dropped so an unknown value is never cast into a
            // PingType.
            if (type > (byte)PingType.Shrine) return;
            PingType kind = (PingType)type;
            EnemyParent monster;
            // local is false and the sender comes from the wire, so de-duplication only replaces
            // that sender's remote pings.
            Color color = SpawnPing(kind, pos, physGrab, false, sender, player, label, out monster);
            Announce(label, color, sender, kind, monster);
        }

        /// <summary>Yellow for the middle tier, red for the top tier, grey otherwise.</summary>
        internal static Color TierColor(EnemyParent monster)
        {
            // Any difficulty other than the two listed gets the grey colour.
            switch (monster.difficulty)
            {
                case EnemyParent.Difficulty.Medium: return new Color(1f, 0.84f, 0.20f);
                case EnemyParent.Difficulty.Difficult: return new Color(1f, 0.32f, 0.30f);
                default: return new Color(0.82f, 0.83f, 0.86f);
            }
        }

        // A hierarchy's enemy can live on a sibling of the physics pose, and the wire carries only
        // the physics pose's view — so host, owner and spectators find the same monster from the
        // pose, or from where the marker point is.
        private static EnemyParent MonsterFor(PhysGrabObject physGrab, Vector3 pos)
        {
            // Looks above the physics object first. Otherwise it scans the spawned enemies: an
            // exact rigidbody match returns at once, and failing that the nearest enemy within a
            // squared distance of 16 (4 units) is chosen.
            EnemyParent found = physGrab != null ? physGrab.GetComponentInParent<EnemyParent>() : null;
            if (found != null) return found;
            List<EnemyParent> spawned = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (spawned == null) return null;
            EnemyParent best = null;
            float bestValue = 16f;
            foreach (EnemyParent candidate in spawned)
            {
                if (candidate == null || candidate.Enemy == null) continue;
                EnemyRigidbody rigidbody = candidate.Enemy.HasRigidbody ? candidate.Enemy.Rigidbody : null;
                if (physGrab != null && rigidbody != null && rigidbody.physGrabObject == physGrab) return candidate;
                // Squared distance from the enemy's centre to the marker; a centre 3 units away
                // scores 9 and is inside the limit.
                float score = ((candidate.Enemy.CenterTransform != null ? candidate.Enemy.CenterTransform.position : candidate.Enemy.transform.position) - pos).sqrMagnitude;
                // a far centre may still be close through one of the monster's compact renderers
                if (score >= bestValue)
                {
                    // Only renderers whose bounds diagonal is at most 12 may lower the score, so a
                    // sprawling mesh does not capture every point near it.
                    foreach (Renderer r in candidate.GetComponentsInChildren<Renderer>())
                    {
                        if (r == null || !r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                        Bounds b = r.bounds;
                        if (b.size.magnitude <= 12f) score = Mathf.Min(score, b.SqrDistance(pos));
                    }
                }
                if (score < bestValue) { bestValue = score; best = candidate; }
            }
            return best;
        }

        private static Color SpawnPing(PingType type, Vector3 pos, PhysGrabObject physGrab, bool local, string sender, PlayerAvatar player, string label, out EnemyParent monster)
        {
            // Player pings never get a callout kind.
            WeaponKind kind = player != null ? WeaponKind.None : CalloutOf(type, physGrab);
            Color color = ColorFor(type, kind);
            monster = type == PingType.Enemy ? MonsterFor(physGrab, pos) : null;
            // A matched monster's tier colour replaces the base enemy colour.
            if (monster != null) color = TierColor(monster);
            // one ping of the same type per target: re-aiming moves it, not stacks it - a second
            // copy on the same hit point would hide behind the contour and linger nobody aims for
            for (int i = _pings.Count - 1; i >= 0; i--)
            {
                ActivePing old = _pings[i];
                if (old.Sender != sender || old.Local != local || old.Type != type) continue;
                bool sameObject = physGrab != null && old.Graphic != null && old.Graphic.target == physGrab;
                bool samePlayer = player != null && old.Graphic != null && old.Graphic.PlayerTarget == player;
                // 0.09 is a squared distance, so a location or prop ping counts as the same within
                // 0.3 units.
                bool sameProp = (type == PingType.Location || PingTargets.IsProp(type)) && (old.Pos - pos).sqrMagnitude < 0.09f;
                if (sameObject || samePlayer || sameProp) Remove(old);
            }
            // The global cap applies after de-duplication, so re-aiming at the same target does
            // not also evict an unrelated ping.
            EnforceGlobalCap();
            float duration = ModConfig.PingDurationSeconds.Value;
            if (type == PingType.Player && player != null)
            {
                // a round ends by scene change, not by telling every avatar it's gone, so the
                // dictionary remembers the dead too — prune stale keys before it runs away
                if (_pingedPlayers.Count > 16)
                    foreach (PlayerAvatar stale in new List<PlayerAvatar>(_pingedPlayers.Keys))
                        if (stale == null) _pingedPlayers.Remove(stale);
                _pingedPlayers[player] = Time.time;
            }
            // Players get an avatar-following outline; everything else attaches to the physics
            // object, or to the bare position when there is none.
            PingOutline graphic = player != null
                ? PingOutline.CreatePlayer(player, pos, color, duration)
                : PingOutline.Create(physGrab, pos, color, duration);
            // locations and props carry a glowing column
            if (type == PingType.Location) graphic.AttachBeacon(duration);
            else if (PingTargets.IsProp(type))
            {
                graphic.AttachBeacon(duration, color);
                PingTargets.Flare(type, pos, duration);
            }
            if (type == PingType.Enemy)
            {
                graphic.UseReticle(color);
                graphic.UseMonsterIcon(monster, color, EnemyLabelName(label));
            }
            if (kind != WeaponKind.None && kind != WeaponKind.Soul) graphic.UseWeaponCallout(kind);
            // Soul callouts hide the marker. Other non-enemy physics objects hide the contour
            // instead, since the underglow below marks them.
            if (kind == WeaponKind.Soul) graphic.HideMarker();
            else if (player == null && physGrab != null && type != PingType.Enemy) graphic.HideContour();
            // Only physics objects that are not players, enemies or locations receive the
            // underglow.
            if (physGrab != null && player == null && type != PingType.Enemy && type != PingType.Location) PingUnderglow.Attach(physGrab, color, duration, graphic);
            // The stored position starts at the physics object's centre when there is one; Tick
            // keeps it current from then on.
            _pings.Add(new ActivePing
            {
                Type = type, Kind = kind, Pos = physGrab != null ? physGrab.centerPoint : pos, Expire = Time.time + duration,
                Local = local, Sender = sender, Graphic = graphic, Enemy = monster
            });
            PingAudio.Play(type);
            return color;
        }

        private static void EnforceLocationCap()
        {
            // The cap is at least 1. With a cap of 3 and three local locations, the
            // earliest-expiring one is removed before the new one is added; remote pings never
            // count.
            int cap = Mathf.Max(1, ModConfig.MaxLocationPings.Value);
            int count = 0;
            ActivePing oldest = null;
            foreach (ActivePing p in _pings)
            {
                if (p.Local && p.Type == PingType.Location)
                {
                    count++;
                    if (oldest == null || p.Expire < oldest.Expire) oldest = p;
                }
            }
            if (count >= cap && oldest != null) Remove(oldest);
        }

        private static void EnforceGlobalCap()
        {
            int cap = Mathf.Max(1, ModConfig.MaxActivePings.Value);
            // Evicts until the count is below the cap, so the add that follows can at most reach
            // it. A cap of 1 clears every ping.
            while (_pings.Count >= cap)
            {
                ActivePing oldest = null;
                foreach (ActivePing p in _pings) if (oldest == null || p.Expire < oldest.Expire) oldest = p;
                if (oldest == null) break;
                Remove(oldest);
            }
        }

        public static void Tick()
        {
            float now = Time.time;
            // Backwards again, since Remove shrinks the list during the loop.
            for (int i = _pings.Count - 1; i >= 0; i--)
            {
                ActivePing p = _pings[i];
                bool gone = p.Graphic == null || p.Graphic.TargetGone;
                // A ping is removed when its time is up or when its graphic reports the target
                // gone.
                if (now >= p.Expire || gone) { Remove(p); continue; }
                // moving targets carry their ping along; players follow their marker point
                if (p.Graphic != null && p.Graphic.target != null) p.Pos = p.Graphic.target.centerPoint;
                else if (p.Graphic != null && p.Graphic.PlayerTarget != null) p.Pos = WingedCirclet.MarkerPoint(p.Graphic.PlayerTarget);
            }
        }

        private static string EnemyLabelName(string text)
        {
            // Cuts the " | " detail suffix, e.g. "Beast | HP 40/100" becomes "Beast". Text without
            // a suffix is returned as is, and null stays null.
            int badge = text?.IndexOf(" |", StringComparison.Ordinal) ?? -1;
            return badge < 0 ? text : text.Substring(0, badge);
        }

        private static string Localize(string text, PingType type, EnemyParent monster)
        {
            // English text passes through unchanged.
            if (string.IsNullOrEmpty(text) || !GameLanguage.Russian) return text;
            // enemy callouts carry the translated monster name
            if (type == PingType.Enemy)
            {
                string english = EnemyLabelName(text);
                // The English name part is replaced by EnemyText's translation, and any detail
                // suffix is kept.
                text = EnemyText.Name(english, monster) + text.Substring(english.Length);
            }
            foreach (var (en, ru) in Words)
                if (text == en || text.StartsWith(en + " |", StringComparison.Ordinal) || (en.EndsWith("(") && text.StartsWith(en, StringComparison.Ordinal)))
                {
                    text = ru + text.Substring(en.Length);
                    break;
                }
            // Example: "| Tier 3" becomes "| Уровень угрозы 3"; the number is kept.
            text = Regex.Replace(text, @"\| Tier (\d+)", "| Уровень угрозы $1");
            return text.Replace("% value", "% стоимости").Replace(" kg", " кг").Replace("(Common)", "(Обычная)").Replace("(Uncommon)", "(Необычная)")
                .Replace("(Rare)", "(Редкая)").Replace("(UltraRare)", "(Ультраредкая)");
        }

        public static void Clear()
        {
            // Backwards, because Remove deletes from the list.
            for (int i = _pings.Count - 1; i >= 0; i--) Remove(_pings[i]);
        }

        private static void Remove(ActivePing p)
        {
            // The graphic is closed before the entry leaves the list, so no outline is left
            // without an owner.
            if (p.Graphic != null) p.Graphic.Close();
            _pings.Remove(p);
        }

        /// <summary>
        /// The label is localized before the sender suffix is appended at 70% size. Text shows only
        /// while MissionUI exists, and any exception is swallowed so a UI failure never stops the
        /// ping from being placed or broadcast.
        /// </summary>
        private static void Announce(string text, Color color, string sender, PingType type = PingType.Location, EnemyParent monster = null)
        {
            text = Localize(text, type, monster);
            if (!string.IsNullOrEmpty(sender)) text += "  <size=70%>(" + sender + ")</size>";
            try
            {
                if (MissionUI.instance != null) SemiFunc.UIFocusText(text, color, Color.white, 2f);
            }
            catch {}
        }

        internal static WeaponKind WeaponOf(ItemAttributes item)
        {
            // The item type decides first. Without a matching type, attached gun, melee, grenade
            // or mine components decide, and null or unmatched items give None.
            if (item == null) return WeaponKind.None;
            if (item.item != null)
                switch (item.item.itemType)
                {
                    case SemiFunc.itemType.gun:
                    case (SemiFunc.itemType)15: return WeaponKind.Gun;
                    case SemiFunc.itemType.melee: return WeaponKind.Melee;
                    case SemiFunc.itemType.grenade:
                    case SemiFunc.itemType.mine: return WeaponKind.Grenade;
                }
            if (item.GetComponent<ItemGun>() != null) return WeaponKind.Gun;
            if (item.GetComponent<ItemMelee>() != null) return WeaponKind.Melee;
            if (item.GetComponent<ItemGrenade>() != null || item.GetComponent<ItemMine>() != null) return WeaponKind.Grenade;
            return WeaponKind.None;
        }

        internal static WeaponKind CalloutOf(PingType type, PhysGrabObject physGrab)
        {
            // Upgrades always use the upgrade callout. Valuables become Soul only when an
            // EnemyValuable is on or above their physics object.
            if (type == PingType.Upgrade) return WeaponKind.Upgrade;
            if (type == PingType.Valuable) return physGrab != null && (physGrab.GetComponent<EnemyValuable>() ?? physGrab.GetComponentInParent<EnemyValuable>()) != null ? WeaponKind.Soul : WeaponKind.None;
            if (type != PingType.Weapon && type != PingType.Item) return WeaponKind.None;
            WeaponKind kind = WeaponOf(physGrab);
            if (kind != WeaponKind.None) return kind;
            if (physGrab == null) return WeaponKind.None;
            // When an item is not a weapon, a drone type or any ItemDrone below the object gives
            // the drone callout.
            ItemAttributes item = physGrab.GetComponent<ItemAttributes>() ?? physGrab.GetComponentInParent<ItemAttributes>() ?? physGrab.GetComponentInChildren<ItemAttributes>(true);
            return (item != null && item.item != null && item.item.itemType == SemiFunc.itemType.drone) || physGrab.GetComponentInChildren<ItemDrone>(true) != null
                ? WeaponKind.Drone : WeaponKind.None;
        }

        internal static Color ColorFor(PingType type, WeaponKind kind)
        {
            // The callout kind picks the colour first; guns reuse the Weapon colour, and None
            // falls back to the type's colour.
            switch (kind)
            {
                case WeaponKind.Gun: return ColorFor(PingType.Weapon);
                case WeaponKind.Melee: return new Color(1f, 0.58f, 0.14f);
                case WeaponKind.Grenade: return new Color(0.72f, 1f, 0.20f);
                case WeaponKind.Upgrade: return new Color(1f, 0.84f, 0.25f);
                case WeaponKind.Drone: return new Color(0.6f, 0.45f, 1f);
                case WeaponKind.Soul: return new Color(0.8f, 0.07f, 0.22f);
                default: return ColorFor(type);
            }
        }

        internal static WeaponKind WeaponOf(PhysGrabObject physGrab)
        {
            // ItemAttributes may sit on, above or below the physics root
            return physGrab == null ? WeaponKind.None : WeaponOf(physGrab.GetComponent<ItemAttributes>()
                ?? physGrab.GetComponentInParent<ItemAttributes>()
                ?? physGrab.GetComponentInChildren<ItemAttributes>(true));
        }

        internal static Color ColorFor(PingType type)
        {
            switch (type)
            {
                case PingType.Valuable: return new Color(0.30f, 0.90f, 0.30f);
                case PingType.Item: return new Color(0.61f, 0.96f, 0.61f);
                case PingType.Upgrade: return new Color(0.64f, 0.75f, 0.94f);
                case PingType.Player: return new Color(0.40f, 0.85f, 1f);
                case PingType.Enemy: return new Color(1f, 0.35f, 0.35f);
                case PingType.Cart: return new Color(0.30f, 0.90f, 0.95f);
                case PingType.CosmeticBox: return new Color(1f, 0.40f, 0.8f);
                case PingType.Scooter: return new Color(0.9f, 0.85f, 0.6f);
                case PingType.Weapon: return new Color(1f, 0.28f, 0.86f);
                case PingType.Crystal: return new Color(0.55f, 1f, 0.45f);
                case PingType.SkillBox: return new Color(0.3f, 0.85f, 1f);
                case PingType.MysteryBox: return new Color(0.72f, 0.45f, 1f);
                case PingType.Shrine: return new Color(1f, 0.78f, 0.32f);
                default: return new Color(0.45f, 0.82f, 1f);
            }
        }

        internal static string GlyphFor(PingType type)
        {
            // Types without a case, such as Player, Weapon and Location, get the default glyph.
            switch (type)
            {
                case PingType.Valuable: return "$";
                case PingType.Enemy: return "⚠";
                case PingType.Item: return "◆";
                case PingType.Upgrade: return "◆";
                case PingType.Cart: return "□";
                case PingType.CosmeticBox: return "✦";
                case PingType.Scooter: return "▲";
                case PingType.Crystal: return "◆";
                case PingType.SkillBox: return "✦";
                case PingType.MysteryBox: return "?";
                case PingType.Shrine: return "✦";
                default: return "⌖";
            }
        }

        internal static Camera ActiveCamera()
        {
            try
            {
                // Prefers the game's main camera, inside a guard that swallows exceptions, then
                // the grabber's player camera, then Camera.main.
                if (GameDirector.instance != null && GameDirector.instance.MainCamera != null) return GameDirector.instance.MainCamera;
            }
            catch {}
            return (PhysGrabber.instance != null ? PhysGrabber.instance.playerCamera : null) ?? Camera.main;
        }

        private static bool OwnsPingAnywhere()
        {
            return Upgrades.PingUpgrades.OwnsPingAnywhere();
        }

        private static bool OwnsPingInfo()
        {
            return Upgrades.PingUpgrades.OwnsPingInfo();
        }

        private static string AddSkillInfo(string label, PingType type, Collider collider, PhysGrabObject physGrab)
        {
            // Each detail is added only when its own upgrade is owned. Details are joined with " |
            // ", e.g. "Enemy | HP 40/100 | Tier 2", and a label with no details is returned
            // unchanged.
            List<string> details = new List<string>(3);
            if (type == PingType.Enemy)
            {
                EnemyParent enemy = collider != null ? collider.GetComponentInParent<EnemyParent>() : null;
                if (enemy == null && physGrab != null) enemy = physGrab.GetComponentInParent<EnemyParent>();
                EnemyHealth health = enemy != null && enemy.Enemy != null && enemy.Enemy.HasHealth ? enemy.Enemy.Health : null;
                // Current HP is clamped at 0 and maximum at 1.
                if (health != null && Upgrades.PingUpgrades.OwnsEnemyHp()) details.Add("HP " + Mathf.Max(0, health.healthCurrent) + "/" + Mathf.Max(1, health.health));
                // The tier shown is the difficulty index plus one.
                if (enemy != null && Upgrades.PingUpgrades.OwnsThreat()) details.Add("Tier " + ((int)enemy.difficulty + 1));
            }
            else if (type == PingType.Valuable && Upgrades.PingUpgrades.OwnsLootCondition())
            {
                ValuableObject valuable = physGrab != null ? physGrab.GetComponent<ValuableObject>() : collider != null ? collider.GetComponentInParent<ValuableObject>() : null;
                // Example: a current value of 750 against an original of 1000 shows "75% value".
                // The result is clamped to 0–100, and an original value of zero skips it.
                if (valuable != null && valuable.dollarValueOriginal > 0f) details.Add(Mathf.Clamp(Mathf.RoundToInt(100f * valuable.dollarValueCurrent / valuable.dollarValueOriginal), 0, 100) + "% value");
            }
            // Weight uses format "0.#", so a mass of 12.34 shows as "12.3 kg".
            if (type != PingType.Enemy && type != PingType.Player && type != PingType.Location && physGrab != null && physGrab.rb != null && Upgrades.PingUpgrades.OwnsWeight()) details.Add(physGrab.rb.mass.ToString("0.#") + " kg");
            return details.Count == 0 ? label : label + " | " + string.Join(" | ", details.ToArray());
        }

        private static string LocalName()
        {
            // Falls back to "You" outside a room or when the nickname is empty.
            return PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null && !string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName) ? PhotonNetwork.LocalPlayer.NickName : "You";
        }

        internal static string Clean(string name)
        {
            // Example: "Item Flashlight(Clone)" becomes "Flashlight"; null or empty gives
            // "Object".
            if (string.IsNullOrEmpty(name)) return "Object";
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);
            name = name.Replace("Valuable ", "").Replace("Item ", "").Trim();
            return WithoutModTag(name);
        }

        internal static string WithoutModTag(string name)
        {
            // Names that start with "IHM" lose that prefix and any leading separators, then each
            // word is capitalised, with "pc" and "ram" fully uppercased. Example: "IHM_power ram"
            // becomes "Power RAM". If nothing is left after the prefix, the name is returned
            // unchanged.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("IHM", StringComparison.Ordinal)) return name;
            string text = name.Substring(3).TrimStart(' ', '-', '_', ':').Trim();
            if (text.Length == 0) return name;
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i] == "pc" || parts[i] == "ram" ? parts[i].ToUpperInvariant() : char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            return string.Join(" ", parts);
        }
    }
}
