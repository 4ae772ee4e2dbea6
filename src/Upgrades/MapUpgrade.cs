using System.Collections.Generic;
using System.Text;
using IncreaseHardMod.Challenges;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Upgrades
{
    // MAP SUITE. The ladder lives in MapLadder; this file owns the two runtime pieces: the Tab overlay
    // (live player / monster / respawn counts, zoom hotkeys) and the map-marker sweep.
    internal static class MapUpgrade
    {
        public const string Id = "IHM_Map";
        public const int Levels = 10;

        // Registered for the display name and level count.
        public static void Register()
        {
            // With player upgrades off, the suite is never defined.
            if (!ModConfig.PlayerUpgradesEnabled.Value) return;

            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = Id,
                DisplayName = "Map Suite",
                MaxLevel = Levels
            });
        }

        // Number of filled ladder levels.
        internal static int LocalLevel()
        {
            // Counts every filled level, not the highest contiguous one. Example: levels 1, 2 and
            // 5 filled gives 3. Levels above MapLadder.Length never count.
            int level = 0;
            for (int n = 1; n <= Levels; n++)
                if (Feature(n)) level++;
            return level;
        }

        /// <summary>
        /// Level n counts only when every id in its ladder row is held locally. n outside
        /// 1..MapLadder.Length is never unlocked, and an empty row counts as unlocked.
        /// </summary>
        internal static bool Feature(int n)
        {
            if (n < 1 || n > SkillMigration.MapLadder.Length) return false;

            foreach (string id in SkillMigration.MapLadder[n - 1])
                if (!SkillEffects.LocalHas(id)) return false;

            return true;
        }

        /// <summary>
        /// Eight 45-degree sectors, clockwise from straight ahead, indexed by HeadingArrow's
        /// sector. HeadingsRu must keep the same order and count.
        /// </summary>
        private static readonly string[] Headings =
            { "Ahead", "Ahead right", "Right", "Behind right", "Behind", "Behind left", "Left", "Ahead left" };

        private static readonly string[] HeadingsRu =
            { "впереди", "впереди справа", "справа", "сзади справа", "сзади", "сзади слева", "слева", "впереди слева" };

        // Overlay rows ("" while hidden).
        internal static string HudInfo { get; private set; } = "";

        // --- The Tab overlay: map-only rows (player/monster/respawn counts, zoom hotkeys). Rows gate on
        // the ladder feature, so the box sizes to whatever is unlocked.
        internal sealed class MapController : MonoBehaviour
        {
            private const float RefreshInterval = 0.25f;
            private float _timer;
            private bool _show;
            private LevelGenerator _generation;

            // Persistent zoom offset added on top of the CFG base/L8 FOV while the map is up.
            private static float _zoomOffset;
            private const float ZoomOffsetMin = -12f;
            private const float ZoomOffsetMax = 46f;

            private static bool Ru => GameLanguage.Russian;

            private void Update()
            {
                // New level generation: drop the last level's rows immediately and reset the show-state.
                if (_generation != LevelGenerator.Instance)
                {
                    _generation = LevelGenerator.Instance;
                    _show = false;
                    _timer = 0f;
                    HudInfo = "";
                }

                if (!ModConfig.PlayerUpgradesEnabled.Value)
                {
                    _show = false;
                    HudInfo = "";
                    return;
                }

                bool show = LevelInfoHud.InfoReady && LevelInfoHud.TabOpen && SemiFunc.RunIsLevel();
                int level = show ? LocalLevel() : 0;
                bool wasShowing = _show;
                // The overlay shows only with Tab open in a level and at least one ladder level
                // filled. LocalLevel runs only in that case.
                _show = show && level > 0;

                if (!_show)
                {
                    HudInfo = "";
                    _timer = 0;

                    return;
                }

                // Reset when the overlay opens, so the first rows are built this frame instead of
                // 0.25s later.
                if (!wasShowing) _timer = 0;

                // Zoom keys and the FOV override apply only while the local player is alive.
                if (LocalAlive())
                {
                    HandleZoomKeys(level);
                    ApplyZoom(level);
                }

                // Rows rebuild off the 0.25s timer.
                _timer -= Time.deltaTime;
                if (_timer <= 0f)
                {
                    _timer = RefreshInterval;
                    HudInfo = BuildInfo(level);
                }
            }

            private static bool LocalAlive()
            {
                PlayerAvatar local = SemiFunc.PlayerAvatarLocal();

                return local != null && !local.isDisabled;
            }

            private static void HandleZoomKeys(int level)
            {
                if (!Feature(7)) return;

                // Config keys plus keypad/bracket fallbacks, edge-detected so each press steps exactly once.
                bool stepIn = Input.GetKeyDown(ModConfig.MapZoomInKey.Value)
                              || Input.GetKeyDown(KeyCode.KeypadMinus) || Input.GetKeyDown(KeyCode.LeftBracket);
                bool stepOut = Input.GetKeyDown(ModConfig.MapZoomOutKey.Value)
                               || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.RightBracket);

                // A frame with neither key pressed, or with both in and out pressed, changes
                // nothing.
                if (stepIn == stepOut) return;

                float step = ModConfig.MapZoomStep.Value;
                // Stepping out adds to the FOV, which zooms the map out. Example: step 4 at offset
                // 44 clamps to 46.
                _zoomOffset = Mathf.Clamp(_zoomOffset + (stepOut ? step : -step), ZoomOffsetMin, ZoomOffsetMax);
            }

            private static void ApplyZoom(int level)
            {
                if (!Feature(7) || CameraZoom.Instance == null) return;

                // Level 8's configured FOV replaces level 7's; it is not added to it.
                float fov = Feature(8) ? ModConfig.MapZoomFovLevel8.Value : ModConfig.MapZoomFovLevel7.Value;
                // The final FOV has its own clamp, separate from the offset clamp. Example: base
                // 100 + 46 = 146, which becomes 140.
                fov = Mathf.Clamp(fov + _zoomOffset, 30f, 140f);

                CameraZoom.Instance.OverrideZoomSet(
                    fov,
                    0.1f, 2f, 2f,
                    CameraZoom.Instance.gameObject,
                    99);
            }

            private static string BuildInfo(int level)
            {
                StringBuilder info = new StringBuilder();

                // Player rows (ladder 1: players alive, then dead).
                GameDirector director = GameDirector.instance;
                if (director != null && director.PlayerList != null)
                {
                    int alive = 0;
                    int dead = 0;

                    foreach (PlayerAvatar player in director.PlayerList)
                    {
                        if (player == null) continue;

                        // A disabled avatar counts as dead.
                        if (player.isDisabled) dead++;
                        else alive++;
                    }

                    if (Feature(1))
                        info.Append(Ru ? "Живых игроков: " : "Players alive: ").Append(alive)
                            .Append(Ru ? ", мёртвых игроков: " : "  dead: ")
                            .Append(dead > 0 ? $"<color=#FF4545>{dead}</color>" : "0").Append('\n');
                }

                // Monster rows (ladder 3|4 active count / respawn timers).
                EnemyDirector enemies = EnemyDirector.instance;
                if (enemies != null && enemies.enemiesSpawned != null)
                {
                    if (Feature(3) || Feature(4))
                    {
                        int active = 0;

                        foreach (EnemyParent enemy in enemies.enemiesSpawned)
                            if (enemy != null && enemy.Spawned) active++;

                        if (Feature(3)) info.Append(Ru ? "Активных монстров: " : "Monsters active: ").Append(active).Append('\n');
                        if (Feature(4)) info.Append(RespawnList.Lines(8)).Append('\n');
                    }
                }

                // Non-ladder rows gated on their own skills.
                if (SkillEffects.LocalHas("IHM_ST_QuotaHeading"))
                    info.Append(BuildQuotaLine()).Append('\n');

                if (SkillEffects.LocalHas("IHM_ST_ValuableTracker"))
                    info.Append(BuildValuableLines());

                // Trailing newlines are trimmed, so the box has no blank last row. With nothing
                // unlocked the result is "" and the overlay stays empty.
                return info.ToString().TrimEnd('\n');
            }

            // Valuables found vs total plus haul progress; the secured portion counts the valuables
            // volume-checked into an extraction point.
            private static string BuildValuableLines()
            {
                ValuableDirector director = ValuableDirector.instance;
                if (director == null || director.valuableList == null) return "";

                int total = 0;
                int found = 0;
                int secured = 0;

                foreach (ValuableObject valuable in director.valuableList)
                {
                    if (valuable == null) continue;

                    total++;

                    if (valuable.discovered) found++;
                    // Secured is counted whether or not the valuable has been discovered.
                    if (valuable.roomVolumeCheck != null && valuable.roomVolumeCheck.inExtractionPoint) secured++;
                }

                StringBuilder line = new StringBuilder();
                line.Append(Ru ? "Ценности: найдено " : "Valuables: ").Append(found).Append('/').Append(total)
                    .Append(Ru ? "" : " found");

                RoundDirector round = RoundDirector.instance;
                // The haul row appears only when there is a positive goal. A negative current haul
                // is shown as 0.
                if (round != null && round.haulGoal > 0)
                {
                    line.Append('\n').Append(Ru ? "Добыча: " : "Haul: ")
                        .Append(SemiFunc.DollarGetString(Mathf.Max(0, round.currentHaul))).Append(" / ")
                        .Append(SemiFunc.DollarGetString(round.haulGoal));

                    if (secured > 0) line.Append("  (").Append(secured).Append(Ru ? " в точке)" : " secured)");
                }

                return line.ToString();
            }

            // Distance + view-heading to the extraction point nearest this player; the heading is eye
            // yaw vs heading-to-target, so it tracks live head turns.
            private static string BuildQuotaLine()
            {
                PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
                if (local == null || RoundDirector.instance == null) return "";

                Vector3 self = local.transform.position;
                // Prefers the nearest extraction point that is not yet activated, and falls back
                // to the nearest of any kind.
                ExtractionPoint nearest = SemiFunc.ExtractionPointGetNearestNotActivated(self)
                                          ?? SemiFunc.ExtractionPointGetNearest(self);

                if (nearest == null) return Ru ? "Квота: (нет)" : "Quota: (none)";

                Vector3 target = nearest.transform.position;
                int meters = Mathf.RoundToInt(Vector3.Distance(self, target));

                Camera eye = PhysGrabber.instance != null ? PhysGrabber.instance.playerCamera : Camera.main;
                string heading = eye != null ? HeadingArrow(eye.transform.forward, target - self) : "";

                return Ru ? $"Квота: {meters} м, {heading}" : $"Quota: {meters}m {heading}";
            }

            private static string HeadingArrow(Vector3 facing, Vector3 toTarget)
            {
                // Only yaw counts, so looking up or down does not change the heading. A
                // zero-length vector (looking straight down, or standing on the point) has no
                // angle, so the heading is left blank.
                facing.y = 0;
                toTarget.y = 0;
                if (toTarget.sqrMagnitude < 0.001f || facing.sqrMagnitude < 0.001f) return "";

                // SignedAngle gives -180..180 clockwise from facing; +360 and %360 map it to
                // 0..360, /45 rounds to a sector, and the final %8 folds 337.5..360 back to Ahead.
                // Example: -30 gives 330/45 = 7.33, so sector 7 (Ahead left); 350 gives 7.78,
                // rounds to 8, then 0 (Ahead).
                int sector = Mathf.RoundToInt((Vector3.SignedAngle(facing, toTarget, Vector3.up) + 360f) % 360f / 45f)
                             % 8;

                return Ru ? HeadingsRu[sector] : Headings[sector];
            }

            private void OnDisable()
            {
                HudInfo = "";
            }
        }

        // Tag added alongside each MapCustom this mod attaches.
        internal sealed class IhmMapMarked : MonoBehaviour { }

        // Icon sweep: markers are ensured each pass (idempotent).
        internal sealed class MarkerController : MonoBehaviour
        {
            // Marker colours.
            private static readonly Color MonsterPurple = new Color(0.6f, 0.2f, 0.9f);
            private static readonly Color CosmeticPink = new Color(1f, 0.4f, 0.8f);
            private static readonly Color PlayerAlive = Color.white;
            private static readonly Color PlayerDead = new Color(1f, 0.25f, 0.25f);
            private static readonly Color ShrineGold = new Color(1f, 0.78f, 0.32f);
            private static readonly Color CrystalGreen = new Color(0.45f, 1f, 0.5f);

            private const float SweepInterval = 0.25f;
            private float _timer;

            /// <summary>
            /// Static and keyed by avatar, so each player has one label shared across controller
            /// instances; entries are pruned in UpdateLabels.
            /// </summary>
            private static readonly Dictionary<PlayerAvatar, (TextMeshPro Label, GameObject Host)> Labels = new();

            private const float MapPingSeconds = 15f;
            private const float MapPingScale = 2.6f;
            private const float RippleSeconds = 1.1f;

            // A remembered network ping: its map proxy lives until MapPingSeconds after the last sighting.
            private sealed class MapPing
            {
                public Vector3 Pos;
                public Color Color;
                public float Until;
                public GameObject Proxy;

                // Live visuals: the entity dot pulses, and a wider colour ring laps outward around it.
                public Transform Dot;
                public Vector3 DotScale;
                public SpriteRenderer Ripple;
                public EnemyParent Enemy; // monsters pick the exact map silhouette from this
            }

            private readonly Dictionary<IncreaseHardMod.Patches.Effects.PingController.ActivePing, MapPing>
                _mapPings = new();

            private LevelGenerator _pingLevel;
            // Reused list of pings whose time ran out this pass.
            private readonly List<IncreaseHardMod.Patches.Effects.PingController.ActivePing> _expiredScratch = new();
            private void Update()
            {
                if (!ModConfig.PlayerUpgradesEnabled.Value)
                {
                    ClearPingMarkers(forget: true);

                    return;
                }

                // New level generation: destroy last level's ping proxies and forget them before this
                // frame's map pass.
                if (_pingLevel != LevelGenerator.Instance)
                {
                    _pingLevel = LevelGenerator.Instance;
                    ClearPingMarkers(forget: true);
                }

                // Pings are remembered every frame, even with Tab closed, so a ping seen in the
                // last 15 seconds still shows when the map opens.
                if (Feature(6)) RememberPings();

                // Markers only while the Tab overlay is up in a level.
                if (!LevelInfoHud.InfoReady || !LevelInfoHud.TabOpen || !SemiFunc.RunIsLevel())
                {
                    // forget: false destroys only the proxies and keeps the remembered pings, so
                    // they are rebuilt the next time the map opens.
                    ClearPingMarkers(forget: false);
                    ShowLabels(false);

                    return;
                }

                // Outside the sweep timer: labels follow the live marker each frame.
                UpdateLabels();

                if (Feature(6))
                    UpdatePingMarkers();
                else
                    ClearPingMarkers(forget: true);

                _timer -= Time.deltaTime;
                // The sweep below runs at most every 0.25s. Labels and ping visuals above update
                // every frame.
                if (_timer > 0f) return;
                _timer = SweepInterval;

                // Markers need the map's valuable sprite; before Map.Instance exists there is nothing to
                // ensure against yet.
                if (MarkerSprite() == null) return;

                if (Feature(1)) SweepPlayers();

                if (SkillEffects.LocalHas("IHM_ST_MapLandmarks"))
                    SweepLandmarks();

                if (Feature(9)) SweepCosmetics();
                if (Feature(10)) SweepMonsters();
            }

            private void RememberPings()
            {
                float now = Time.time;

                // A ping seen again within its window refreshes the same marker instead of stacking a
                // second copy.
                IReadOnlyList<IncreaseHardMod.Patches.Effects.PingController.ActivePing> active =
                    IncreaseHardMod.Patches.Effects.PingController.Active;

                for (int i = 0; i < active.Count; i++)
                {
                    IncreaseHardMod.Patches.Effects.PingController.ActivePing ping = active[i];
                    if (ping == null) continue;

                    // Colour and Enemy are captured only when the entry is created; later
                    // sightings update only Pos and Until.
                    if (!_mapPings.TryGetValue(ping, out MapPing mark))
                        _mapPings[ping] = mark = new MapPing
                        {
                            Color = IncreaseHardMod.Patches.Effects.PingController.ColorFor(ping.Type, ping.Kind),
                            Enemy = ping.Enemy
                        };

                    mark.Pos = ping.Pos;
                    // Each sighting pushes expiry to 15s ahead. A ping that stays in the Active
                    // list never expires; it lasts 15s after its last appearance.
                    mark.Until = now + MapPingSeconds;
                }

                // Expired keys are gathered first and removed afterwards, because a Dictionary
                // cannot be changed while it is being enumerated.
                _expiredScratch.Clear();

                foreach (KeyValuePair<IncreaseHardMod.Patches.Effects.PingController.ActivePing, MapPing> pair in _mapPings)
                    if (now >= pair.Value.Until) _expiredScratch.Add(pair.Key);

                foreach (IncreaseHardMod.Patches.Effects.PingController.ActivePing gone in _expiredScratch)
                {
                    if (_mapPings[gone].Proxy != null) Destroy(_mapPings[gone].Proxy);

                    _mapPings.Remove(gone);
                }
            }

            // Proxies are recreated and re-added whenever their map entity is gone.
            private void UpdatePingMarkers()
            {
                Sprite valuable = MarkerSprite();
                if (valuable == null) return;

                foreach (MapPing mark in _mapPings.Values)
                {
                    if (mark.Proxy == null)
                    {
                        mark.Proxy = new GameObject("IHM_PingMapProxy");
                        mark.Proxy.transform.position = mark.Pos;

                        MapCustom custom = mark.Proxy.AddComponent<MapCustom>();

                        // autoAdd is off; the entity is created only through the explicit Add()
                        // below, once per missing entity.
                        custom.autoAdd = false;
                        // Pings with a monster carry its map silhouette; anything without one is the
                        // generic valuable icon.
                        custom.sprite = MonsterSprite(mark.Enemy, 1f) ?? valuable;
                        custom.color = mark.Color;
                        custom.fadeAlpha = 1f;
                    }

                    // Pos can move when the ping is sighted again, so the proxy is repositioned
                    // every frame.
                    mark.Proxy.transform.position = mark.Pos;

                    MapCustom proxy = mark.Proxy.GetComponent<MapCustom>();
                    if (proxy != null && proxy.mapCustomEntity == null)
                    {
                        // The old entity is gone, so its dot must not be animated until Decorate
                        // runs on the new one.
                        mark.Dot = null;

                        // Exceptions from Add() are swallowed. The entity then stays null and
                        // Add() is retried next frame.
                        try { proxy.Add(); } catch { }

                        if (proxy.mapCustomEntity != null) Decorate(mark, proxy.mapCustomEntity);
                    }

                    Animate(mark);
                }
            }

            // The entity's own sprite gets a colour ring child behind the dot.
            private static void Decorate(MapPing mark, MapCustomEntity entity)
            {
                mark.Dot = entity.transform;
                // The stored base is the entity's scale times 2.6; Animate pulses around that
                // enlarged size.
                mark.DotScale = entity.transform.localScale * MapPingScale;

                SpriteRenderer dot = entity.spriteRenderer;
                if (dot == null) return;

                // The dot is raised by 20 and the ring sits one below it, so the ring draws behind
                // the dot.
                dot.sortingOrder += 20;

                GameObject ring = new GameObject("IHM_PingRipple");
                ring.layer = entity.gameObject.layer;
                // The ring is a child of the dot, so its scale multiplies with the dot's breathing
                // scale.
                ring.transform.SetParent(entity.transform, false);

                mark.Ripple = ring.AddComponent<SpriteRenderer>();
                mark.Ripple.sprite = dot.sprite;
                mark.Ripple.sharedMaterial = dot.sharedMaterial;
                mark.Ripple.sortingLayerID = dot.sortingLayerID;
                mark.Ripple.sortingOrder = dot.sortingOrder - 1;
            }

            private static void Animate(MapPing mark)
            {
                if (mark.Dot == null) return;

                // Unscaled time keeps the animation running while timeScale is 0.
                float now = Time.unscaledTime;

                // Dot breathes +-15%.
                mark.Dot.localScale = mark.DotScale * (1f + 0.15f * Mathf.Sin(now * 7f));

                if (mark.Ripple == null) return;

                // Cycle runs 0 to 1 every 1.1s. The ring grows from 1x to 2.8x while alpha falls
                // as 0.85*(1-cycle)^2, for example 0.2125 at halfway.
                float cycle = Mathf.Repeat(now / RippleSeconds, 1f);

                mark.Ripple.transform.localScale = Vector3.one * (1f + 1.8f * cycle);

                Color c = mark.Color;
                c.a = 0.85f * (1f - cycle) * (1f - cycle);

                mark.Ripple.color = c;
            }

            private void ClearPingMarkers(bool forget)
            {
                foreach (MapPing mark in _mapPings.Values)
                {
                    if (mark.Proxy == null) continue;

                    Destroy(mark.Proxy);
                    mark.Proxy = null;
                }

                if (forget) _mapPings.Clear();
            }

            // Cosmetics (ladder 9): a pink dot on each active cosmetic in the level.
            private static void SweepCosmetics()
            {
                foreach (CosmeticWorldObject cosmetic in Object.FindObjectsByType<CosmeticWorldObject>(
                             FindObjectsSortMode.None))
                {
                    if (cosmetic == null) continue;

                    if (!cosmetic.gameObject.activeInHierarchy)
                    {
                        RemoveMarker(cosmetic.gameObject); // carried/hidden: off the map

                        continue;
                    }

                    EnsureMarker(cosmetic.gameObject, cosmetic.transform, CosmeticPink);
                }
            }

            // Monsters (ladder 10): a purple dot wherever a spawned monster is. Markers follow the
            // rigidbody, which is what moves; despawned monsters drop off the map the next pass.
            private static void SweepMonsters()
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null) return;

                foreach (EnemyParent enemy in director.enemiesSpawned)
                {
                    if (enemy == null || enemy.Enemy == null) continue;

                    // The marker belongs on the rigidbody object when there is one, else on the enemy.
                    GameObject host = enemy.Enemy.HasRigidbody && enemy.Enemy.Rigidbody != null
                        ? enemy.Enemy.Rigidbody.gameObject
                        : enemy.Enemy.gameObject;

                    if (!enemy.Spawned || !host.activeInHierarchy)
                    {
                        RemoveMarker(host); // unspawned/despawned/culled

                        continue;
                    }

                    EnsureMarker(host, host.transform, MonsterPurple);

                    // Swap in this monster's own silhouette. No silhouette = keep the purple dot.
                    Sprite silhouette = MonsterSprite(enemy, 1.6f);
                    MapCustom customSweep = host.GetComponent<MapCustom>();
                    // The sprite is written only when it differs, so repeated sweeps do not touch
                    // the renderer.
                    if (silhouette != null && customSweep != null && customSweep.sprite != silhouette)
                    {
                        customSweep.sprite = silhouette;
                        if (customSweep.mapCustomEntity != null && customSweep.mapCustomEntity.spriteRenderer != null)
                            customSweep.mapCustomEntity.spriteRenderer.sprite = silhouette;
                    }
                }
            }

            // Other players (ladder 1): living players get a player icon, dead ones a death-head icon.
            private static void SweepPlayers()
            {
                List<PlayerAvatar> players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
                if (players == null) return;

                foreach (PlayerAvatar player in players)
                {
                    // The local player is skipped every time.
                    if (player == null || player.isLocal) continue; // your own dot is the map's own icon

                    GameObject head = player.playerDeathHead != null
                        ? player.playerDeathHead.gameObject
                        : null;

                    GameObject labelOn = null;

                    if (player.isDisabled)
                    {
                        // The living dot leaves the map: the head stands in for the player.
                        RemoveMarker(player.gameObject);

                        if (head != null && head.activeInHierarchy)
                        {
                            EnsureMarker(head, head.transform, PlayerDead);
                            SetSprite(head, MapIcons.Sprite(MapIcons.Kind.DeadPlayer, IconSize(1.7f)));
                            labelOn = head;
                        }
                    }
                    else
                    {
                        // On revive, the death-head marker is taken off, so only the living dot
                        // remains.
                        if (head != null) RemoveMarker(head);

                        if (player.gameObject.activeInHierarchy)
                        {
                            EnsureMarker(player.gameObject, player.transform, PlayerAlive);
                            SetSprite(player.gameObject, MapIcons.Sprite(MapIcons.Kind.Player, IconSize(1.7f)));
                            labelOn = player.gameObject;
                        }
                    }

                    // A null labelOn hides the label instead of removing it, so it can be reused
                    // when a marker returns.
                    Label(player, labelOn, player.isDisabled ? PlayerDead : PlayerAlive);
                }
            }

            private static void SweepLandmarks()
            {
                foreach (ShrineVisual shrine in Object.FindObjectsByType<ShrineVisual>(FindObjectsSortMode.None))
                {
                    if (shrine == null) continue;

                    EnsureMarker(shrine.gameObject, shrine.transform, ShrineGold);
                    SetSprite(shrine.gameObject, MapIcons.Sprite(MapIcons.Kind.Shrine, IconSize(2f)));
                }

                // Retry crystals get a green marker while ready and lose it once taken.
                foreach (GameObject visual in RetryCrystalEffect.ReadyVisuals())
                {
                    EnsureMarker(visual, visual.transform, CrystalGreen);
                    SetSprite(visual, MapIcons.Sprite(MapIcons.Kind.Crystal, IconSize(1.7f)));
                }

                foreach (GameObject visual in RetryCrystalEffect.TakenVisuals())
                    RemoveMarker(visual);
            }

            // World size of `dots` valuable-sized dots; 0 while the map's own dot is not up yet.
            private static float IconSize(float dots)
            {
                Sprite sprite = MarkerSprite();

                // Example: a 0.5-unit dot with dots = 1.7 gives 0.5 * 1.6 * 1.7 = 1.36.
                // MonsterSprite uses the same formula.
                return sprite != null ? Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y) * 1.6f * dots : 0f;
            }

            private static void SetSprite(GameObject host, Sprite sprite)
            {
                MapCustom custom = host != null ? host.GetComponent<MapCustom>() : null;

                if (custom == null || sprite == null || custom.sprite == sprite) return;

                custom.sprite = sprite;

                // The entity may already be rendered: push the swap through to it as well.
                if (custom.mapCustomEntity != null && custom.mapCustomEntity.spriteRenderer != null)
                    custom.mapCustomEntity.spriteRenderer.sprite = sprite;
            }

            // One name label beside each player's marker. Host = the player on living markers, the
            // death head on dead ones, and none while no marker is shown (label hidden).
            private static void Label(PlayerAvatar player, GameObject host, Color colour)
            {
                // On a miss the default tuple has a null Label, which takes the creation branch
                // below.
                Labels.TryGetValue(player, out (TextMeshPro Label, GameObject Host) entry);

                if (host == null)
                {
                    if (entry.Label != null) entry.Label.gameObject.SetActive(false);

                    return;
                }

                if (entry.Label == null)
                {
                    entry.Label = ChallengeProps.Label(null, Vector3.zero, 1f, colour);
                    entry.Label.gameObject.name = "IHM Map Name";
                    entry.Label.alignment = TextAlignmentOptions.Left;
                    entry.Label.textWrappingMode = TextWrappingModes.NoWrap;
                    entry.Label.overflowMode = TextOverflowModes.Overflow;
                    entry.Label.rectTransform.pivot = new Vector2(0f, 0.5f);
                }

                entry.Host = host;
                entry.Label.text = Clean(player.playerName);
                entry.Label.color = colour;

                // The tuple is a value copy, so changes reach the dictionary only through this
                // write-back.
                Labels[player] = entry;
            }

            private static string Clean(string name)
            {
                // RichText is on; strip markup brackets so a name cannot inject tags.
                return string.IsNullOrEmpty(name) ? "?" : name.Replace("<", "").Replace(">", "");
            }

            // Placement measures the rendered marker each frame (its world bounds) and faces the map
            // camera, so the label follows the icon at any zoom.
            private static void UpdateLabels()
            {
                Camera camera = MapCamera();
                List<PlayerAvatar> stale = null;

                foreach (KeyValuePair<PlayerAvatar, (TextMeshPro Label, GameObject Host)> entry in Labels)
                {
                    (TextMeshPro label, GameObject host) = entry.Value;

                    // Destroyed avatars or labels fail Unity's null check. They are collected here
                    // and removed after the loop, since the dictionary cannot change
                    // mid-enumeration.
                    if (entry.Key == null || label == null)
                    {
                        (stale ??= new List<PlayerAvatar>()).Add(entry.Key);

                        if (label != null) Destroy(label.gameObject);

                        continue;
                    }

                    MapCustom custom = host != null ? host.GetComponent<MapCustom>() : null;
                    MapCustomEntity entity = custom != null ? custom.mapCustomEntity : null;
                    SpriteRenderer spriteRenderer = entity != null ? entity.spriteRenderer : null;

                    if (camera == null || spriteRenderer == null || !Feature(1))
                    {
                        label.gameObject.SetActive(false);

                        continue;
                    }

                    Bounds bounds = spriteRenderer.bounds;
                    // Uses the larger of the x and z sizes, floored at 0.0001 so the font is never
                    // zero. Example: 0.8 gives font 7.2 and a sideways offset of 0.52.
                    float world = Mathf.Max(bounds.size.x, bounds.size.z, 0.0001f);

                    label.gameObject.SetActive(true);
                    label.gameObject.layer = entity.gameObject.layer;
                    label.transform.rotation = camera.transform.rotation;

                    // Font size and offset scale with the marker's world size.
                    label.fontSize = world * 9f;
                    label.transform.position = bounds.center + camera.transform.right * (world * 0.65f)
                                               + camera.transform.forward * -0.001f;
                    // Plus 30 keeps the name above the marker and above a ping dot's plus 20.
                    label.sortingOrder = spriteRenderer.sortingOrder + 30;
                }

                if (stale != null)
                    foreach (PlayerAvatar gone in stale) Labels.Remove(gone);
            }

            private static void ShowLabels(bool show)
            {
                foreach ((TextMeshPro label, GameObject _) in Labels.Values)
                    if (label != null) label.gameObject.SetActive(show);
            }

            // The map's render camera: the camera under the active map parent that owns a render texture.
            private static Camera _mapCamera;

            private static Camera MapCamera()
            {
                // The cached camera is kept only while it is active and enabled; otherwise it is
                // looked up again.
                if (_mapCamera != null && _mapCamera.isActiveAndEnabled) return _mapCamera;

                _mapCamera = null;

                Map map = Map.Instance;
                if (map == null || map.ActiveParent == null) return null;

                // Inactive children are searched too, and the first camera with a target texture
                // is used.
                foreach (Camera camera in map.ActiveParent.GetComponentsInChildren<Camera>(true))
                    if (camera.targetTexture != null) { _mapCamera = camera; break; }

                return _mapCamera;
            }

            // The map's small valuable sprite; null until the map and its valuable prefab exist.
            internal static Sprite MarkerSprite()
            {
                if (Map.Instance == null || Map.Instance.ValuableObject == null) return null;

                MapValuable mapValuable = Map.Instance.ValuableObject.GetComponent<MapValuable>();

                return mapValuable != null ? mapValuable.spriteSmall : null;
            }

            // Destroys the marker's map entity; the MapCustom component stays for the next add.
            private static void RemoveMarker(GameObject host)
            {
                MapCustom custom = host != null ? host.GetComponent<MapCustom>() : null;

                if (custom == null || custom.mapCustomEntity == null) return;

                Destroy(custom.mapCustomEntity.gameObject);
                // The reference is cleared so EnsureMarker sees no entity and adds a new one.
                custom.mapCustomEntity = null;
            }

            private static void EnsureMarker(GameObject host, Transform follow, Color color)
            {
                if (host == null) return;

                MapCustom custom = host.GetComponent<MapCustom>();

                // Set up only the first time: colour and the default valuable sprite are fixed
                // here. Later colour arguments for the same host have no effect.
                if (custom == null)
                {
                    custom = host.AddComponent<MapCustom>();
                    custom.autoAdd = false;
                    custom.sprite = MarkerSprite();
                    custom.color = color;
                    host.AddComponent<IhmMapMarked>();
                }

                if (custom.mapCustomEntity == null)
                {
                    // A failed Add() leaves the entity null, so the next sweep tries again.
                    try { custom.Add(); } catch { }
                }
            }

            // The monster's MonsterIcons silhouette, sized to `dots` valuable-sized dots.
            private static Sprite MonsterSprite(EnemyParent enemy, float dots)
            {
                Sprite valuable = MarkerSprite();

                if (enemy == null || valuable == null) return null;

                float world = Mathf.Max(valuable.bounds.size.x, valuable.bounds.size.y) * 1.6f * dots;

                return MonsterIcons.MapSprite(enemy, world);
            }
        }
    }
}
