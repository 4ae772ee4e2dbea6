/*
 * Each tick, this pairs active Link drones into ropes and draws them. Drones in slot 0 act as the
 * A end and all others as the B end, and they pair by the set number that LinkSets stores, with
 * one Link record per set. For each pair, UpdateLink first lets TryRoute run a NavMesh cargo
 * route. If no route applies, the host builds a ConfigurableJoint between the two target bodies,
 * and that joint can reel in or snap. Both paths end in SetLine, which colours a LineRenderer by
 * set and state. CargoLinks and Protects expose the live pairs, and LinkConvoy.Tick runs after
 * pairing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Drones
{
    /// <summary>
    /// Тросовая буксировка для пары Link Drone.
    ///
    /// Сам трос — это НАСТОЯЩИЙ ConfigurableJoint между rigidbody целей дронов. Joint хост-only,
    /// видимую линию рисует отдельный LineRenderer. Натяжение — потолок длины троса (LinearLimit).
    /// При долгом сильном перерастяжении трос рвется (Broken).
    /// </summary>
    internal static class LinkManager
    {
        /// <summary>
        /// State kept for one set: the two drones, the host-only joint and the bodies it was built
        /// on, the visual line, the overstretch timer, and the cached NavMesh corners used only for
        /// drawing.
        /// </summary>
        private sealed class Link
        {
            public UtilityDrone A, B;
            public ConfigurableJoint Joint;
            public Rigidbody BodyA, BodyB;        // к каким телам пристегнут joint (пересоздание при смене)
            public LineRenderer Line;
            /// <summary>
            /// Seconds during which the ends stayed more than 4 m beyond the joint limit. It resets
            /// to 0 as soon as they don't, and the rope breaks once it exceeds 3.
            /// </summary>
            public float OverstretchTime;
            /// <summary>
            /// While true, UpdateLink skips HostJoint, so no new joint is built. It is cleared when
            /// either target body changes or when a body goes missing.
            /// </summary>
            public bool Broken;
            public Vector3[] DrawCorners;
            /// <summary>
            /// Time.time after which TryRoute may recompute DrawCorners.
            /// </summary>
            public float DrawNext;
            public readonly LinkedCargoRoute Route = new LinkedCargoRoute();
            public readonly NavMeshPath DrawPath = new NavMeshPath();
        }

        /// <summary>
        /// Keyed by set number; a set holds at most one Link at a time.
        /// </summary>
        private static readonly Dictionary<long, Link> Links = new Dictionary<long, Link>();
        /// <summary>
        /// ListA and ListB are rebuilt every tick. ListA holds slot 0 drones and ListB every other
        /// slot.
        /// </summary>
        private static readonly List<UtilityDrone> ListA = new List<UtilityDrone>();
        private static readonly List<UtilityDrone> ListB = new List<UtilityDrone>();
        /// <summary>
        /// Sets that found a pair this tick. Any Link whose key is missing here afterwards is
        /// destroyed.
        /// </summary>
        private static readonly HashSet<long> Alive = new HashSet<long>();

        // «Моток»: скорость сматывания троса и длина, до которой он сматывается.
        private const float ReelSpeed = 0.75f;
        /// <summary>
        /// Besides being the reel floor, this is also the distance under which the free end stops
        /// being pulled.
        /// </summary>
        private const float CompactLength = 1.25f;

        /// <summary>
        /// Created on first use and kept across scene loads, so every cable shares one parent.
        /// </summary>
        private static GameObject _linesRoot;

        // Id дрона — для выбора B с наименьшим id в комплекте
        private static int ViewId(UtilityDrone d)
        {
            // Uses the Photon ViewID when a non-zero one exists, otherwise the Unity instance id.
            PhotonView pv = d.GetComponent<PhotonView>();
            return pv != null && pv.ViewID != 0 ? pv.ViewID : d.GetInstanceID();
        }

        // ---------------- синхронизация пар ----------------

        public static void Tick(float dt)
        {
            // Turning drones off in config tears down every joint, route and line at once.
            if (!ModConfig.DronesEnabled.Value)
            {
                foreach (var link in Links.Values) DestroyLink(link);
                Links.Clear();
                return;
            }

            ListA.Clear();
            ListB.Clear();
            foreach (var d in UtilityDrone.All)
            {
                if (d == null || !d.isActiveAndEnabled || d.kind != DroneKind.Link) continue;
                (d.slot == 0 ? ListA : ListB).Add(d);
            }

            // Migration runs before SetOf so that parts bound this tick pair in the same tick.
            LinkSets.TickMigration();
            Alive.Clear();
            foreach (var a in ListA)
            {
                int set = LinkSets.SetOf(a.GetComponent<ItemAttributes>());
                // Set 0 means the part has no set and cannot pair.
                if (set <= 0) continue;
                UtilityDrone b = null;
                foreach (var cand in ListB)
                {
                    if (LinkSets.SetOf(cand.GetComponent<ItemAttributes>()) != set)
                        continue;
                    // When several B parts share the set, the lowest id wins, which keeps the
                    // pairing stable between ticks.
                    if (b == null || ViewId(cand) < ViewId(b)) b = cand;
                }
                if (b == null) continue;
                // A second A drone with the same set is ignored; only the first in ListA order
                // keeps the link.
                if (!Alive.Add(set)) continue;

                // If either member changed, the old link is torn down so its joint and line don't
                // stay attached to the former drones.
                if (Links.TryGetValue(set, out Link old) && (old.A != a || old.B != b))
                {
                    DestroyLink(old);
                    Links.Remove(set);
                }
                if (!Links.TryGetValue(set, out Link link))
                    Links[set] = link = new Link { A = a, B = b };
                // The index is set − 1 for the palette. For example, set 1 and set 5 both map to
                // Palette[0].
                UpdateLink(link, set - 1, dt);
            }

            List<long> removed = null;
            // Keys are collected first, because removing entries while enumerating the dictionary
            // would throw.
            foreach (var kv in Links) if (!Alive.Contains(kv.Key)) (removed ?? (removed = new List<long>())).Add(kv.Key);
            if (removed != null) foreach (var key in removed) { DestroyLink(Links[key]); Links.Remove(key); }

            LinkConvoy.Tick();
        }

        /// <summary>
        /// Lazily yields intact pairs whose drones are both engaged, neither targets an enemy, and
        /// whose ends are within 1.5 × LinkMaxDistance. With a maximum of 10, ends 14 apart are
        /// yielded and ends 16 apart are not.
        /// </summary>
        internal static IEnumerable<(PhysGrabObject cargo, PhysGrabObject lead, PlayerAvatar playerA, PlayerAvatar playerB)> CargoLinks()
        {
            foreach (var link in Links.Values)
            {
                if (link.Broken || link.A == null || link.B == null || !link.A.Engaged || !link.B.Engaged
                    || link.A.Drone.targetIsEnemy || link.B.Drone.targetIsEnemy) continue;
                if (Vector3.Distance(link.A.AttachPoint(), link.B.AttachPoint())
                    > ModConfig.LinkMaxDistance.Value * 1.5f) continue;
                yield return (link.A.TargetPgo, link.B.TargetPgo, link.A.TargetPlayer, link.B.TargetPlayer);
            }
        }

        private static void UpdateLink(Link link, int index, float dt)
        {
            // A cargo route takes priority; when TryRoute handles the pair, no joint logic runs
            // this tick.
            if (TryRoute(link, index, dt)) return;
            link.Route.Clear();
            Rigidbody rbA = link.A.TargetBody;
            Rigidbody rbB = link.B.TargetBody;
            // A missing body, or both ends on one body, means no rope: the joint is removed,
            // Broken is reset and the line is hidden.
            if (rbA == null || rbB == null || rbA == rbB)
            {
                DropJoint(link);
                link.Broken = false;
                SetLine(link, index, null, null, 0);
                return;
            }
            Vector3 ptA = link.A.AttachPoint();
            Vector3 ptB = link.B.AttachPoint();
            float dist = Vector3.Distance(ptA, ptB);
            float range = ModConfig.LinkMaxDistance.Value;

            // дрон уронили на пол/схватили иначе — joint других тел пересоздается под текущие
            if (link.BodyA != rbA || link.BodyB != rbB) { DropJoint(link); link.BodyA = rbA; link.BodyB = rbB; link.Broken = false; }

            // The joint exists only on the master client or in singleplayer. Clients keep Joint
            // null, so their line state comes from the range test alone.
            if (SemiFunc.IsMasterClientOrSingleplayer() && !link.Broken)
                HostJoint(link, rbA, rbB, ptA, ptB, dist, range, dt);

            // Line state: 0 — normal, 1 — beyond range without a joint, 2 — broken or far overstretched.
            int state = link.Broken || dist > range * 1.5f ? 2 :
                dist > range && link.Joint == null ? 1 : 0;

            // The bodies lag more than half a metre behind the joint limit: draw it as overstretched.
            if (state == 0 && link.Joint != null && dist - link.Joint.linearLimit.limit > 0.5f) state = 2;
            // Worked example with range 10: dist 12 with no joint gives state 1, and dist 16 gives
            // state 2. With a joint limit of 8, dist 8.7 also gives state 2.
            SetLine(link, index, ptA, ptB, state);
        }

        /// <summary>
        /// Picks the end that moves and the anchor it heads for. If only A targets a live player,
        /// B's object moves to that player. If only B does, A's object moves. Otherwise, if exactly
        /// one object is grabbed, the free one moves to the grabbed one. It returns false, sending
        /// the pair to the joint path, when nothing qualifies, when the mover is a player or enemy
        /// body, or when either drone targets an enemy.
        /// </summary>
        private static bool TryRoute(Link link, int index, float dt)
        {
            // A route needs both drones engaged.
            if (!link.A.Engaged || !link.B.Engaged) return false;
            var cargo = link.A.TargetPgo;
            var lead = link.B.TargetPgo;
            PlayerAvatar firstPlayer = link.A.TargetPlayer;
            PlayerAvatar secondPlayer = link.B.TargetPlayer;
            PhysGrabObject moving = null;
            Vector3 anchor = default;
            if (firstPlayer != null && secondPlayer == null &&
                !firstPlayer.deadSet && !firstPlayer.isDisabled)
            {
                moving = lead; anchor = firstPlayer.transform.position;
            }
            else if (secondPlayer != null && firstPlayer == null &&
                     !secondPlayer.deadSet && !secondPlayer.isDisabled)
            {
                moving = cargo; anchor = secondPlayer.transform.position;
            }
            else if (cargo != null && lead != null && cargo.grabbed != lead.grabbed)
            {
                moving = cargo.grabbed ? lead : cargo;
                anchor = cargo.grabbed ? cargo.transform.position : lead.transform.position;
            }
            if (moving == null || moving.isPlayer
                || moving.GetComponentInParent<EnemyRigidbody>() != null
                || link.A.Drone.targetIsEnemy || link.B.Drone.targetIsEnemy) return false;

            // The physical rope is removed so it can't fight the route's movement.
            DropJoint(link);
            // The owner is the targeted player. Failing that, it is the last grabber of cargo if
            // cargo is held, otherwise of lead.
            PlayerAvatar owner = firstPlayer ?? secondPlayer
                ?? (cargo != null && cargo.grabbed ? cargo.lastPlayerGrabbing : lead != null ? lead.lastPlayerGrabbing : null);
            // Only the host drives the route; other peers just draw the line.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                link.Route.Tick(moving, anchor, dt, owner);

            // NavMesh-маршрут для линии пересчитывается не каждый кадр, а раз в 0.5 с.
            if (Time.time >= link.DrawNext)
            {
                link.DrawNext = Time.time + 0.5f;
                link.DrawCorners = null;
                // Both ends snap to the NavMesh within 2 m. Corners are kept only for a complete
                // path that has at least one inner corner; otherwise DrawCorners stays null and a
                // straight line is drawn.
                if (NavMesh.SamplePosition(moving.transform.position, out var cargoOnNav, 2f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(anchor, out var leadOnNav, 2f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(cargoOnNav.position, leadOnNav.position, NavMesh.AllAreas, link.DrawPath)
                    && link.DrawPath.status == NavMeshPathStatus.PathComplete
                    && link.DrawPath.corners.Length > 2)
                    link.DrawCorners = link.DrawPath.corners;
            }

            // Corners run from the moving object to the anchor, so viaFromA tells SetLine which
            // attach point starts the line.
            Vector3[] corners = link.DrawCorners;
            bool viaFromA = moving == link.A.TargetPgo;
            // Route.Blocked is read only on the host, so clients always draw state 0 for a route.
            int state = SemiFunc.IsMasterClientOrSingleplayer() && link.Route.Blocked ? 1 : 0;
            SetLine(link, index, link.A.AttachPoint(), link.B.AttachPoint(), state, corners, viaFromA);
            return true;
        }

        // Груз, который сейчас ведет маршрут задействованной пары и который никто не держит.
        internal static bool Protects(PhysGrabObject cargo)
        {
            // True when any engaged pair's route is moving this cargo and nobody is holding it.
            foreach (var link in Links.Values)
            {
                if (link.A == null || link.B == null || !link.A.Engaged || !link.B.Engaged
                    || link.Route.Cargo != cargo || cargo.grabbed) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds or maintains the rope joint, and runs only on the host while the link is not
        /// broken. A new joint starts with its limit at the current length. An existing one follows
        /// the attach points, breaks after sustained overstretch, and reels in when exactly one end
        /// is held.
        /// </summary>
        private static void HostJoint(Link link, Rigidbody rbA, Rigidbody rbB, Vector3 ptA, Vector3 ptB,
            float dist, float range, float dt)
        {
            // якоря соединения могут уже не совпадать с концами линии — тогда joint устарел
            if (link.Joint != null && (link.BodyA != rbA || link.BodyB != rbB)) DropJoint(link);

            if (link.Joint == null)
            {
                // If the ends are already beyond range, no joint is built and the line shows state
                // 1.
                if (dist > range) return; // концы уже дальше предела — joint не создается
                var j = rbA.gameObject.AddComponent<ConfigurableJoint>();
                j.autoConfigureConnectedAnchor = false;
                j.connectedBody = rbB;
                // Anchors are stored in each body's local space, so the joint pulls at the drones'
                // attach points.
                j.anchor = rbA.transform.InverseTransformPoint(ptA);
                j.connectedAnchor = rbB.transform.InverseTransformPoint(ptB);
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Limited;
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
                // потолка длины достаточно, без пружины
                j.linearLimit = new SoftJointLimit { limit = Mathf.Clamp(dist + 0.1f, 0.1f, range), contactDistance = 0.02f };
                j.linearLimitSpring = new SoftJointLimitSpring { spring = 0f, damper = 0f };
                j.enableCollision = true;
                // будим оба тела
                rbA.WakeUp();
                rbB.WakeUp();
                link.Joint = j; link.BodyA = rbA; link.BodyB = rbB; link.OverstretchTime = 0f;
            }
            else
            {
                var j = link.Joint;
                // The anchors are refreshed every tick so they follow the attach points as the
                // drones move.
                j.anchor = rbA.transform.InverseTransformPoint(ptA);
                j.connectedAnchor = rbB.transform.InverseTransformPoint(ptB);
                // концы больше 3 с держатся дальше потолка более чем на 4 м — трос рвется
                if (dist > j.linearLimit.limit + 4f)
                {
                    link.OverstretchTime += dt;
                    if (link.OverstretchTime > 3f) { DropJoint(link); link.Broken = true; return; }
                }
                else link.OverstretchTime = 0f;

                // «моток»: когда цель держит только один из двух дронов (и цель не враг),
                // потолок длины плавно сматывается до CompactLength.
                bool grabbedA = link.A.TargetPgo != null && link.A.TargetPgo.grabbed;
                bool grabbedB = link.B.TargetPgo != null && link.B.TargetPgo.grabbed;
                bool enemy = link.A.Drone.targetIsEnemy || link.B.Drone.targetIsEnemy;
                // Reeling happens only when exactly one end's target is grabbed and no enemy is
                // involved.
                if (grabbedA != grabbedB && !enemy)
                {
                    var l = j.linearLimit;
                    // If the limit is already below CompactLength, the floor equals the limit, so
                    // reeling never lengthens the rope.
                    float floor = Mathf.Min(CompactLength, l.limit);
                    // For example, a limit of 5 with dt 0.02 shrinks to 4.985 in one tick.
                    l.limit = Mathf.MoveTowards(l.limit, floor, ReelSpeed * dt);
                    // The limit never stays above the current distance (but not below the floor).
                    if (dist < l.limit) l.limit = Mathf.Max(floor, dist);
                    // linearLimit is a struct, so the edited copy has to be written back.
                    j.linearLimit = l;
                    rbA.WakeUp();
                    rbB.WakeUp();
                    // The free end is the body whose target is not grabbed.
                    var moving = grabbedA ? rbB : rbA;
                    // натянутый трос подтягивает свободный конец к удерживаемому
                    var toHeldEnd = (grabbedA ? ptA : ptB) - (grabbedA ? ptB : ptA);
                    // The pull applies only when the rope is taut (within 5 cm of the limit) and
                    // the ends are more than CompactLength apart. Kinematic bodies are skipped.
                    if (!moving.isKinematic && dist >= l.limit - 0.05f && toHeldEnd.magnitude > CompactLength)
                    {
                        var velocity = moving.GetPointVelocity(moving.worldCenterOfMass);
                        var desiredVelocity = Vector3.MoveTowards(
                            velocity, toHeldEnd.normalized * ReelSpeed, 20f * dt);
                        // The velocity is steered towards ReelSpeed along the rope, changing by at
                        // most 20 m/s per second. At dt 0.02, that is at most 0.4 m/s per tick.
                        moving.AddForce(desiredVelocity - velocity, ForceMode.VelocityChange);
                    }
                }
            }
        }

        private static void DropJoint(Link link)
        {
            // Destroy is deferred by Unity, but the reference is cleared immediately so the rest
            // of the code treats the joint as gone.
            if (link.Joint != null) UnityEngine.Object.Destroy(link.Joint);
            link.Joint = null;
        }

        private static void DestroyLink(Link link)
        {
            link.Route.Clear();
            DropJoint(link);
            // Only this link's cable object is destroyed; the shared root stays.
            if (link.Line != null) UnityEngine.Object.Destroy(link.Line.gameObject);
        }

        /// <summary>
        /// Null ends hide the line but keep it for reuse.
        /// </summary>
        private static void SetLine(Link link, int index, Vector3? a, Vector3? b,
            int state, Vector3[] via = null, bool viaFromA = true)
        {
            if (a == null || b == null)
            {
                if (link.Line != null) link.Line.enabled = false;
                return;
            }
            // Визуальный трос кладется в отдельный контейнер, а не на rigidbody дрона.
            if (link.Line == null)
            {
                if (_linesRoot == null) { _linesRoot = new GameObject("IHM_LinkCables"); UnityEngine.Object.DontDestroyOnLoad(_linesRoot); }
                var go = new GameObject("Cable");
                go.transform.SetParent(_linesRoot.transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;
                line.startWidth = line.endWidth = 0.035f;
                line.numCapVertices = 2;
                // Borrows the material of any LineRenderer under the A drone, including inactive
                // ones, and falls back to Sprites/Default.
                var protoLine = link.A.GetComponentInChildren<LineRenderer>(true);
                line.sharedMaterial = protoLine != null ? protoLine.sharedMaterial : new Material(Shader.Find("Sprites/Default"));
                link.Line = line;
            }

            // Red for state 2, translucent amber for state 1, and otherwise the set's palette
            // colour.
            Color color = state == 2
                ? new Color(1f, 0.15f, 0.15f, 1f)
                : state == 1
                    ? new Color(1f, 0.75f, 0.2f, 0.4f)
                    : Palette[index % Palette.Length];
            link.Line.startColor = link.Line.endColor = color;
            link.Line.enabled = true;
            // Cargo route: draw the NavMesh corners between the two ends, lifted by 0.6 m.
            if (via == null || via.Length <= 2)
            {
                link.Line.positionCount = 2;
                link.Line.SetPosition(0, a.Value);
                link.Line.SetPosition(1, b.Value);
                return;
            }
            // The first and last corners are replaced by the attach points, and only the inner
            // corners are lifted. For example, 4 corners give 2 inner points and 4 line positions.
            int viaCount = via.Length - 2;
            link.Line.positionCount = viaCount + 2;
            link.Line.SetPosition(0, viaFromA ? a.Value : b.Value);
            for (int i = 0; i < viaCount; i++)
                link.Line.SetPosition(i + 1, via[i + 1] + Vector3.up * 0.6f);
            link.Line.SetPosition(viaCount + 1, viaFromA ? b.Value : a.Value);
        }

        // Цвета пар по номеру комплекта.
        private static readonly Color[] Palette =
        {
            new Color(1f, 0.6f, 0.2f),
            new Color(0.2f, 0.8f, 1f),
            new Color(0.6f, 1f, 0.4f),
            new Color(1f, 0.4f, 0.8f)
        };
    }
}
