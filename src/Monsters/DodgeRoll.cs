using UnityEngine;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Hud;

namespace IncreaseHardMod.Monsters
{
    /// <summary>
    /// A short sidestep along the camera's right (holding A steps left), unlocked by the dodge skill and
    /// limited by a cooldown that depends on its level. It is refused while electrified, constricted,
    /// petrified or dragged. The key comes from the mod config.
    /// </summary>
    internal static class DodgeRoll
    {
        private static float _ready;

        /// <summary>
        /// Falls back to the name LeftAlt when the config entry is missing.
        /// </summary>
        internal static string KeyName =>
            ModConfig.DodgeKey == null ? "LeftAlt" : ModConfig.DodgeKey.Value.ToString();

        internal static void Tick()
        {
            PlayerController ctrl = PlayerController.instance;
            PlayerAvatar hero = ctrl != null ? ctrl.playerAvatarScript : null;
            if (hero == null || !SemiFunc.RunIsLevel() || hero.isDisabled || hero.deadSet
                || hero.isTumbling || !SemiFunc.NoTextInputsActive()) return;

            // The key is read only after the state checks, so a press while disabled, tumbling or
            // typing is ignored.
            if (!Input.GetKeyDown(ModConfig.DodgeKey.Value)) return;
            int level = SkillEffects.Level(hero, "IHM_ST_DodgeRoll");
            if (level <= 0) return;

            bool ru = Localization.GameLanguage.Russian;
            if (MonsterAfflictions.LocalActive(Affliction.Electrified)
                || MonsterAfflictions.LocalActive(Affliction.Constricted)
                || MonsterAfflictions.LocalActive(Affliction.Petrified)
                || MonsterAfflictions.LocalActive(Affliction.Dragged)) return;

            // A press during cooldown shows the whole seconds left, rounded up, e.g. 0.3 left
            // shows 1.
            if (Time.time < _ready)
            {
                HudNotify.Toast((ru ? "РЫВОК: ЕЩЁ " : "DODGE: ")
                    + Mathf.CeilToInt(_ready - Time.time) + (ru ? " С" : " S"),
                    HudStyle.Caution, 1.2f, "ihm.dodge");
                return;
            }

            float side = Input.GetKey(KeyCode.A) ? -1f : 1f;
            Transform camera = Camera.main != null ? Camera.main.transform : ctrl.transform;
            // Up crossed with the flattened camera forward gives the camera's right on the ground
            // plane.
            Vector3 right = Vector3.Cross(
                Vector3.up, Vector3.ProjectOnPlane(camera.forward, Vector3.up).normalized);
            // When the camera looks straight up or down the flattened forward vanishes, so the
            // controller's right is used.
            if (right.sqrMagnitude < 0.01f) right = ctrl.transform.right;

            // Sideways impulse of 7.5 with a 1.5 lift, e.g. holding A gives -7.5 along right plus
            // 1.5 up.
            ctrl.ForceImpulse(right.normalized * side * 7.5f + Vector3.up * 1.5f);
            // Cooldown starts only on a dodge that actually fires.
            _ready = Time.time + MonsterRules.DodgeCooldown(level);
            HudNotify.Toast(ru ? "РЫВОК" : "DODGE", HudStyle.Info, 0.8f, "ihm.dodge");
        }
    }
}
