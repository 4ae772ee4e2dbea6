/*
 * Turns game events into calls on QuestManager, ChallengeManager, BuffPerks and
 * LevelTimerController through Harmony patches, and draws the quest panel on the left of the
 * screen. Enemy kills are attributed from three per-enemy records that the hurt prefix and
 * NoteGunHit fill in and the death postfix reads and removes: the last weapon source, whether a
 * gun or melee hit landed, and the time of the last death-pit contact. Each frame, QuestHud checks
 * whether it should show, creates or recovers its panel, fits it around the native HUD, then
 * rebuilds paged text and handles PageUp/PageDown.
 */
using HarmonyLib;
using IncreaseHardMod.Challenges;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Skills;
using UnityEngine;
namespace IncreaseHardMod.Patches.Effects
{
    // Quest runtime hooks.
    internal static class QuestEffect
    {
        /// <summary>
        /// A kill counts as a pit kill only if the last death-pit contact came at most this many
        /// seconds before Death, measured in Time.time: contact at 10.0 and death at 12.5 counts,
        /// death at 13.5 does not.
        /// </summary>
        private const float PitContactWindow = 3f;
        // Last time each enemy touched a death pit.
        private static readonly System.Collections.Generic.Dictionary<Enemy, float> _recentPitContact =
            new System.Collections.Generic.Dictionary<Enemy, float>();
        /// <summary>
        /// Most recent non-Other weapon source per enemy. It is written by the hurt prefix and
        /// NoteGunHit, and read and removed when that enemy dies.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Enemy, WeaponSource> _lastWeapon =
            new System.Collections.Generic.Dictionary<Enemy, WeaponSource>();
        // Enemies hit by a gun or melee weapon. Lets the death hook tell a held kill
        // from actually gunning one down.
        private static readonly System.Collections.Generic.HashSet<Enemy> _armedHit =
            new System.Collections.Generic.HashSet<Enemy>();

        // Mod hook: a bullet hit an enemy.
        internal static void NoteGunHit(Enemy enemy)
        {
            if (enemy == null)
                return;
            // Recording an armed hit as well keeps the death postfix from crediting this kill to
            // Hands, even if a player holds the body when it dies.
            _armedHit.Add(enemy);
            _lastWeapon[enemy] = WeaponSource.Gun;
        }

        // Whether a player holds, or last held, the enemy's body.
        private static bool HeldByPlayer(Enemy enemy)
        {
            // The HasRigidbody check runs before Rigidbody is touched, and an enemy with no body
            // is never treated as held.
            if (!enemy.HasRigidbody || enemy.Rigidbody == null)
                return false;
            PhysGrabObject grab = enemy.Rigidbody.physGrabObject;
            // A non-null lastPlayerGrabbing also counts, so a body that was let go before it died
            // still reads as held.
            return grab != null && (grab.grabbed || grab.lastPlayerGrabbing != null);
        }
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        private static class OnGenerated
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Quest generation is reported only for run levels, so other scenes that finish
                // generating are ignored.
                if (!SemiFunc.RunIsLevel())
                    return;
                QuestManager.OnLevelGenerated();
            }
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        private static class OnLevelChange
        {
            [HarmonyPrefix]
            private static void Prefix(bool _completedLevel)
            {
                // While HostRunControls.HoldingChange is set, the level change is not reported to
                // quests at all.
                if (HostRunControls.HoldingChange)
                    return;
                QuestManager.OnLevelCompleted(_completedLevel);
            }
        }

        [HarmonyPatch(typeof(EnemyHealth), "Death")]
        private static class OnKill
        {
            [HarmonyPostfix]
            private static void Postfix(EnemyHealth __instance)
            {
                // A null __instance leaves both the parent and the base enemy null, and the calls
                // below still run and receive nulls.
                EnemyParent enemy = __instance != null ? __instance.GetComponentInParent<EnemyParent>() : null;
                Enemy baseEnemy = __instance != null ? __instance.enemy : null;
                WeaponSource weapon = WeaponSource.Other;
                // The last-weapon entry is consumed here, so a later death of the same enemy
                // object starts with no stale source.
                if (baseEnemy != null && _lastWeapon.TryGetValue(baseEnemy, out WeaponSource lastWeapon))
                {
                    _lastWeapon.Remove(baseEnemy);
                    weapon = lastWeapon;
                }

                // Remove returns true only if the enemy was in the set, so this line both tests
                // for a gun or melee hit and clears that record.
                bool wasGunned = baseEnemy != null && _armedHit.Remove(baseEnemy);
                // A Hands source after an armed hit becomes Other. Example: shot, then finished
                // with a held prop, gives _lastWeapon Hands and wasGunned true, so the result is
                // Other. Melee and Gun sources are kept.
                if (wasGunned && weapon == WeaponSource.Hands)
                    weapon = WeaponSource.Other;
                // With no armed hit and no known source, a body held by a player credits Hands.
                // Example: no hurt record, but lastPlayerGrabbing is set, so the result is Hands.
                if (!wasGunned && weapon == WeaponSource.Other
                    && baseEnemy != null && HeldByPlayer(baseEnemy))
                    weapon = WeaponSource.Hands;

                // Every death notifies quests, challenges and buffs in this order, then adds the
                // configured kill bonus to the level timer, whatever the weapon.
                QuestManager.OnEnemyKilled(enemy, weapon);
                ChallengeManager.OnEnemyKilled(enemy);
                BuffPerks.OnKill(baseEnemy);
                LevelTimerController.AddTime(ModConfig.LevelTimerKillBonus.Value);
                // The pit entry is removed even when the window has passed, so an old contact
                // can't count toward a later death.
                if (baseEnemy != null && _recentPitContact.TryGetValue(baseEnemy, out float contactTime))
                {
                    _recentPitContact.Remove(baseEnemy);
                    if (Time.time - contactTime <= PitContactWindow)
                        QuestManager.OnPitKill();
                }
            }
        }

        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        private static class OnEnemyHurt
        {
            [HarmonyPrefix]
            private static void Prefix(HurtCollider __instance, Enemy _enemy)
            {
                if (__instance == null || _enemy == null)
                    return;
                // Pit contact is stamped before classification and whatever the source, so one hit
                // can record both a pit contact and a weapon.
                if (__instance.deathPit)
                    _recentPitContact[_enemy] = Time.time;
                WeaponSource source = Classify(__instance);
                // Only Gun and Melee go into the armed set. A Hands hit sets the source but does
                // not block the Hands downgrade in the death hook.
                if (source == WeaponSource.Gun || source == WeaponSource.Melee)
                    _armedHit.Add(_enemy);
                // Other never overwrites, so an earlier known source survives a later unattributed
                // hit: a melee hit followed by a pit hit still leaves Melee.
                if (source != WeaponSource.Other)
                    _lastWeapon[_enemy] = source;
            }

            private static bool HandHeld(HurtCollider collider)
            {
                // The collider's parents are searched, so a hurt collider anywhere under a grabbed
                // object counts as hand-held.
                PhysGrabObject grab = collider.GetComponentInParent<PhysGrabObject>();
                return grab != null && (grab.grabbed || grab.lastPlayerGrabbing != null);
            }

            private static WeaponSource Classify(HurtCollider collider)
            {
                // Melee is checked first, so a collider under both an ItemMelee and an ItemGun is
                // classed as Melee.
                if (collider.GetComponentInParent<ItemMelee>() != null)
                    return WeaponSource.Melee;
                if (collider.GetComponentInParent<ItemGun>() != null
                    || collider.GetComponentInParent<ItemGunBullet>() != null)
                    return WeaponSource.Gun;
                // Held props report the hand fact; the death hook combines it with the
                // armed-hit memory above.
                return HandHeld(collider) ? WeaponSource.Hands : WeaponSource.Other;
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
        private static class OnPlayerDeath
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Each player death notifies quests and challenges, then takes the configured
                // penalty off the level timer.
                QuestManager.OnPlayerDeath();
                ChallengeManager.OnPlayerDeath();
                LevelTimerController.RemoveTime(ModConfig.LevelTimerDeathPenalty.Value);
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
        private static class OnExtraction
        {
            [HarmonyPostfix]
            private static void Postfix(ExtractionPoint.State newState)
            {
                // Only a change to the Success state counts. Other state changes of the extraction
                // point are ignored.
                if (newState != ExtractionPoint.State.Success)
                    return;
                QuestManager.OnExtractionSuccess();
                LevelTimerController.AddTime(ModConfig.LevelTimerQuotaBonus.Value);
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList")]
        private static class OnExtractFirst
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                // As a prefix this runs before the original method, while the first haul entry is
                // still in the list to be read.
                RoundDirector round = RoundDirector.instance;
                if (round == null || round.dollarHaulList == null || round.dollarHaulList.Count == 0)
                    return;
                GameObject obj = round.dollarHaulList[0];
                if (obj != null)
                    QuestManager.OnValuableExtracted(obj.GetComponent<ValuableObject>());
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
        private static class OnExtractAll
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                RoundDirector round = RoundDirector.instance;
                if (round == null || round.dollarHaulList == null)
                    return;
                // Every non-null entry in the haul list is reported once per call, before the
                // original method runs.
                foreach (GameObject obj in round.dollarHaulList)
                {
                    if (obj != null)
                        QuestManager.OnValuableExtracted(obj.GetComponent<ValuableObject>());
                }
            }
        }

        // Damage to this client's own avatar that actually lowered its health.
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        private static class OnLocalDamage
        {
            /// <summary>
            /// Priority.Last makes this the last prefix to run, so the health it saves already
            /// reflects earlier prefixes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            private static void Prefix(PlayerHealth __instance, out int __state)
            {
                // A null instance saves 0, but the postfix then returns before using it.
                __state = __instance != null ? __instance.health : 0;
            }

            [HarmonyPostfix]
            private static void Postfix(PlayerHealth __instance, int damage, bool hurtByHeal, int __state)
            {
                // Hurts from healing, non-positive damage and damage to any avatar other than
                // PlayerAvatar.instance are ignored.
                if (hurtByHeal || damage <= 0 || __instance == null
                    || __instance.playerAvatar != PlayerAvatar.instance)
                    return;
                // Damage counts only if health actually dropped: a call where health stays at 100
                // reports nothing.
                if (__instance.health < __state)
                    QuestManager.OnLocalPlayerDamaged();
            }
        }

        [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
        private static class OnStun
        {
            // Only a fresh stun counts; repeat hits while already stunned just refresh the timer.
            [HarmonyPrefix]
            private static void Prefix(EnemyStateStunned __instance, out bool __state)
            {
                // True when the enemy was not stunned before this call.
                __state = __instance.stunTimer <= 0f;
            }

            [HarmonyPostfix]
            private static void Postfix(EnemyStateStunned __instance, bool __state)
            {
                // Reported only on a change from not stunned to stunned, that is, a timer that was
                // at or below 0 and is now above it.
                if (__state && __instance.stunTimer > 0f)
                    QuestManager.OnEnemyStunned();
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
        private static class OnRevive
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerAvatar __instance, bool _revivedByTruck)
            {
                // The revived avatar and whether the truck revived it are passed on unchanged.
                QuestManager.OnPlayerRevived(__instance, _revivedByTruck);
            }
        }

        [HarmonyPatch(typeof(ExtractionHalloweenTower), "HalloweenRewardCommitRPC")]
        private static class OnMoonApproval
        {
            [HarmonyPostfix]
            private static void Postfix(ExtractionHalloweenTower __instance)
            {
                // Both conditions must hold: a positive recoveredBonus and an approved tower.
                if (__instance.recoveredBonus > 0 && __instance.IsApproved())
                    QuestManager.OnMoonApproved();
            }
        }
    }

    // Left-side quest panel.
    internal sealed class QuestHud : MonoBehaviour
    {
        /// <summary>
        /// Left inset of the panel, also used as the inner margin when its left edge is clamped to
        /// the viewport.
        /// </summary>
        private const float Margin = 24f;

        private TMPro.TextMeshProUGUI _label;
        private NativeHudPanel _surface;
        /// <summary>
        /// Rebuilt from scratch every visible frame by BuildText. _page indexes into it and is
        /// clamped after each rebuild.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _pages =
            new System.Collections.Generic.List<string>();
        private int _page;
        /// <summary>
        /// Local show/hide toggle. It is combined with the config switch in ShowQuests, so either
        /// one can hide quests.
        /// </summary>
        private bool _questsVisible = true;

        internal void ToggleQuests()
        {
            _questsVisible = !_questsVisible;
            // Toggling always returns to the first page.
            _page = 0;
        }
        private bool ShowQuests => ModConfig.QuestsEnabled.Value && _questsVisible;

        private void LateUpdate()
        {
            // The panel is hidden while level info isn't ready, a menu or tab screen is open, or
            // the scene is a menu level or not a run level.
            if (!LevelInfoHud.InfoReady || LevelInfoHud.MenuOpen || LevelInfoHud.TabOpen
                || SafeMenuLevel() || !SafeRunIsLevel())
            {
                Hide();
                return;
            }
            // The peek key is read only when quests are enabled and no text field is active, so
            // typing doesn't toggle the panel.
            if (ModConfig.QuestsEnabled.Value && SemiFunc.NoTextInputsActive()
                && Input.GetKeyDown(ModConfig.QuestPeekKey.Value))
            {
                ToggleQuests();
            }
            if (!ShowQuests)
            {
                Hide();
                return;
            }
            // If the panel can't be created yet, this frame leaves things as they are, and
            // creation is tried again next frame.
            if (!EnsureLabel())
                return;
            _surface.gameObject.SetActive(true);
            Position();
            // Position has just set the height to the free vertical space, so a space under 80
            // hides the panel instead of squeezing it.
            if (_surface.Panel.sizeDelta.y < 80f)
            {
                Hide();
                return;
            }
            // Text is built after positioning because pagination measures against the panel size
            // that was just set.
            BuildText();
            if (_pages.Count > 1)
            {
                if (SemiFunc.NoTextInputsActive() && Input.GetKeyDown(KeyCode.PageDown))
                    _page = Hud.HudPaging.Step(_page, _pages.Count, 1);
                if (SemiFunc.NoTextInputsActive() && Input.GetKeyDown(KeyCode.PageUp))
                    _page = Hud.HudPaging.Step(_page, _pages.Count, -1);
            }
            // This keeps _page valid when the page count shrank since the last frame: page index 3
            // with 2 pages becomes 1.
            _page = Mathf.Clamp(_page, 0, Mathf.Max(0, _pages.Count - 1));
            // The footer shows a 1-based index, for example "2/3".
            _label.text = Header() + _pages[_page]
                + (_pages.Count > 1 ? $"\n<size=80%>PGUP / PGDN  {_page + 1}/{_pages.Count}</size>" : "");
            _label.enabled = true;
        }

        private bool EnsureLabel()
        {
            // A panel that reports no current owner is destroyed, and both references are cleared
            // so it is built again below.
            if (_surface != null && !_surface.HasCurrentOwner)
            {
                Destroy(_surface.gameObject);
                _surface = null;
                _label = null;
            }
            if (_surface == null)
            {
                // Create may return null, and then EnsureLabel returns false.
                _surface = NativeHudPanel.Create("IHM_QuestHud",
                    new Vector2(380f, 300f), new Vector2(0f, 1f),
                    new Vector2(Margin, -200f), 0f);
                if (_surface == null)
                    return false;
                _label = _surface.Label("Quests", 22f,
                    TMPro.TextAlignmentOptions.TopLeft);
                // The label stretches over the whole panel, wraps normally and ends overflow with
                // an ellipsis at a fixed font size, which Position sets.
                _label.textWrappingMode = TMPro.TextWrappingModes.Normal;
                _label.enableAutoSizing = false;
                _label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                RectTransform rt = _label.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            return _label != null;
        }

        private void Position()
        {
            Rect v = _surface.Viewport;
            // Width is 28% of the viewport, capped at 380: a width of 1280 gives 358.4, and 1920
            // gives 380.
            float w = Mathf.Min(380f, v.width * 0.28f);
            float left = v.xMin + Margin;
            // The default vertical band runs from 180 below the viewport top down to 140 above its
            // bottom.
            float top = v.yMax - 180f;
            float bottom = v.yMin + 140f;
            // Health and energy UI on the left half push the top down to 18 below their lowest
            // edge.
            foreach (Component native in new Component[] { HealthUI.instance, EnergyUI.instance })
            {
                if (_surface.NativeBounds(native, out Rect b) && b.center.x < v.center.x)
                    top = Mathf.Min(top, b.yMin - 18f);
            }
            // A negative value means nothing is stacked in the top-left corner, so the top is left
            // unchanged.
            float leftEdge = Hud.HudStack.LowestScreenEdge(Hud.HudCorner.TopLeft);
            if (leftEdge >= 0f)
                top = Mathf.Min(top, _surface.ScreenToLocalY(leftEdge) - 18f);
            // When the stats UI is on the left, the panel takes the larger of the gaps above and
            // below it. Example: top 800, bottom 140, stats 400–600. Above gives 382-140=242,
            // below gives 800-618=182, so the top becomes 382. The left edge then aligns with the
            // stats UI.
            if (_surface.NativeBounds(StatsUI.instance, out Rect statsBounds, true)
                && statsBounds.center.x < v.center.x)
            {
                float aboveBottom = Mathf.Min(top, statsBounds.yMin - 18f);
                float belowTop = Mathf.Max(bottom, statsBounds.yMax + 18f);
                if (aboveBottom - bottom >= top - belowTop)
                    top = aboveBottom;
                else
                    bottom = belowTop;
                left = Mathf.Clamp(statsBounds.xMin, v.xMin + Margin, v.xMax - w - Margin);
            }
            // The height is floored at 0 when the top ends up below the bottom, which LateUpdate
            // then hides as under 80.
            float height = Mathf.Max(0f, top - bottom);
            _surface.Panel.sizeDelta = new Vector2(w, height);
            // The position is an offset from the viewport's top-left, matching the (0,1) anchor
            // used when the panel is created.
            _surface.Panel.anchoredPosition = new Vector2(left - v.xMin, top - v.yMax);
            // Panels shorter than 180 use 18-point text, taller ones 22.
            _label.fontSize = height < 180f ? 18f : 22f;
            _surface.Fit();
        }

        private static bool Ru => QuestText.Russian;

        private string Header() => Ru ? "<color=#FFD24D><b>ЗАДАНИЯ</b></color>\n" : "<color=#FFD24D><b>QUESTS</b></color>\n";

        private void BuildText()
        {
            _pages.Clear();
            var blocks = new System.Collections.Generic.List<string>();
            if (ShowQuests)
            {
                // The requirement is shown as at least 1, so the rank line never reads "/0".
                blocks.Add($"<color=#FFD24D><b>{(Ru ? "РАНГ" : "RANK")} {QuestRankInfo.Label(QuestManager.LocalRank())}  {QuestManager.LocalRankProgress()}/{Mathf.Max(1, QuestManager.LocalRankRequirement())}</b></color>\n");
                foreach (ActiveQuest q in QuestManager.TeamQuests)
                {
                    if (q != null)
                        blocks.Add(Entry(q, ""));
                }
                // The personal quest comes after the team quests and carries a "YOU:" prefix, or
                // its Russian form.
                if (QuestManager.PersonalQuest != null)
                    blocks.Add(Entry(QuestManager.PersonalQuest, Ru ? "ВЫ: " : "YOU: "));
            }
            // With nothing to show, a single notice block keeps _pages non-empty, so the indexing
            // in LateUpdate has a page to read.
            if (blocks.Count == 0)
                blocks.Add(Ru ? "НА ЭТОМ УРОВНЕ ЗАДАНИЙ НЕТ.\n" : "NO QUESTS THIS LEVEL.\n");
            float panelWidth = _surface.Panel.sizeDelta.x;
            float panelHeight = _surface.Panel.sizeDelta.y;
            // Blocks are measured as the label's preferred height at the panel width with
            // unlimited height. The header and a sample footer of the same form as the one
            // LateUpdate appends are passed in as well.
            _pages.AddRange(Hud.HudPaging.Paginate(blocks, text =>
                _label.GetPreferredValues(text, panelWidth, float.PositiveInfinity).y,
                panelHeight, Header(), "\n<size=80%>PGUP / PGDN  1/6</size>"));
        }

        private static string Entry(ActiveQuest q, string prefix)
        {
            // Colour precedence is Completed, then Failed, then Special, then white.
            string color = q.Completed ? "#7CFF7C" : q.Failed ? "#FF6B6B"
                         : q.Special ? "#FF9ED8" : "#FFFFFF";
            string title = Clean(QuestText.Title(q));
            string block = $"<color={color}>[{QuestRankInfo.Label(q.Rank)}] {prefix}{title}  {StatusText(q)}</color>\n";
            // A failed quest shows no reward.
            if (!q.Failed)
            {
                string reward = q.Special ? "#FF9ED8" : "#FFD24D";
                block += $"<size=90%><color={reward}>{Clean(QuestManager.RewardLabel(q))}</color></size>\n";
            }
            return block;
        }

        private static string Clean(string value)
        {
            // Null becomes empty. Angle brackets become square brackets so quest text is not read
            // as rich-text tags, and line breaks become spaces so each entry stays on its own
            // lines.
            return (value ?? "").Replace("<", "[").Replace(">", "]").Replace("\r", " ").Replace("\n", " ");
        }

        private static string StatusText(ActiveQuest q)
        {
            if (q.Completed)
                return Ru ? "ВЫПОЛНЕНО" : "DONE";
            if (q.Failed)
                return Ru ? "ПРОВАЛЕНО" : "FAILED";
            switch (q.Objective)
            {
                case ObjectiveType.NoDeaths:
                case ObjectiveType.NoDamage:
                case ObjectiveType.NoGunKills:
                    return "...";
                case ObjectiveType.ExtractionRush:
                case ObjectiveType.FastOpener:
                    // Remaining seconds, floored at 0: Target 90 and Progress 25 give 65, shown as
                    // "1:05".
                    return FormatClock(Mathf.Max(0, q.Target - q.Progress));
                case ObjectiveType.ReachHaul:
                case ObjectiveType.Oops:
                    // Amounts are shown in thousands with at most one decimal: 12500 shows as
                    // $12.5K and 12000 as $12K.
                    return $"${q.Progress / 1000f:0.#}K/${q.Target / 1000f:0.#}K";
                case ObjectiveType.TalkItOut:
                case ObjectiveType.MonsterHugger:
                case ObjectiveType.LightsOut:
                    return Ru ? $"{q.Progress}/{q.Target} с" : $"{q.Progress}s/{q.Target}s";
                case ObjectiveType.CrownJewel:
                case ObjectiveType.Ballerina:
                case ObjectiveType.PayRespects:
                    return "...";
                default:
                    return $"{q.Progress}/{q.Target}";
            }
        }

        private static string FormatClock(int seconds)
        {
            // Whole minutes by integer division, then seconds padded to two digits.
            return $"{seconds / 60}:{seconds % 60:00}";
        }

        private void Hide()
        {
            // Hide only deactivates. The panel object is destroyed only here in OnDestroy or in
            // EnsureLabel.
            if (_surface != null)
                _surface.gameObject.SetActive(false);
            if (_label != null)
                _label.enabled = false;
        }

        private void OnDestroy()
        {
            if (_surface != null)
                Destroy(_surface.gameObject);
        }

        private static bool SafeMenuLevel()
        {
            // Any exception is treated as "not a menu level", so the HUD keeps running its other
            // checks.
            try { return SemiFunc.MenuLevel(); }
            catch { return false; }
        }

        private static bool SafeRunIsLevel()
        {
            try { return SemiFunc.RunIsLevel(); }
            catch { return false; }
        }
    }
}
