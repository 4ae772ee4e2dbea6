using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;
using HarmonyLib;

namespace IncreaseHardMod.Gear
{
    /// <summary>
    /// Configurable hit-scan lightning device. Each valid beam immediately
    /// strikes only the nearest explicit target — no pass-through or spread —
    /// then visibly chains to others. Host resolves the identical
    /// strike for players and enemies; clients only draw the synchronized bolt.
    /// </summary>
    internal sealed class WizardStaff : MonoBehaviour
    {
        internal static Material BoltMaterial;
        private const float BoltSeconds = 0.28f;
        private ItemGun _gun; private PhotonView _view;
        private Sound _hit; private Vector3[] _points; private float _timer, _rejag;
        // The base game's hit force is a throat-kick along the barrel, which just
        // shoved the light prop around. A real bolt punches you DOWNWARD into the
        // ground, with a visible hop.
        private const float StrikeDip = 0.55f;
        // The throat-kick is what makes a bolt FEEL like lightning's thrown universe-
        // ward. It's a touch, not a shove: roughly a third of what dry-firing the
        // staff is worth, enough to read as the hit, not enough to put a laser pointer away.
        private const float StrikeJab = 0.35f;
        private const int BranchesPerSegment = 3;
        [HarmonyPatch(typeof(ItemGun), "DryFireRPC")]
        private static class NoDryFireKick
        {
            [HarmonyPostfix]
            private static void Postfix(ItemGun __instance)
            {
                // This runs only on the host and only for guns that carry this component, so
                // ordinary guns keep their base dry-fire behaviour.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance == null || __instance.gunMuzzle == null || __instance.GetComponent<WizardStaff>() == null) return;
                Rigidbody rb = __instance.physGrabObject != null ? __instance.physGrabObject.rb : null;
                if (rb != null && !rb.isKinematic) rb.AddForceAtPosition(__instance.gunMuzzle.forward * 1f, __instance.gunMuzzle.position, ForceMode.Impulse);
            }
        }
        /// <summary>
        /// If the cue can't be created the staff still works silently. Show plays it through a null
        /// check.
        /// </summary>
        private void Start() { _gun = GetComponent<ItemGun>(); _view = GetComponent<PhotonView>(); try { _hit = ItemAudio.Cue("lightning_hit", 0.45f); } catch { _hit = null; } }

        private void Strike()
        {
            Rigidbody rb = _gun.physGrabObject != null ? _gun.physGrabObject.rb : null;
            // Kinematic or missing bodies take no force, and the whole recoil is skipped.
            if (rb == null || rb.isKinematic) return;
            Transform muzzle = _gun.gunMuzzle;
            // The push is flattened onto the plane across the barrel, so the dip pushes the
            // staff's down side without also shoving it along its aim.
            Vector3 dip = Vector3.ProjectOnPlane(-transform.up, muzzle.forward).normalized;
            rb.AddForceAtPosition(dip * StrikeDip, muzzle.position, ForceMode.Impulse);
            rb.AddForce(muzzle.forward * StrikeJab, ForceMode.Impulse);
        }

        internal void HostFire(Vector3 aimEnd, int shooterId)
        {
            // Only the host resolves hits and damage. Clients reach the visuals only through the
            // RPC.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _gun == null || _gun.gunMuzzle == null) return;
            Strike();
            Vector3 origin = _gun.gunMuzzle.position, forward = _gun.gunMuzzle.forward;
            PlayerAvatar shooter = shooterId >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(shooterId) : null;
            float range = ModConfig.StaffRange.Value;
            // A configured value of 0 or less still allows the first hit.
            int maxTargets = Mathf.Max(1, ModConfig.StaffMaxTargets.Value);
            int damage = Mathf.RoundToInt(ModConfig.StaffDamage.Value * SkillEffects.WeaponMultiplier(shooter, SkillEffects.Weapon.WizardStaff));

            List<Enemy> targets = new List<Enemy>();
            List<Vector3> path = new List<Vector3> { origin };
            float shock = Mathf.Max(0f, ModConfig.StaffShockSeconds.Value);
            // Players are candidates on their own terms: the base game filters
            // the shooter out of enemy lists, and _blockingLayer doesn't even
            // include the Player layer. So the answer to “what did this beam
            // hit” needs its own occlusion ray — otherwise the bolt clives
            // through a body and sticks to whatever is behind it.
            PlayerAvatar playerFirst = FirstPlayer(origin, aimEnd, range, shooter);
            // Players take priority. An enemy is looked for only when the player ray found no one,
            // so one beam never hits a mix of both.
            Enemy first = playerFirst != null ? null : FirstTarget(origin, forward, aimEnd, range, shooter);
            if (playerFirst != null)
            {
                List<PlayerAvatar> hit = new List<PlayerAvatar> { playerFirst };
                path.Add(PlayerCenter(playerFirst));
                while (hit.Count < maxTargets)
                {
                    PlayerAvatar next = NextPlayer(path[path.Count - 1], hit, shooter, ModConfig.StaffChainRange.Value);
                    if (next == null) break;
                    hit.Add(next); path.Add(PlayerCenter(next));
                }
                // When a beam hits several things the total is SPLIT between
                // them — otherwise "max targets" multiplies the damage, and
                // every upgrade that extends the chain is also a DPS buff. The
                // split dealt to players counts at the configured percentage.
                float toPlayers = Mathf.Clamp(ModConfig.StaffPlayerDamagePercent.Value, 0f, 100f) / 100f;
                // The total is split with the remainder going to the first targets. For example,
                // 10 damage over 3 players gives 4, 3, 3, so the shares always sum back to the
                // total before scaling.
                int each = damage / hit.Count, spare = damage % hit.Count;
                for (int i = 0; i < hit.Count; i++)
                {
                    PlayerAvatar player = hit[i];
                    // The player share is scaled after the split. At 50%, the shares 4, 3, 3
                    // become 2, 2, 2 (RoundToInt rounds 1.5 to the even 2). At 0% nobody takes
                    // damage but the shock still applies.
                    int share = Mathf.RoundToInt((each + (i < spare ? 1 : 0)) * toPlayers);
                    if (share > 0 && player.playerHealth != null) player.playerHealth.HurtOther(share, path[i + 1], false);
                    // The shock is applied whenever a shock duration is configured,
                    // even when the player's damage share rounds to nothing.
                    if (shock > 0f) ModNetwork.BroadcastPlayerStatus(player, ModNetwork.StatusShocked, shock);
                }
                IncreaseHardMod.Plugin.Log.LogInfo($"[Staff] Bolt struck {hit.Count} player(s).");
            }
            else if (first != null)
            {
                targets.Add(first); path.Add(Center(first));
                while (targets.Count < maxTargets)
                {
                    Enemy next = NextTarget(path[path.Count - 1], targets, ModConfig.StaffChainRange.Value);
                    if (next == null) break;
                    targets.Add(next);
                    path.Add(Center(next));
                }
                // This uses the same split as the player branch, but enemies are never scaled by
                // the player percentage.
                int each = damage / targets.Count, spare = damage % targets.Count;
                for (int i = 0; i < targets.Count; i++)
                {
                    Vector3 from = path[i + 1] - path[i];
                    QuestEffect.NoteGunHit(targets[i]);
                    // Each enemy takes at least 1 damage, both before and after the trade-off
                    // factor. Long chains or a zero multiplier still register a hit on every
                    // target.
                    int share = Mathf.Max(1, each + (i < spare ? 1 : 0));
                    share = Mathf.Max(1, Mathf.RoundToInt(share * TradeOffs.TargetFactor(shooter, targets[i])));
                    // The knockback points along the chain link into this enemy. If two centres
                    // coincide, the zero vector can't be normalized, so the barrel direction is
                    // used instead.
                    targets[i].Health.Hurt(share, from.sqrMagnitude > 0.0001f ? from.normalized : forward);
                    if (shock > 0f) ModNetwork.BroadcastEnemyStatus(targets[i], Shock.EnemyKind, shock);
                }
            }
            else
            {
                Vector3 end = aimEnd;
                // An aim point beyond range, or almost on the muzzle, is replaced by a full-range
                // point straight down the barrel. This keeps the drawn miss at a consistent
                // length.
                if ((end - origin).sqrMagnitude > range * range || (end - origin).sqrMagnitude < 0.01f) end = origin + forward * range;
                path.Add(end);
            }

            // Counts the path points that mark a real strike. A miss has the origin plus one
            // empty-air end, so it gives max(0, 2 - 1 - 1) = 0. A player chain of three gives
            // path.Count - 1 = 3, and an enemy chain gives targets.Count. Show plays impacts only
            // at points 1..struck.
            int struck = Mathf.Max(targets.Count, path.Count - 1 - (targets.Count == 0 && playerFirst == null ? 1 : 0));
            // RpcTarget.All includes the host, so in multiplayer the host draws through the RPC
            // too. Calling Show here as well would draw the bolt twice.
            if (SemiFunc.IsMultiplayer()) _view.RPC(nameof(IHM_StaffBoltRPC), RpcTarget.All, path.ToArray(), struck);
            else Show(path.ToArray(), struck);
        }

        [PunRPC]
        private void IHM_StaffBoltRPC(Vector3[] points, int struck, PhotonMessageInfo info = default)
        {
            // Only the master's bolt is drawn. A path needs at least 2 points (origin plus one
            // end) and at most 21, which is one origin and up to 20 hits. A chain longer than that
            // is sent but dropped on every client.
            if (!SemiFunc.MasterOnlyRPC(info) || points == null || points.Length < 2 || points.Length > 21) return;
            Show(points, struck);
        }

        // ---- target resolution ------------------------------------------------

        // Where a player's beam point sits. A bolt STRIKES a living body rather
        // than passing through it, so the beam stops where the body is.
        private static Vector3 PlayerCenter(PlayerAvatar player)
        {
            if (player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null)
                return player.PlayerVisionTarget.VisionTransform.position - Vector3.up * 0.3f;
            return player.transform.position + Vector3.up * 1.0f;            // around the chest/head, below the eye.
        }

        private PlayerAvatar FirstPlayer(Vector3 origin, Vector3 aimEnd, float range, PlayerAvatar shooter)
        {
            Vector3 delta = aimEnd - origin;
            // The ray reaches 0.3 past the aim point so a body right at the aim point is still
            // caught, but never further than the configured range. The zero-length check comes
            // next because a zero delta has no direction.
            float len = Mathf.Min(delta.magnitude + 0.3f, range);
            if (delta.sqrMagnitude < 0.0001f) return null;
            RaycastHit[] hits = Physics.RaycastAll(origin, delta.normalized, len,
                SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Player", "Enemy"),
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order. The loop treats the first non-skipped hit
            // as what the beam met, so the hits must be nearest first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Transform h = hit.collider.transform;
                if (h.IsChildOf(transform)) continue;                     // own fixture / held staff.
                if (shooter != null && h.IsChildOf(shooter.transform)) continue; // the shooter's own tumble hull.
                // Held props sit between players and the map; so do the weapons.
                // Grabbable objects that are not part of a player are skipped, so
                // they neither stop the beam nor count as a target hit.
                if (hit.collider.GetComponentInParent<PhysGrabObject>() != null &&
                    hit.collider.GetComponentInParent<PlayerAvatar>() == null &&
                    hit.collider.GetComponentInParent<PlayerTumble>() == null) continue;
                PlayerAvatar player = hit.collider.GetComponentInParent<PlayerAvatar>()
                    ?? hit.collider.GetComponentInParent<PlayerTumble>()?.playerAvatar;
                // The first solid thing that is not a player ends the search. Wall geometry, or a
                // disabled or self body, occludes everything behind it.
                if (player == null || player == shooter || player.isDisabled) return null;  // the map, or a disabled body.
                return player;
            }
            return null;
        }

        private PlayerAvatar NextPlayer(Vector3 from, List<PlayerAvatar> struck, PlayerAvatar shooter, float chainRange)
        {
            var list = SemiFunc.PlayerGetList();
            if (list == null) return null;
            // Seeding best with the chain range means only candidates within range qualify. Each
            // closer one then tightens the limit, so the nearest unblocked player wins.
            PlayerAvatar best = null; float bestDistance = chainRange;
            foreach (var cand in list)
            {
                if (cand == null || cand == shooter || cand.isDisabled || struck.Contains(cand)) continue;
                Vector3 to = PlayerCenter(cand);
                float d = Vector3.Distance(from, to);
                if (d > bestDistance) continue;
                if (Physics.Linecast(from, to,
                        SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player"), QueryTriggerInteraction.Ignore)) continue;
                bestDistance = d; best = cand;
            }
            return best;
        }

        private static Vector3 Center(Enemy enemy)
        {
            if (enemy.CenterTransform != null) return enemy.CenterTransform.position;
            return enemy.transform.position + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Only spawned, active enemies with living health can be first targets or chain links.
        /// </summary>
        private static bool Alive(Enemy enemy) => enemy != null && enemy.isActiveAndEnabled && enemy.HasHealth && enemy.Health != null && !enemy.Health.dead && enemy.Health.healthCurrent > 0;

        private static IEnumerable<Enemy> Enemies()
        {
            if (EnemyDirector.instance == null)
                yield break;
            if (EnemyDirector.instance.enemiesSpawned == null)
                yield break;
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                Enemy enemy = parent != null ? parent.Enemy : null;
                if (Alive(enemy)) yield return enemy;
            }
        }

        private Enemy FirstTarget(Vector3 origin, Vector3 forward, Vector3 aimEnd, float range, PlayerAvatar shooter)
        {
            // The ray still has to AIM at someone. A body that is really on the
            // aim line and in reach is struck; a near-miss still snaps to the
            // nearest enemy in a forgiving cone around the barrel. That cone is the
            // whole customisation surface: Aim angle 0 is true hit-scan (miss = empty
            // air), higher values trade accuracy for reach.
            Vector3 delta = aimEnd - origin;
            float ray = delta.magnitude;
            if (delta.sqrMagnitude > 0.0001f && ray <= range + 0.3f)
            {
                RaycastHit[] hits = Physics.RaycastAll(origin, delta.normalized, ray + 0.2f,
                    SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy"), QueryTriggerInteraction.Ignore);
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider.transform.IsChildOf(transform)) continue;              // its own fixture
                    if (shooter != null && hit.collider.transform.IsChildOf(shooter.transform)) continue;
                    EnemyRigidbody body = hit.collider.GetComponentInParent<EnemyRigidbody>();
                    Enemy enemy = body != null ? body.enemy : hit.collider.GetComponentInParent<Enemy>();
                    if (Alive(enemy)) return enemy;
                    // Solid geometry that is not an enemy, prop or player ends the direct ray.
                    if (enemy == null && hit.collider.GetComponentInParent<PhysGrabObject>() == null &&
                        hit.collider.GetComponentInParent<PlayerAvatar>() == null) break;
                }
            }

            float angle = ModConfig.StaffAimAngle.Value;
            if (angle <= 0f) return null;
            // The smallest angle wins, and it has to be within the configured angle. A value of 0
            // or less returns earlier, so a miss strikes nothing.
            Enemy best = null; float bestAngle = angle;
            foreach (Enemy enemy in Enemies())
            {
                Vector3 to = Center(enemy) - origin;
                float d = to.magnitude;
                // An enemy closer than 0.05 is skipped because the angle to a near-zero vector is
                // meaningless.
                if (d > range || d < 0.05f) continue;
                float off = Vector3.Angle(forward, to);
                if (off > bestAngle) continue;
                if (Blocked(origin, Center(enemy), enemy)) continue;
                bestAngle = off; best = enemy;
            }
            return best;
        }

        private Enemy NextTarget(Vector3 from, List<Enemy> struck, float chainRange)
        {
            Enemy best = null; float bestDist = chainRange;
            foreach (Enemy enemy in Enemies())
            {
                if (struck.Contains(enemy)) continue;
                float d = Vector3.Distance(from, Center(enemy));
                if (d > bestDist) continue;
                if (Blocked(from, Center(enemy), enemy)) continue;
                bestDist = d; best = enemy;
            }
            return best;
        }

        private bool Blocked(Vector3 from, Vector3 to, Enemy target)
        {
            Vector3 delta = to - from;
            float len = delta.magnitude;
            // Links shorter than 0.3 m are never treated as blocked.
            if (len < 0.3f)
                return false;
            foreach (RaycastHit hit in Physics.RaycastAll(from, delta / len, len, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null
                    || hit.collider.transform.IsChildOf(transform)            // its own mod fixture
                    || hit.collider.GetComponentInParent<Enemy>() != null     // anyone else's enemy
                    || hit.collider.GetComponentInParent<EnemyRigidbody>() != null
                    || hit.collider.GetComponentInParent<EnemyParent>() == target.EnemyParent
                    || hit.collider.GetComponentInParent<PhysGrabObject>() != null // loose props do not block
                    || hit.collider.GetComponentInParent<PlayerAvatar>() != null)  // nor do players standing in the way
                    continue;
                // A surface the bolt ends ON is the target's own — the earth in
                // the ground under where it was struck is not cover. So treat
                // obstructions that are essentially AT the far end as the thing
                // being hit rather than something in the way, or a ground
                // strike that started at the earth blocks its own chain.
                if (hit.distance >= len - 0.35f) continue;
                return true;
            }
            return false;
        }

        // ---- bolt rendering ---------------------------------------------------

        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<Light> _lights = new List<Light>();
        private readonly List<LineRenderer> _branches = new List<LineRenderer>();
        // Both full-bright, or the HDR halo bakes the colour toward white.
        private static readonly Color Core = new Color(0.85f, 0.93f, 1f), Glow = new Color(0.35f, 0.6f, 1f);

        private void Show(Vector3[] points, int struck)
        {
            // A new bolt restarts the 0.28 s fade and forces a fresh jag on the next frame.
            _points = points; _timer = BoltSeconds; _rejag = 0f;
            EnsureVisuals(points.Length - 1);
            for (int i = 1; i < points.Length; i++)
            {
                // The empty-air end of a miss gets a light but no sound or impact.
                if (i <= struck)
                {
                    // The strike is the moment: the game's own punch, and the
                    // SuperLightning impact at the point of weight.
                    _hit?.Play(points[i]);
                    LightningImpact.Spawn(points[i], Material());
                }
                Light point = _lights[i - 1];
                point.transform.position = points[i];
                point.enabled = true;
            }
            // A strike is an event every nearby monster can see; it makes one of
            // them investigate, so a lightning fight gets answered instead of
            // nobody hearing it but the players.
            if (struck > 0 && EnemyDirector.instance != null)
                EnemyDirector.instance.SetInvestigate(points[1], 8f, false);
        }

        private void Update()
        {
            if (_timer <= 0f) return;
            // f runs from 1 down to 0 over BoltSeconds, and it drives the width, alpha and light
            // together.
            _timer -= Time.deltaTime; float f = Mathf.Clamp01(_timer / BoltSeconds);
            bool live = _timer > 0f;
            _rejag -= Time.deltaTime; bool rejag = _rejag <= 0f;
            // The shape is redrawn every 0.045 s, not every frame, so the flicker rate doesn't
            // depend on the frame rate.
            if (rejag) _rejag = 0.045f;
            int segments = _points.Length - 1;
            for (int i = 0; i < _lines.Count; i++)
            {
                LineRenderer line = _lines[i];
                // Each segment has two lines: the even index is the thin core and the odd index is
                // the wider glow. Pooled lines beyond the current path are hidden.
                bool shown = live && i < segments * 2;
                line.enabled = shown;
                if (!shown) continue;
                int s = i / 2;
                bool glow = i % 2 == 1;
                // The first segment is anchored at the muzzle's current position, so the bolt
                // stays on the staff while it moves during the fade.
                Vector3 a = s == 0 && _gun != null && _gun.gunMuzzle != null ? _gun.gunMuzzle.position : _points[s];
                if (rejag) Jag(line, a, _points[s + 1], glow ? 0.075f : 0.06f);
                // Brightens as it strikes, then dies — the fade is on the way out.
                float w = (glow ? 0.15f : 0.03f) * (0.35f + (1f - 0.35f) * f);
                line.startWidth = w; line.endWidth = w * 0.7f;
                Color c = glow ? Glow : Core; c.a = (glow ? 0.45f : 1f) * f;
                line.startColor = line.endColor = c;
            }
            // Forks are what make it read as lightning rather than a ray gun: each
            // strikes off from a live point and fizzes out in a few pulses.
            for (int i = 0; i < _branches.Count; i++)
            {
                LineRenderer branch = _branches[i];
                // Three forks belong to each segment, matching the allocation in EnsureVisuals.
                // Each fork branches off that segment's core line.
                int segment = i / BranchesPerSegment;
                bool shown = live && segment < segments;
                branch.enabled = shown && Random.value > 0.12f;    // an occasional dropout is the flicker
                if (!shown) continue;
                if (rejag) Fork(branch, _lines[segment * 2]);
                float w = 0.02f * (0.35f + (1f - 0.35f) * f);
                branch.startWidth = w; branch.endWidth = w * 0.25f;
                Color c = Core; c.a = 0.75f * f;
                branch.startColor = c; c.a = 0f; branch.endColor = c;
            }
            for (int i = 0; i < _lights.Count; i++)
            {
                Light light = _lights[i];
                light.enabled = live && i < segments;
                if (light.enabled) light.intensity = 3.5f * f * (0.6f + Mathf.PerlinNoise(Time.time * 40f, i) * 0.8f);
            }
        }

        private static void Jag(LineRenderer line, Vector3 a, Vector3 b, float amplitude)
        {
            Vector3 d = b - a; float len = d.magnitude;
            // One point is placed about every 0.11 m, clamped to between 3 and 48. A 1 m link
            // gives ceil(9.09) + 1 = 11 points.
            int n = Mathf.Clamp(Mathf.CeilToInt(len / 0.11f) + 1, 3, 48);
            line.positionCount = n;
            Vector3 side = Vector3.Cross(d.normalized, Vector3.up);
            // A link that is nearly vertical makes the cross product with up degenerate, so a
            // fixed side axis is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            Vector3 other = Vector3.Cross(side, d.normalized);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                Vector3 p = Vector3.Lerp(a, b, t);
                if (i > 0 && i < n - 1)
                {
                    float taper = Mathf.Sin(t * Mathf.PI);          // pinned at both ends
                    // Links shorter than 1 m get proportionally less jitter, so short hops don't
                    // turn into scribbles.
                    p += (side * Random.Range(-1f, 1f) + other * Random.Range(-1f, 1f)) * amplitude * taper * Mathf.Min(1f, len);
                }
                line.SetPosition(i, p);
            }
        }

        private static void Fork(LineRenderer branch, LineRenderer core)
        {
            int n = core.positionCount;
            if (n < 3) { branch.positionCount = 0; return; }
            // The integer Random.Range excludes its upper bound, so the fork never starts at
            // either end point.
            int at = Random.Range(1, n - 1);                          // off the interior, never the path ends
            Vector3 from = core.GetPosition(at);
            Vector3 d = core.GetPosition(n - 1) - core.GetPosition(0);
            // A fork is a few metres of secondary arc, not a second copy of the
            // bolt — at full length it read as a pair of rays again.
            float len = d.magnitude * Random.Range(0.12f, 0.3f);
            // A fork too short to see is collapsed to zero points rather than drawn.
            if (len < 0.05f) { branch.positionCount = 0; return; }
            Vector3 dir = (Quaternion.AngleAxis(Random.Range(-55f, 55f), Random.onUnitSphere) * d.normalized);
            int m = 9;
            branch.positionCount = m;
            for (int i = 0; i < m; i++)
            {
                float t = i / (float)(m - 1);
                Vector3 p = from + dir * len * t;
                if (i > 0) p += Random.insideUnitSphere * len * 0.14f;
                branch.SetPosition(i, p);
            }
        }

        private void EnsureVisuals(int segments)
        {
            // The pools only grow. A shorter later bolt leaves the extra objects in place, and
            // Update keeps them disabled.
            while (_branches.Count < segments * BranchesPerSegment)
            {
                GameObject o = new GameObject("IHM Staff Bolt Fork"); o.transform.SetParent(transform, false);
                LineRenderer line = o.AddComponent<LineRenderer>();
                line.useWorldSpace = true; line.sharedMaterial = Material();
                line.numCapVertices = 1; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false; line.enabled = false;
                _branches.Add(line);
            }
            while (_lines.Count < segments * 2)
            {
                GameObject o = new GameObject("IHM Staff Bolt"); o.transform.SetParent(transform, false);
                LineRenderer line = o.AddComponent<LineRenderer>();
                line.useWorldSpace = true; line.sharedMaterial = Material();
                // One rounded head per span, overlapped by the next — a path OF snakes.
                line.numCapVertices = 2;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false; line.textureMode = LineTextureMode.Stretch;
                line.enabled = false;
                _lines.Add(line);
            }
            while (_lights.Count < segments)
            {
                GameObject o = new GameObject("IHM Staff Bolt Light"); o.transform.SetParent(transform, false);
                Light light = o.AddComponent<Light>();
                light.type = LightType.Point; light.color = Glow; light.range = 3.5f;
                light.shadows = LightShadows.None; light.enabled = false;
                _lights.Add(light);
            }
        }

        private static Material Material()
        {
            // The material is created once and shared by every staff and line.
            if (BoltMaterial != null) return BoltMaterial;
            // Bare fallback, used when UseNativeBeam() has not supplied the
            // game's additive SuperLightning material first.
            BoltMaterial = new Material(Shader.Find("Sprites/Default")) { name = "IHM Staff Bolt (fallback)", hideFlags = HideFlags.HideAndDontSave };
            return BoltMaterial;
        }

        internal static void UseNativeBeam(Material source)
        {
            // Whichever material is set first is kept. Once the fallback has been created, a
            // native material supplied later is ignored.
            if (source == null || BoltMaterial != null) return;
            Material beam = new Material(source) { name = "IHM Staff Bolt", hideFlags = HideFlags.HideAndDontSave };
            // Each property is set only if the shader has it, so a different source shader still
            // works with these calls.
            if (beam.HasProperty("_ColorMode")) beam.SetFloat("_ColorMode", 0f);
            beam.DisableKeyword("_COLOROVERLAY_ON");
            beam.DisableKeyword("_COLORCOLOR_ON");
            beam.DisableKeyword("_COLORADDSUBDIFF_ON");
            if (beam.HasProperty("_Color")) beam.SetColor("_Color", Color.white);
            BoltMaterial = beam;
        }
    }
}
