/*
 * A box is placed with Create, which builds its shell meshes, a trigger at the top, a floating
 * label and a light. Its owner drives SetState, and Update animates whatever state is current: the
 * box idles or flares at 0, shakes and shuffles symbols at 1, and at 2 shows the prize rising and
 * fading before the box turns itself off. While the box is at state 0, a collider entering the
 * trigger is passed to MysteryBoxEffect with the box's index. The two meshes are static and shared
 * by every box.
 */
using IncreaseHardMod.Challenges;
using IncreaseHardMod.Visuals;
using TMPro;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Procedural mystery box with a floating label and light. Its open top is a trigger: a soul
    /// dropped into it is handed to MysteryBoxEffect, which only the Master acts on.
    /// </summary>
    internal sealed class MysteryBoxVisual : MonoBehaviour
    {
        private static readonly Color Violet = new Color(0.75f, 0.45f, 1f);
        /// <summary>
        /// During rolling these cycle at eight per second; for example, at now = 1.3, (int)10.4 % 4
        /// = 2 picks the third entry.
        /// </summary>
        private static readonly string[] Shuffle = { "?", "$", "!", "★" };
        /// <summary>
        /// Built once, from the size seen by the first box; every later box reuses them.
        /// </summary>
        private static Mesh _bodyMesh;
        private static Mesh _trimMesh;
        private int _index;
        private Transform _shell;
        private Transform _mark;
        private TextMeshPro _text;
        private Light _light;
        private byte _state;
        private Vector3 _markRest;
        /// <summary>
        /// Both start at −10 so they read as long past before any flare or state change.
        /// </summary>
        private float _changedAt = -10f;
        private float _flareUntil = -10f;

        internal static MysteryBoxVisual Create(Vector3 floor, float yaw, int index)
        {
            GameObject go = new GameObject("IHM Mystery Box " + index);
            go.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
            MysteryBoxVisual visual = go.AddComponent<MysteryBoxVisual>();
            visual._index = index;
            visual.Build();
            return visual;
        }

        internal void Flare(float seconds)
        {
            // A flare only ever extends, never shortens, and lasts at least 0.5 s. For example,
            // Flare(0.2) at t = 10 ends at 10.5, and a later Flare(2) at t = 10.1 moves the end to
            // 12.1.
            _flareUntil = Mathf.Max(_flareUntil, Time.time + Mathf.Max(0.5f, seconds));
        }

        private void Build()
        {
            Vector3 size = MysteryBoxEffect.Size;
            _shell = new GameObject("Shell").transform;
            _shell.SetParent(transform, false);
            EnsureMeshes(size);
            ChallengeProps.Part(_shell, "Body", _bodyMesh, ChallengeProps.Mat(new Color(0.16f, 0.1f, 0.22f), 0f, 0.45f, 0.4f));
            ChallengeProps.Part(_shell, "Trim", _trimMesh, ChallengeProps.Mat(Violet, 2.4f, 0.45f, 0.4f));

            // The mouth of the box: a trigger just inside its top, where a dropped soul falls.
            BoxCollider mouth = gameObject.AddComponent<BoxCollider>();
            mouth.isTrigger = true;
            // The trigger spans 0.3 to 0.9 of the box height, so it sits inside the top of the
            // body.
            mouth.center = new Vector3(0f, size.y * 0.6f, 0f);
            mouth.size = new Vector3(size.x * 0.85f, size.y * 0.6f, size.z * 0.85f);

            _markRest = new Vector3(0f, size.y + 0.45f, 0f);
            _text = ChallengeProps.Label(transform, _markRest, 4f, new Color(0.9f, 0.8f, 1f));
            _text.text = "?";
            _mark = _text.transform;
            _light = ChallengeProps.Lamp(transform, new Vector3(0f, size.y + 0.25f, 0f), Violet, 3f, 1.2f);
        }

        private static void EnsureMeshes(Vector3 s)
        {
            if (_bodyMesh != null && _trimMesh != null) return;
            // The body is 92% of the width and depth and 80% of the height, centred at 0.4 of the
            // height, so it runs from the floor to 0.8 of the height.
            _bodyMesh = new ProcMesh()
                .ChamferBox(SkillBoxVisual.Local(0f, s.y * 0.4f, 0f, new Vector3(s.x * 0.92f, s.y * 0.8f, s.z * 0.92f)), 0.16f)
                .Build("IHM Mystery Box Body");
            float band = 0.05f;
            // A horizontal band at 0.82 of the height, plus two vertical bands crossing at the
            // centre, make up the trim.
            _trimMesh = new ProcMesh()
                .ChamferBox(SkillBoxVisual.Local(0f, s.y * 0.82f, 0f, new Vector3(s.x, band, s.z)), 0.3f)
                .ChamferBox(SkillBoxVisual.Local(0f, s.y * 0.4f, 0f, new Vector3(band, s.y * 0.82f, s.z * 0.96f)), 0.35f)
                .ChamferBox(SkillBoxVisual.Local(0f, s.y * 0.4f, 0f, new Vector3(s.x * 0.96f, s.y * 0.82f, band)), 0.35f)
                .Build("IHM Mystery Box Trim");
            _bodyMesh.hideFlags = _trimMesh.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// 0 ready, 1 rolling, 2 opened with the prize as label. Forced changes animate and play
        /// the cue; unforced ones (a late build) jump to the state's end.
        /// </summary>
        internal void SetState(byte state, string label, bool force)
        {
            // The state is not range-checked; in Update, any value other than 0 or 1 follows the
            // opened branch.
            _state = state;
            // An unforced change sets the time to −10, so an opened box finds more than 3 s
            // elapsed and hides on its next Update.
            _changedAt = force ? Time.time : -10f;
            if (state == 2)
            {
                _text.text = label;
                if (force) ItemAudio.Cue("ping_upgrade", 0.6f).Play(transform.position, 1f, 1f, 1f, 1f);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Once the box is rolling or opened, souls dropped in are ignored.
            if (_state == 0) MysteryBoxEffect.SoulTouched(_index, other);
        }

        private void Update()
        {
            if (_mark == null) return;
            float now = Time.time;
            if (_state == 0)
            {
                bool flaring = now < _flareUntil;
                float pulse = PingTargets.FlarePulse(_flareUntil, 9f);
                _mark.localPosition = _markRest + Vector3.up * (Mathf.Sin(now * 2.2f) * 0.05f + (flaring ? 0.1f : 0f));
                // The shell spins at 25°/s, or at 90°/s while flaring. The angle comes from
                // absolute time, so it jumps when a flare starts or ends.
                _shell.localRotation = Quaternion.Euler(0f, now * (flaring ? 90f : 25f), 0f);
                _light.intensity = flaring ? 2.2f + pulse : 1.1f + Mathf.Sin(now * 3f) * 0.25f;
            }
            else if (_state == 1)
            {
                // Rolling: the shell shakes and the mark cycles through the prize symbols.
                _shell.localPosition = new Vector3(Mathf.Sin(now * 40f) * 0.02f, 0f, Mathf.Cos(now * 37f) * 0.02f);
                _text.text = Shuffle[(int)(now * 8f) % Shuffle.Length];
                _light.intensity = 2f + Mathf.Sin(now * 12f);
            }
            else
            {
                float elapsed = now - _changedAt;
                _shell.gameObject.SetActive(false);
                if (elapsed > 3f)
                {
                    // Once inactive, Update no longer runs, so the box stays hidden until
                    // something reactivates it.
                    gameObject.SetActive(false);
                    return;
                }
                // Example: at 1.5 s elapsed, t = 0.5; the label has risen 0.3, its alpha is 0.5
                // and the light is at 1.5.
                float t = elapsed / 3f;
                _mark.localPosition = _markRest + Vector3.up * (0.6f * t);
                Color color = _text.color;
                color.a = 1f - t;
                _text.color = color;
                _light.intensity = Mathf.Lerp(3f, 0f, t);
            }
            ChallengeProps.FaceCamera(_mark);
        }
    }
}
