// Stand-in for Unity's Gradient, GradientColorKey and GradientAlphaKey (UnityEngine): blended colour keys.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            // This stub keeps however many keys it is given, while Unity's gradients hold at most
            // eight colour keys and eight alpha keys.
            set => _colorKeys = Sorted(value);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = Sorted(value);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        private Color EvaluateColor(float time)
        {
            if (_colorKeys.Length == 0) return Color.white;
            if (time <= _colorKeys[0].time) return _colorKeys[0].color;
            for (int i = 1; i < _colorKeys.Length; i++)
            {
                GradientColorKey b = _colorKeys[i];
                if (time <= b.time)
                {
                    GradientColorKey a = _colorKeys[i - 1];
                    if (mode == GradientMode.Fixed) return b.color;
                    return Color.LerpUnclamped(a.color, b.color, (time - a.time) / (b.time - a.time));
                }
            }
            return _colorKeys[_colorKeys.Length - 1].color;
        }

        private float EvaluateAlpha(float time)
        {
            if (_alphaKeys.Length == 0) return 1f;
            if (time <= _alphaKeys[0].time) return _alphaKeys[0].alpha;
            for (int i = 1; i < _alphaKeys.Length; i++)
            {
                GradientAlphaKey b = _alphaKeys[i];
                if (time <= b.time)
                {
                    GradientAlphaKey a = _alphaKeys[i - 1];
                    if (mode == GradientMode.Fixed) return b.alpha;
                    return a.alpha + (b.alpha - a.alpha) * (time - a.time) / (b.time - a.time);
                }
            }
            return _alphaKeys[_alphaKeys.Length - 1].alpha;
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var copy = (GradientColorKey[])(keys ?? new GradientColorKey[0]).Clone();
            Array.Sort(copy, (p, q) => p.time.CompareTo(q.time));
            return copy;
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var copy = (GradientAlphaKey[])(keys ?? new GradientAlphaKey[0]).Clone();
            Array.Sort(copy, (p, q) => p.time.CompareTo(q.time));
            return copy;
        }
    }
}
