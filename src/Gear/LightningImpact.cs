using System.Collections.Generic;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    // A lightning strike at the point it hit: six jagged bolts over the nearest body, a flash of light and a
    // burst of blue sparks. Each bolt is one line renderer whose inner points are jittered at random and
    // reshaped every few frames.
    internal sealed class LightningImpact : MonoBehaviour
    {
        private static readonly Color Core = new Color(0.85f, 0.93f, 1f);
        private static readonly Color Glow = new Color(0.35f, 0.62f, 1f);
        private const float Life = 0.9f;
        private static Material _flashMaterial;
        private static Material _sparkMaterial;
        private static Mesh _quad;
        private readonly List<LineRenderer> _arcs = new List<LineRenderer>();
        private Transform _flash;
        private Light _light;
        private Bounds _body;       // The thing it hit: the flash is as big as this, and the bolts run over the outside of it.
        private float _age;
        private float _rejag;

        /// <summary>
        /// Creates a free-standing object at the hit point and marks it as a Decoration, so that
        /// NearestBody on later strikes skips its renderers when it measures a body.
        /// </summary>
        internal static void Spawn(Vector3 point, Material boltMaterial)
        {
            LightningImpact impact = new GameObject("IHM Lightning Impact", typeof(Decoration)).AddComponent<LightningImpact>();
            impact.transform.position = point;
            impact.Build(point, boltMaterial);
        }

        private void Build(Vector3 point, Material boltMaterial)
        {
            _body = NearestBody(point);
            // The flash light and spark radius are sized from this half-diagonal, kept between 0.3
            // and 1.6 so that a tiny or huge body still gives a visible but bounded effect.
            float scale = Mathf.Clamp(_body.extents.magnitude, 0.3f, 1.6f);

            // Six bolts, each its own renderer because one line renderer is exactly one polyline and cannot branch.
            for (int i = 0; i < 6; i++)
            {
                LineRenderer arc = new GameObject("Arc").AddComponent<LineRenderer>();
                arc.transform.SetParent(transform, false);
                arc.useWorldSpace = true;
                arc.sharedMaterial = boltMaterial;
                arc.numCapVertices = 2;
                arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                arc.receiveShadows = false;
                arc.textureMode = LineTextureMode.Stretch;
                _arcs.Add(arc);
            }

            // The quad and both materials are static and shared by every strike; they are built
            // once on first use and never destroyed.
            if (_quad == null)
            {
                _quad = ProcMesh.UnitQuad("IHM Lightning Flash Quad");
            }

            // A star rather than a circle: the centre is what makes it read as arcing rather than as a glow ball.
            if (_flashMaterial == null)
            {
                _flashMaterial = GlowTextures.Sprite(GlowTextures.Star, "IHM Lightning Flash", 3110);
            }

            _flash = new GameObject("Flash").transform;
            _flash.SetParent(transform, false);
            _flash.gameObject.AddComponent<MeshFilter>().sharedMesh = _quad;
            Renderer flashRenderer = _flash.gameObject.AddComponent<MeshRenderer>();
            flashRenderer.sharedMaterial = _flashMaterial;
            flashRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            flashRenderer.receiveShadows = false;

            _light = new GameObject("Flash Light").AddComponent<Light>();
            _light.transform.SetParent(transform, false);
            _light.type = LightType.Point;
            _light.color = Glow;
            // Four times the body scale, kept between 2.5 and 7; for example a scale of 1.0 gives
            // a range of 4.
            _light.range = Mathf.Clamp(scale * 4f, 2.5f, 7f);
            _light.shadows = LightShadows.None;

            Sparks(scale);
            // Gives every arc its points before the first frame, so none is drawn with zero
            // positions.
            Rejag();
        }

        private static Bounds NearestBody(Vector3 point)
        {
            // A 0.7 m box at the hit point, used when there is no director, no enemy close enough,
            // or no usable renderer.
            Bounds fallback = new Bounds(point, Vector3.one * 0.7f);
            if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
            {
                return fallback;
            }

            Enemy nearest = null;
            float nearestDistance = 2.5f; // A hit that found nothing close must not borrow a distant body's bounds.
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                Enemy enemy = parent != null ? parent.Enemy : null;
                // Parents can be null or hold disabled enemies while the spawned list is being
                // changed.
                if (enemy == null || !enemy.isActiveAndEnabled)
                {
                    continue;
                }

                // Measures from the enemy's centre transform where it has one, because the root of
                // a model can sit at its feet.
                float distance = Vector3.Distance((enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position), point);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = enemy;
                }
            }

            if (nearest == null)
            {
                return fallback;
            }

            // The models, under the health's mesh parent where there is one.
            Transform body = nearest.HasHealth && nearest.Health != null && nearest.Health.meshParent != null
                ? nearest.Health.meshParent.transform : nearest.transform;
            bool found = false;
            Bounds box = fallback;
            foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned mesh renderers that are enabled count, and decorations
                // (including other strikes) never do, so particles and old effects do not inflate
                // the box.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer) || !renderer.enabled || Decoration.Is(renderer))
                {
                    continue;
                }

                if (found) { box.Encapsulate(renderer.bounds); } else { box = renderer.bounds; found = true; }
            }

            // Keeps a very large model from spreading the bolts across the room: each axis is
            // limited to 3 m, keeping the centre.
            if (found && box.extents.magnitude > 3f)
            {
                box = new Bounds(box.center, Vector3.Min(box.size, Vector3.one * 3f));
            }

            return found ? box : fallback;
        }

        // A random point on the body's bounding ellipsoid, mostly on the side that faces the camera.
        private Vector3 SurfacePoint()
        {
            // Reflecting across the plane facing the camera moves the point to the near side;
            // about 15% of points stay on whichever side they fell.
            Vector3 direction = Random.onUnitSphere;
            Camera camera = Camera.main;
            if (camera != null && Random.value < 0.85f)
            {
                Vector3 outward = (camera.transform.position - _body.center).normalized;
                if (Vector3.Dot(direction, outward) < 0f)
                {
                    direction = Vector3.Reflect(direction, outward);
                }
            }

            // The extra 2% places the bolt just outside the surface of the box instead of inside
            // it.
            return _body.center + Vector3.Scale(direction, _body.extents * 1.02f);
        }

        // New shape and new endings for every arc; the first one starts at the hit point.
        private void Rejag()
        {
            for (int n = 0; n < _arcs.Count; n++)
            {
                LineRenderer arc = _arcs[n];
                Vector3 from = n == 0 ? transform.position : SurfacePoint();
                Vector3 to = SurfacePoint();
                // Bows the middle of each arc out from the body by a quarter of its extents, so
                // the bolts curve around it rather than cutting through.
                Vector3 outward = ((from + to) * 0.5f - _body.center).normalized * _body.extents.magnitude * 0.25f;
                int count = 15;
                arc.positionCount = count;
                // The random offset for each point is 12% of the body size, limited to 0.03–0.18
                // m; the two end points are left fixed so the arcs stay anchored.
                float jag = Mathf.Clamp(_body.extents.magnitude * 0.12f, 0.03f, 0.18f);
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)(count - 1);
                    Vector3 point = Vector3.Lerp(from, to, t) + outward * Mathf.Sin(t * Mathf.PI);
                    if (i > 0 && i < count - 1)
                    {
                        point += Random.insideUnitSphere * jag;
                    }
                    arc.SetPosition(i, point);
                }
            }
        }

        private void Sparks(float size)
        {
            if (_sparkMaterial == null)
            {
                _sparkMaterial = GlowTextures.Sprite(GlowTextures.Soft, "IHM Lightning Spark", 3105);
            }

            ParticleSystem ps = new GameObject("Sparks").AddComponent<ParticleSystem>();
            ps.transform.SetParent(transform, false);
            // A new particle system starts playing on its own; it is stopped and cleared so that
            // it runs only after the settings below are in place.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.055f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.55f, 0.8f, 1f));
            main.gravityModifier = 1.4f;
            main.maxParticles = 80;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // A burst of 34 sparks at once, then 14 more at 0.12 s; together they stay below the
            // limit of 80.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)34), new ParticleSystem.Burst(0.12f, (short)14) });

            // Tight to the flash: the bolts carry the size of the hit.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // For example, a scale of 1.0 gives 0.15, and from about 1.33 upward it stays at 0.2.
            shape.radius = Mathf.Min(size * 0.15f, 0.2f);

            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Glow, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = fade;

            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _sparkMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Stretch; // Stretched along their travel
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 1.5f;                            // instead of round dots.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;
            if (_age >= Life)
            {
                Destroy(gameObject);
                return;
            }

            // Goes from 1 down to 0 over the 0.9 s life of the strike; width, alpha and the light
            // all follow it.
            float k = 1f - _age / Life;

            // Every arc gets a new shape every 0.05 s.
            _rejag -= Time.deltaTime;
            if (_rejag <= 0f)
            {
                _rejag = 0.05f;
                Rejag();
            }

            // The later bolts go out first, and every bolt flickers while it lasts.
            for (int n = 0; n < _arcs.Count; n++)
            {
                LineRenderer arc = _arcs[n];
                // Arc n is shown only while k exceeds 0.8·n/6, so arc 5 disappears at k≈0.67 and
                // arc 0 lasts until the end. Each arc also skips about 15% of frames.
                bool visible = k > (n / (float)_arcs.Count) * 0.8f && Random.value > 0.15f;
                arc.enabled = visible;
                if (!visible)
                {
                    continue;
                }

                // Odd arcs are a wide, faint blue glow; the others are thin, bright cores.
                bool glow = n % 2 == 1;
                float width = (glow ? 0.11f : 0.022f) * (0.4f + 0.6f * k);
                arc.startWidth = width;
                arc.endWidth = width * 0.5f;
                Color color = glow ? Glow : Core;
                color.a = (glow ? 0.38f : 1f) * k;
                arc.startColor = arc.endColor = color;
            }

            // The flash is a screen-facing star disc, so it has to be pointed at the camera every frame or it has
            // an edge on.
            Camera camera = Camera.main;
            // The flash material is shared, so a new strike that sets its alpha also changes any
            // other strike that is still flashing.
            float a = Mathf.Clamp01(1f - _age / 0.18f); // The star fades over 0.18 s.
            _flash.gameObject.SetActive(a > 0f);
            if (a > 0f && camera != null)
            {
                _flash.rotation = Quaternion.LookRotation(_flash.position - camera.transform.position, camera.transform.up)
                    * Quaternion.Euler(0f, 0f, _age * 400f);
                // Grows from 0.5 to 1.3 times the body size, with that size kept between 0.5 and
                // 1.5.
                _flash.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.3f, 1f - a) * Mathf.Clamp(_body.extents.magnitude, 0.5f, 1.5f);
                _flashMaterial.color = new Color(Core.r, Core.g, Core.b, a);
            }

            // Flickering, and darkest when it is almost gone, the way a real flash does.
            _light.intensity = (a * 6f + k * 1.6f) * (0.75f + Random.value * 0.5f);
        }
    }
}
