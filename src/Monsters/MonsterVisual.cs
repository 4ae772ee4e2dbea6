/*
 * Builds a jointed monster model at runtime from an art model loaded by name, then animates it
 * every frame from the state of its brain. Build merges the art's parts into one mesh per part,
 * colour and texture, places each mesh under a group transform at the part's pivot, and Rig
 * re-parents tail, head and jaw groups into chains and wraps every group in a Joint. Each
 * LateUpdate snaps this transform to the enemy rigidbody's ground point. Animate then clears every
 * joint target, lets the per-kind method set new targets, layers stun, struggle and flinch on top,
 * and slerps each joint toward its rest rotation times its target. Fields such as _tilt, _shift,
 * _eye, _fire, _volt and the light values are rewritten by the animate methods and read afterwards
 * by Effects, ChargeDread and CastPoint. Configure has to run before Start, because Build reads
 * the art name and height only once.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Monsters
{
    // Builds a monster's model from its generated art and rigs the parts into joints. It then
    // animates them from the brain's state, with eye glows, spell effects, sounds and stun stars.
    internal sealed class MonsterVisual : MonoBehaviour
    {
        /// <summary>
        /// Chooses the per-kind branch everywhere: which animate method runs, eye colour and size,
        /// footstep and call cues, hand effects, the grab ring and the screen dread.
        /// </summary>
        [SerializeField] private MonsterKind _kind;
        /// <summary>
        /// Name handed to ItemArt.LoadModel; it is also folded into every mesh and material name
        /// made here.
        /// </summary>
        [SerializeField] private string _art;
        /// <summary>
        /// Target world height: Build scales the art so its vertical extent equals this, and stars,
        /// chest points and fallback eye points are placed as fractions of it.
        /// </summary>
        [SerializeField] private float _height = 1f;
        /// <summary>
        /// Found through the EnemyParent in Start; while it is null, LateUpdate returns before
        /// doing anything.
        /// </summary>
        private MonsterBrain _brain;
        /// <summary>
        /// The enemy's physics body; the visual follows its position and yaw each frame rather than
        /// moving on its own.
        /// </summary>
        private Rigidbody _body;
        /// <summary>
        /// Every collider under the enemy rigidbody, used to find the lowest solid point to stand
        /// the model on.
        /// </summary>
        private Collider[] _colliders;

        /// <summary>
        /// Every mesh and material created by this component, including the per-renderer clones
        /// from HandToHealth, so that OnDestroy can free them.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>();
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Root of the built model under this transform; it carries the art scale plus the
        /// per-frame tilt, shift and floor lift.
        /// </summary>
        private Transform _model;
        /// <summary>
        /// Joints by group name, so that J can look up named parts such as "head" or "arm_l".
        /// </summary>
        private readonly Dictionary<string, Joint> _joints = new Dictionary<string, Joint>();
        /// <summary>
        /// Every joint, in the order the groups dictionary was walked; Animate resets and then
        /// slerps each of these every frame.
        /// </summary>
        private readonly List<Joint> _all = new List<Joint>();
        // wings: joint + which side; legs: joint + which side + front/back
        private readonly List<(Joint j, bool left)> _wings = new List<(Joint, bool)>();
        /// <summary>
        /// Leg joints with their side and front/back flags, both taken from the group name in Rig;
        /// Struggle, Flinch and the gaits pair legs diagonally using front ^ left.
        /// </summary>
        private readonly List<(Joint j, bool left, bool front)> _legs = new List<(Joint, bool, bool)>();
        /// <summary>
        /// Tail joints ordered by index, tail0 first; its length is the count of consecutive tailN
        /// groups.
        /// </summary>
        private Joint[] _tail = new Joint[0];
        private Joint _head, _jaw, _armL, _armR;
        /// <summary>
        /// Slots 0 and 1 take the "arm-10" and "arm-11" groups and slots 2 and 3 take "arm10" and
        /// "arm11"; Struggle and Flinch swing slots 0–1 and 2–3 to opposite sides.
        /// </summary>
        private readonly Joint[] _nagaArms = new Joint[4];
        /// <summary>
        /// Two halves of five slots each: side × 5 + {0 head, 1 inner arm, 2 outer arm, 3 left
        /// foot, 4 right foot}.
        /// </summary>
        private readonly Joint[] _twins = new Joint[10];
        /// <summary>
        /// Set each frame from the brain's Tether call in AnimateFairy; while true, Effects draws
        /// the spark to _tetherAt and puts the spell light there.
        /// </summary>
        private bool _tethered;
        private Vector3 _tetherAt;
        private Transform _handL, _handR;   // hand endpoints of every spell
        private Transform _orbL, _orbR;     // spell-charge spheres
        private Transform _lightAt;         // where the magic light sits
        private readonly List<Transform> _eyeOrbs = new List<Transform>();   // one glow in each socket
        /// <summary>
        /// One eye material shared by both eye orbs and one spell material shared by both hand
        /// orbs, so a single colour change recolours the pair.
        /// </summary>
        private Material _eyeMaterial, _orbMaterial;
        /// <summary>
        /// Seven-point line in world space, either between the witch's hands or from the fairy's
        /// right hand to the tether point.
        /// </summary>
        private LineRenderer _spark;
        /// <summary>
        /// Model rotation target for this frame; it is reset to identity in Animate, built up by
        /// the animate, stun, struggle and flinch steps, and eased toward at the end of Animate.
        /// </summary>
        private Quaternion _tilt = Quaternion.identity;
        /// <summary>
        /// Art-to-world scale from Build; the animate methods multiply offsets by it so a shift in
        /// art units stays the same size on the model.
        /// </summary>
        private float _modelScale = 1f;
        private float _pop = 1f;        // 1 once grown in
        /// <summary>
        /// Starts far in the past so the flinch curve reads as finished at spawn.
        /// </summary>
        private float _hitAt = -10f;
        /// <summary>
        /// +1 or −1, picked at random on each hit or fresh stun; it mirrors the sideways part of
        /// the flinch.
        /// </summary>
        private float _hitSide = 1f;
        /// <summary>
        /// Time of the last Toss call; AnimateGorgon turns the time since it into the toss weight.
        /// </summary>
        private float _tossAt = -10f;
        private Color _eyeColor;
        private Color _lightColor;
        private float _eyeSize;
        /// <summary>
        /// Eye brightness for this frame, 0–1; it is reset to 0 in Animate and the glows are hidden
        /// unless it ends above 0.02.
        /// </summary>
        private float _eye;
        /// <summary>
        /// Fire charge for this frame: it drives the witch's fire orb, and for the fairy it carries
        /// the sparkle level that lights her hand orb.
        /// </summary>
        private float _fire;
        /// <summary>
        /// Lightning charge for this frame; above 0.01 it shows both witch hand orbs and the arc
        /// between them.
        /// </summary>
        private float _volt;
        /// <summary>
        /// The pig's landing fold, 0 while flying and 1 once landed; it persists across frames so
        /// wings fold and unfold over time.
        /// </summary>
        private float _fold;
        /// <summary>
        /// Written only through Glow and reset to 0 in Animate, so the spell light stays on only in
        /// frames where some animate method asks for it.
        /// </summary>
        private float _lightPower;
        private float _lightRange;
        /// <summary>
        /// The star transforms made by BuildStars, three of them, positioned every frame by Stars.
        /// </summary>
        private readonly List<Transform> _starList = new List<Transform>();
        /// <summary>
        /// Model rest position that lifts the art's lowest vertex to this transform's origin, which
        /// sits at ground height.
        /// </summary>
        private Vector3 _basePos;
        /// <summary>
        /// Positional offset added to _basePos for this frame, in the model parent's space; it is
        /// reset to zero in Animate.
        /// </summary>
        private Vector3 _shift;
        /// <summary>
        /// Gait phase in radians; LateUpdate advances it faster at higher speed, and the trot,
        /// slither, gallop and tremor all read it.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Extra upward lift that GuardFloor gives serpents whose head sinks into the floor; it is
        /// capped at 0.3.
        /// </summary>
        private float _floorLift;
        private Transform _stars;     // spinning over a stunned monster
        /// <summary>
        /// Last frame's ground anchor, used to work out horizontal speed.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>
        /// Golden Nose light, created the first time the local player is in range and then only
        /// switched on and off.
        /// </summary>
        private Light _glow;
        /// <summary>
        /// The single spell light, created on first use; its colour, range, power and anchor come
        /// from the latest Glow call.
        /// </summary>
        private Light _light;
        /// <summary>
        /// _built marks a finished Build and _failed a thrown one; either flag makes later Build
        /// calls return at once.
        /// </summary>
        private bool _built, _failed;
        /// <summary>
        /// Hit flash weight; Flash sets it to 1 and TickFlash lowers it to 0 over a quarter second.
        /// </summary>
        private float _flash;

        /// <summary>
        /// Materials with their colour property and the colour they had before the current flash; a
        /// non-empty list means a flash is still fading.
        /// </summary>
        private readonly List<(Material m, string property, Color original)> _tints =
            new List<(Material, string, Color)>();
        /// <summary>
        /// Fraction of a step cycle; Sounds adds step rate × dt and plays a cue each time it passes
        /// 1.
        /// </summary>
        private float _stepClock;
        /// <summary>
        /// Time of the next allowed call; set to 0 when a hunt starts so the first hunting call
        /// comes at once.
        /// </summary>
        private float _callAt;
        private bool _wasHunting;

        /// <summary>
        /// Struggle weight, eased toward the rule's value at 5 per second so a grab blends in and
        /// out over about a fifth of a second.
        /// </summary>
        private float _held;
        private float _turn;        // smoothed yaw rate, for banking
        /// <summary>
        /// Last frame's yaw in degrees, used with Mathf.DeltaAngle to get a turn rate that wraps
        /// correctly at 0/360.
        /// </summary>
        private float _lastYaw;
        private float _move;        // smoothed ground speed / run top speed
        private bool _stunned;
        private bool _wasStunned;

        // ---- timings ------------------------------------------------------

        private const int BasiliskRoot = 6;         // the basilisk's tail joint that carries the head
        /// <summary>
        /// Both ends of the arc are pinned to the hands (or the tether point) and the five middle
        /// points jitter.
        /// </summary>
        private const int SparkPoints = 7;          // points along a hand arc
        /// <summary>
        /// Rattle length in seconds; the head starts to be presented 0.22 s before it, at 0.58 s.
        /// </summary>
        private const float BasiliskRattle = .8f;
        /// <summary>
        /// Bite timing handed to MonsterAnimRules.Strike, both in BitePrep and in the ease-out
        /// after it, so that the two curves line up.
        /// </summary>
        private const float BasiliskBite = .35f;
        private const float BasiliskBiteLead = .09f;
        /// <summary>
        /// Strike lead for the naga's attacks; NagaTrail makes the lower arms' strike start 0.035 s
        /// after the upper arms'.
        /// </summary>
        private const float NagaLead = .13f;
        private const float NagaTrail = .035f;
        private const float TwinsLead = .12f;

        /// <summary>
        /// The shown animation, the one before it and when it changed; the basilisk bite, naga
        /// combos and gorgon daze use these to ease out of the previous move.
        /// </summary>
        private MonsterAnim _anim, _animWas;
        private float _animAt;

        private LineRenderer _ring;          // grab range
        /// <summary>
        /// Makes a failing screen effect log once instead of every frame.
        /// </summary>
        private bool _dreadFailed;

        /// <summary>
        /// Must be called before Start runs, because Build reads the art name, kind and height once
        /// and never rebuilds.
        /// </summary>
        internal void Configure(MonsterKind kind, string art, float height)
        {
            _kind = kind;
            _art = art;
            _height = height;
        }

        /// <summary>
        /// Everything is found through the enemy's EnemyParent: the brain, the physics body and its
        /// colliders. The brain is told about this visual before the model is built.
        /// </summary>
        private void Start()
        {
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            // With no parent, brain, body and colliders stay empty, and LateUpdate never animates
            // even though Build still runs.
            _brain = parent != null
                ? parent.GetComponentInChildren<MonsterBrain>(true) : null;
            EnemyRigidbody body = parent != null
                ? parent.GetComponentInChildren<EnemyRigidbody>(true) : null;
            _body = body != null ? body.GetComponent<Rigidbody>() : null;
            _colliders = body != null ? body.GetComponentsInChildren<Collider>(true) : new Collider[0];
            if (_brain != null)
            {
                _brain.Visual = this;
            }
            // Build also hands the new renderers to the parent's EnemyHealth, so the parent has to
            // be found first.
            Build(parent);
        }

        /// <summary>
        /// Loads the art, buckets its vertices, makes meshes and materials, rigs joints, then
        /// scales and grounds the model. Any exception sets _failed, logs, and leaves the model
        /// unanimated.
        /// </summary>
        private void Build(EnemyParent parent)
        {
            if (_built || _failed)
            {
                return;
            }
            try
            {
                ArtModel model = ItemArt.LoadModel(_art);
                // When no donor material is available, a plain Standard-shader material stands in,
                // so Paint always has a base to copy.
                Material donor = ItemArt.WeaponMaterialDonor(null);
                if (donor == null)
                {
                    donor = new Material(Shader.Find("Standard"));
                }
                // Pivot positions by name in art space; a later pivot with the same name
                // overwrites an earlier one.
                Dictionary<string, Vector3> pivots = new Dictionary<string, Vector3>();
                if (model.pivots != null)
                {
                    foreach (ArtPivot pivot in model.pivots)
                    {
                        pivots[pivot.name] = pivot.position;
                    }
                }
                Vector3 bodyPivot;
                // When the art has no "body" pivot, bodyPivot stays at the origin.
                pivots.TryGetValue("body", out bodyPivot);   // everything yaws about the body

                _model = new GameObject("Model").transform;
                _model.SetParent(transform, false);
                Transform body = new GameObject("body").transform;
                body.SetParent(_model, false);
                body.localPosition = bodyPivot;

                // Part groups by name, seeded with the body so that Group("body") returns it
                // instead of nesting a second body.
                Dictionary<string, Transform> groups = new Dictionary<string, Transform> { ["body"] = body };
                // Every part gets its own group under the body, at its pivot; Rig re-parents the chains.
                Transform Group(string name)
                {
                    // Returns the existing group, or creates one under the body at its pivot minus
                    // the body pivot. For example, pivot (0, 1, 0.5) with body pivot (0, 1, 0)
                    // gives local position (0, 0, 0.5). A part without a pivot lands on the body's
                    // origin.
                    Transform existing;
                    if (groups.TryGetValue(name, out existing))
                    {
                        return existing;
                    }
                    Transform created = new GameObject(name).transform;
                    created.SetParent(body, false);
                    Vector3 pivot;
                    created.localPosition = (pivots.TryGetValue(name, out pivot) ? pivot : bodyPivot) - bodyPivot;
                    groups[name] = created;
                    return created;
                }

                // One mesh + material per part+colour+texture, in the part's own joint.
                Dictionary<string, (string part, Color color, string texture,
                    List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)> buckets =
                    new Dictionary<string, (string, Color, string, List<Vector3>, List<Vector3>, List<Vector2>, List<int>)>();
                // Bounds start inverted so the first vertex sets both; they track rest-pose
                // positions before pivots are subtracted and later set the height and the ground
                // offset.
                Vector3 low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 high = -low;

                foreach (ArtPart arPart in model.parts)
                {
                    // Text after a '|' only tells parts apart; the group is the name before it, so
                    // "head|2" joins the "head" group.
                    string partName = arPart.name.Split('|')[0];
                    Group(partName);

                    // Parts that share group, colour and texture share one bucket and so end up in
                    // one mesh.
                    string key = partName + "#" + ColorUtility.ToHtmlStringRGBA(arPart.color) + "#" + arPart.texture;
                    if (!buckets.TryGetValue(key, out var bucket))
                    {
                        bucket = (partName, arPart.color, arPart.texture,
                            new List<Vector3>(), new List<Vector3>(), new List<Vector2>(), new List<int>());
                        buckets[key] = bucket;
                    }
                    ArtPose pose = arPart.rest;
                    // A zero scale is read as one and an all-zero quaternion, which is not a valid
                    // rotation, as identity, so an unset rest pose leaves the vertices as they
                    // are.
                    Vector3 scale = pose == null || pose.scale == Vector3.zero
                        ? Vector3.one : pose.scale;
                    Quaternion turn = pose == null || (pose.rotation.x == 0f && pose.rotation.y == 0f
                        && pose.rotation.z == 0f && pose.rotation.w == 0f)
                        ? Quaternion.identity : pose.rotation;
                    Vector3 lift = pose != null ? pose.position : Vector3.zero;
                    Vector3 pivot, own;
                    // Vertices are stored relative to their group's pivot, so that rotating the
                    // group turns the part about that pivot.
                    pivot = pivots.TryGetValue(partName, out own) ? own : bodyPivot;

                    // This part's triangle indices are offset by the vertices already in the
                    // bucket; with 120 there, its local index 0 becomes 120.
                    int firstVertex = bucket.v.Count;
                    for (int i = 0; i < arPart.vertices.Length; i++)
                    {
                        // Rest pose applied as scale, then rotation, then translation.
                        Vector3 rest = lift + turn * Vector3.Scale(scale, arPart.vertices[i]);
                        if (float.IsNaN(rest.x) || float.IsInfinity(rest.x)
                            || float.IsNaN(rest.y) || float.IsInfinity(rest.y)
                            || float.IsNaN(rest.z) || float.IsInfinity(rest.z))
                        {
                            // The zeroed vertex still enters the bounds, so a torn vertex can pull
                            // low or high toward the origin.
                            rest = Vector3.zero;   // one torn vertex must not blank a whole bucket
                        }
                        low = Vector3.Min(low, rest);
                        high = Vector3.Max(high, rest);
                        bucket.v.Add(rest - pivot);
                        // Normals are rotated but not scaled, then renormalised.
                        bucket.n.Add((turn * arPart.normals[i]).normalized);
                        bucket.uv.Add(arPart.uv[i]);
                    }
                    foreach (int index in arPart.triangles)
                    {
                        bucket.t.Add(firstVertex + index);
                    }
                }

                // Materials are per-colour/texture, built once and shared.
                Dictionary<string, Material> materialFor = new Dictionary<string, Material>();
                List<MeshRenderer> renderers = new List<MeshRenderer>();
                foreach (var bucket in buckets.Values)
                {
                    Mesh mesh = new Mesh
                    {
                        name = "IHM " + _art + " " + bucket.part,
                        indexFormat = bucket.v.Count > 65535
                            ? UnityEngine.Rendering.IndexFormat.UInt32
                            : UnityEngine.Rendering.IndexFormat.UInt16
                    };
                    mesh.SetVertices(bucket.v);
                    mesh.SetNormals(bucket.n);
                    mesh.SetUVs(0, bucket.uv);
                    mesh.SetTriangles(bucket.t, 0);
                    mesh.RecalculateBounds();
                    _meshes.Add(mesh);

                    // This key leaves out the part name, unlike the bucket key, which is what lets
                    // materials be shared across parts.
                    string materialKey = ColorUtility.ToHtmlStringRGBA(bucket.color) + bucket.texture;
                    Material material;
                    if (!materialFor.TryGetValue(materialKey, out material))
                    {
                        material = ItemArt.Paint(donor,
                            string.IsNullOrEmpty(bucket.texture) ? null : bucket.texture, bucket.color,
                            "IHM " + _art + " " + materialKey);
                        // the pig's art is glossy and a little metallic
                        if (_kind == MonsterKind.Pig)
                        {
                            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .7f);
                            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .6f);
                        }
                        // Each shared material is recorded once, for OnDestroy.
                        _materials.Add(material);
                        materialFor[materialKey] = material;
                    }

                    GameObject go = new GameObject("Mesh " + bucket.part);
                    // Group returns the part's existing group, so the mesh sits at that part's
                    // pivot, matching the pivot subtraction above.
                    go.transform.SetParent(Group(bucket.part), false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderers.Add(renderer);
                }

                // Rig runs before the model is scaled, while every group still has identity
                // rotation and unit scale, so re-parenting and anchor offsets can use raw
                // art-space distances.
                Rig(groups, pivots);
                // Scale the art to the monster's height and stand its lowest point on the ground.
                float height = Mathf.Max(.05f, high.y - low.y);
                _modelScale = _height / height;
                _model.localScale = Vector3.one * _modelScale;
                _basePos = new Vector3(0f, -low.y * _modelScale, 0f);
                _model.localPosition = _basePos;
                // Done last, once the renderers exist and the rig has succeeded.
                HandToHealth(parent, renderers);
                _built = true;
            }
            catch (Exception ex)
            {
                // Marks the build as failed so it is not retried, and leaves _built false, which
                // keeps LateUpdate idle.
                _failed = true;
                Plugin.Log.LogError("[Monsters] Visual " + _art + " failed: " + ex.Message);
            }
        }

        // Hangs the chains, makes a joint for every group and adds eye glows and hand effects.
        private void Rig(Dictionary<string, Transform> groups, Dictionary<string, Vector3> pivots)
        {
            // Looks up a group by name and returns null when the art has no such part.
            Transform Find(string name)
            {
                Transform made;
                return groups.TryGetValue(name, out made) ? made : null;
            }
            // Keeps the child's world placement while moving it under the parent, so the chain
            // hinges at each link's own pivot. If either end is missing, nothing happens.
            void Hang(string child, string parent)
            {
                Transform c = Find(child), p = Find(parent);
                if (c != null && p != null)
                {
                    c.SetParent(p, true);
                }
            }
            // An empty transform at a pivot, inside the given group.
            Transform Anchor(string pivot, string group)
            {
                // Builds an empty transform at a named pivot inside a group, offset by the pivot
                // minus the group's own pivot; it returns null when the group or either pivot is
                // missing, and callers skip the feature in that case.
                Transform parent = Find(group);
                Vector3 position, centre;
                if (parent == null
                    || !pivots.TryGetValue(pivot, out position)
                    || !pivots.TryGetValue(group, out centre))
                {
                    return null;
                }
                Transform at = new GameObject(pivot).transform;
                at.SetParent(parent, false);
                at.localPosition = position - centre;
                return at;
            }
            // Counts consecutive tailN groups from tail0; a missing index ends the chain there.
            int tail = 0;
            while (groups.ContainsKey("tail" + tail)) tail++;

            // A basilisk's chain starts at tail6: tail7..n hang down one way, tail5..0 the
            // other way up to the head. Every other kind hangs its tail in order.
            if (_kind == MonsterKind.Basilisk)
            {
                // Example with tail0..tail9: tail7, 8 and 9 each hang from the link before, tail5
                // down to tail0 each hang from the link after, and the head hangs from tail0, so
                // tail6 is the root of both branches.
                for (int i = BasiliskRoot + 1; i < tail; i++) Hang("tail" + i, "tail" + (i - 1));
                for (int i = BasiliskRoot - 1; i >= 0; i--) Hang("tail" + i, "tail" + (i + 1));
                Hang("head", "tail0");
            }
            else
            {
                for (int i = 1; i < tail; i++) Hang("tail" + i, "tail" + (i - 1));
            }
            // The jaw always follows the head, whichever kind it is.
            Hang("jaw", "head");

            // The body is the only group without a joint; it never animates itself, and the whole
            // model moves through _model instead.
            foreach (KeyValuePair<string, Transform> entry in groups)
            {
                if (entry.Key == "body")
                {
                    continue;
                }
                // Rest keeps the rotation at rig time, so each frame's target is applied on top of
                // the art pose rather than replacing it.
                Joint joint = new Joint { T = entry.Value, Rest = entry.Value.localRotation };
                _joints[entry.Key] = joint;
                _all.Add(joint);
                string name = entry.Key;
                if (name.StartsWith("wing"))
                {
                    // A wing whose name ends in "_l" is a left wing; every other wing counts as
                    // right.
                    _wings.Add((joint, name.EndsWith("_l")));
                }
                else if (name.StartsWith("leg"))
                {
                    // A leg whose fourth character is '-' counts as left, and any leg name
                    // containing "-0." counts as back.
                    _legs.Add((joint, name.Length > 3 && name[3] == '-', !name.Contains("-0.")));
                }
            }
            _tail = new Joint[tail];
            // The count above guarantees every tailN up to the length exists, so this array holds
            // no gaps.
            for (int i = 0; i < tail; i++) _tail[i] = J("tail" + i);
            _head = J("head");
            _jaw = J("jaw");
            _armL = J("arm_l");
            _armR = J("arm_r");
            // naga: the four arms
            _nagaArms[0] = J("arm-10");
            _nagaArms[1] = J("arm-11");
            _nagaArms[2] = J("arm10");
            _nagaArms[3] = J("arm11");
            // twins: head, two arms and two feet for each half
            string[] twin = { "head_", "arm_{0}_in", "arm_{0}_out", "foot_{0}_l", "foot_{0}_r" };
            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i < twin.Length; i++)
                {
                    _twins[side * 5 + i] = J(i == 0
                        ? twin[0] + (side == 0 ? "h" : "g")
                        : string.Format(twin[i], side == 0 ? "h" : "g"));
                }
            }
            // Glowing eyes, one orb at each eye pivot on the head.
            Color eyesColor;
            float eyesSize;
            // Only the basilisk, gorgon and naga get eye glows; every other kind has size zero and
            // so no orbs, and EyePoint falls back to the head.
            switch (_kind)
            {
                case MonsterKind.Basilisk: eyesColor = new Color(.3f, 1f, .2f); eyesSize = .045f; break;
                case MonsterKind.Gorgon: eyesColor = new Color(1f, .2f, .05f); eyesSize = .05f; break;
                case MonsterKind.Naga: eyesColor = new Color(1f, .85f, .2f); eyesSize = .012f; break;
                default: eyesColor = Color.clear; eyesSize = 0f; break;
            }
            _eyeColor = eyesColor;
            _eyeSize = eyesSize;
            if (_eyeSize > 0f)
            {
                _eyeMaterial = new Material(MonsterFx.Additive())
                {
                    name = "IHM " + _art + " eyes",
                    color = _eyeColor
                };
                _materials.Add(_eyeMaterial);
                foreach (string eye in new[] { "eye_l", "eye_r" })
                {
                    // An orb is made only for an eye pivot the art actually has; without one, that
                    // eye has no glow.
                    Transform anchor = Anchor(eye, "head");
                    if (anchor != null)
                    {
                        _eyeOrbs.Add(Orb(anchor, _eyeMaterial, "Eye glow"));
                    }
                }
            }
            if (_kind != MonsterKind.Witch && _kind != MonsterKind.Fairy)
            {
                // only the casters get hand effects
                return;
            }
            // Hand anchors sit inside the arm groups, so they follow the arm's swing and give the
            // arc its endpoints.
            _handL = Anchor("hand_l", "arm_l");
            _handR = Anchor("hand_r", "arm_r");
            // Both hands are needed; with either missing there are no orbs and no arc, and Effects
            // skips the spell branches because _orbR stays null.
            if (_handL == null || _handR == null)
            {
                return;
            }

            // One material serves both hand orbs; Effects recolours it to fire, lightning or fairy
            // gold each frame.
            _orbMaterial = new Material(MonsterFx.Additive()) { name = "IHM " + _art + " spell" };
            _materials.Add(_orbMaterial);
            _orbL = Orb(_handL, _orbMaterial, "Spark");
            _orbR = Orb(_handR, _orbMaterial, "Spell");

            // Parented for cleanup only; because it uses world space, Effects writes world
            // positions directly.
            _spark = new GameObject("Hand arc").AddComponent<LineRenderer>();
            _spark.transform.SetParent(transform, false);
            _spark.useWorldSpace = true;
            _spark.positionCount = SparkPoints;
            _spark.sharedMaterial = MonsterFx.Additive();
            _spark.startWidth = .035f;
            _spark.endWidth = .035f;
            bool fairy = _kind == MonsterKind.Fairy;
            _spark.startColor = fairy ? new Color(1f, .9f, .45f) : new Color(.74f, .62f, 1f);
            _spark.endColor = fairy ? new Color(1f, .7f, .9f) : new Color(.5f, .85f, 1f);
            _spark.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _spark.receiveShadows = false;
            // Hidden until Effects turns it on for a bolt or a tether.
            _spark.enabled = false;
        }

        /// <summary>
        /// Registers the model's renderers with the enemy's EnemyHealth so the game's hit effect
        /// drives them. Each renderer gets its own material clone, which is also recorded for Flash
        /// and OnDestroy.
        /// </summary>
        private void HandToHealth(EnemyParent parent, List<MeshRenderer> renderers)
        {
            EnemyHealth health = parent != null
                ? parent.GetComponentInChildren<EnemyHealth>(true) : null;
            if (health == null)
            {
                return;
            }
            if (health.renderers == null)
            {
                // An enemy with no renderer list gets an empty one, so the Add calls below have a
                // list to fill.
                health.renderers = new List<MeshRenderer>();
            }
            foreach (MeshRenderer renderer in renderers)
            {
                health.renderers.Add(renderer);
                Material material = renderer.material;          // instantiates this renderer's clone
                // Recorded so the clone is destroyed with the model and tinted by Flash.
                _materials.Add(material);
                if (material.HasProperty("_ColorOverlay"))      // the game's own hit tint
                {
                    material.SetColor("_ColorOverlay", Color.red);
                }
                health.instancedMaterials.Add(material);
            }
        }

        // Restarts the grow-in.
        internal void Burst() { _pop = 0f; }

        // Starts the toss: head flung up, fore-legs off the ground.
        internal void Toss() { _tossAt = Time.time; }

        // Twins' grab reach: a ring on the ground, dim while closing in, bright red through the reach.
        private void ReachRing()
        {
            if (_kind != MonsterKind.Twins)
            {
                return;
            }

            // Only called from LateUpdate after its null checks, so _brain is set here.
            MonsterAnim anim = _brain.Anim;
            // Outside the lure, rush and reach states, or once dead, the ring is hidden but kept
            // for next time.
            if (_brain.Dead || (anim != MonsterAnim.TwinsLure && anim != MonsterAnim.TwinsRush
                && anim != MonsterAnim.TwinsReach))
            {
                if (_ring != null)
                {
                    _ring.enabled = false;
                }
                return;
            }
            // Made lazily on first use and then reused.
            if (_ring == null)
            {
                _ring = new GameObject("Twins grab range").AddComponent<LineRenderer>();
                _ring.transform.SetParent(transform, false);
                _ring.useWorldSpace = true;
                _ring.loop = true;
                // 48 points with loop on close the circle.
                _ring.positionCount = 48;
                _ring.sharedMaterial = MonsterFx.Additive();
                _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _ring.receiveShadows = false;
            }
            bool struck = anim == MonsterAnim.TwinsReach;
            // During the reach the alpha pulses between 0.7 and 1.0 at 18 rad/s; before that it
            // holds a steady 0.4.
            Color colour = struck
                ? new Color(1f, .25f, .2f, .85f + .15f * Mathf.Sin(Time.time * 18f))
                : new Color(1f, .55f, .3f, .4f);
            _ring.startColor = _ring.endColor = colour;
            _ring.startWidth = _ring.endWidth = struck ? .06f : .035f;
            _ring.enabled = true;
            // Lifted 0.04 above the ground anchor, with the ring lying flat at radius 1.5 around
            // it.
            Vector3 at = transform.position + Vector3.up * .04f;
            for (int i = 0; i < 48; i++)
            {
                float theta = i / 48f * Mathf.PI * 2f;
                _ring.SetPosition(i, at + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * 1.5f);
            }
        }

        /// <summary>
        /// Falls back from the average of the eye glows, to the head pivot, to 0.8 of the height
        /// above the ground anchor, depending on what the rig produced.
        /// </summary>
        internal Vector3 EyePoint
        {
            get
            {
                // between the eye glows …
                if (_built && _eyeOrbs.Count > 0)
                {
                    Vector3 sum = Vector3.zero;
                    int n = 0;
                    foreach (Transform orb in _eyeOrbs)
                    {
                        // Destroyed orbs are skipped, so the average uses only the eyes that still
                        // exist.
                        if (orb != null)
                        {
                            sum += orb.position;
                            n++;
                        }
                    }
                    if (n > 0)
                    {
                        return sum / n;
                    }
                }
                // … else at the head pivot
                if (_built && _head != null && _head.T != null)
                {
                    return _head.T.position;
                }
                return transform.position + Vector3.up * (_height * .8f);
            }
        }
        /// <summary>
        /// Starts a hit: full flash weight, the flinch clock and a random flinch side, then records
        /// the colours that TickFlash will tint and later restore.
        /// </summary>
        internal void Flash()
        {
            _flash = 1f;
            _hitAt = Time.time;
            _hitSide = UnityEngine.Random.value < .5f ? -1f : 1f;

            // A second hit while the first is still fading would otherwise record the already
            // reddened colour as the original.
            if (_tints.Count > 0)
            {
                return;                                        // restored once, to the true colour
            }
            foreach (Material material in _materials)
            {
                if (material == null)
                {
                    continue;
                }
                // A material is recorded under _Color when it has one, otherwise under _BaseColor;
                // a material with neither is not tinted.
                if (material.HasProperty("_Color"))
                {
                    _tints.Add((material, "_Color", material.GetColor("_Color")));
                }
                else if (material.HasProperty("_BaseColor"))
                {
                    _tints.Add((material, "_BaseColor", material.GetColor("_BaseColor")));
                }
            }
        }

        /// <summary>
        /// Fades the flash at 4 per second (a quarter second from 1) and blends each colour toward
        /// red by 85% of the weight; at 0.5 the weight is 0.425. The last pass writes the originals
        /// back exactly, and only then is the list cleared.
        /// </summary>
        private void TickFlash()
        {
            if (_tints.Count == 0)
            {
                return;
            }
            _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 4f);
            Color flash = new Color(1f, .15f, .12f);
            foreach ((Material material, string property, Color original) in _tints)
            {
                if (material != null)
                {
                    material.SetColor(property, Color.Lerp(original, flash, _flash * .85f));
                }
            }
            if (_flash <= 0f)
            {
                _tints.Clear();
            }
        }

        // Footsteps while moving, and now and then a call: more often while hunting.
        private void Sounds(float speed)
        {
            // Dead monsters make no footsteps and no calls.
            if (_brain.Dead)
            {
                return;
            }

            Vector3 mouth = transform.position + Vector3.up * .3f;
            float step;
            MonsterAudio.Cue cue;
            float level;
            float pitch = 1f;
            // Each kind sets a step rate in cycles per second, a cue, a volume and a pitch.
            // Default example: speed 2 gives clamp(3.6, 2, 6) = 3.6 steps per second, and a gorgon
            // at speed 3 gives clamp(0.99, 0.85, 1.7) = 0.99.
            switch (_kind)
            {
                case MonsterKind.Pig:
                    // An Extra of 100 or more marks a landed pig, the same test AnimatePig uses; a
                    // landed pig falls through to the ordinary footsteps.
                    if (_brain.Extra < 100f)                   // airborne: wingbeats
                    {
                        step = 3.5f;
                        cue = MonsterAudio.Cue.Flap;
                        level = .22f;
                        pitch = 1.2f;
                        break;
                    }
                    goto default;
                case MonsterKind.Witch:
                    step = speed > .4f ? .7f : 0f;             // cloak rustle
                    cue = MonsterAudio.Cue.Whoosh;
                    level = .3f;
                    break;
                case MonsterKind.Basilisk:
                    step = speed > .3f ? 1.3f : 0f;
                    cue = MonsterAudio.Cue.Slither;
                    level = .2f;
                    break;
                case MonsterKind.Gorgon:
                    step = speed > .3f ? Mathf.Clamp(speed * .33f, .85f, 1.7f) : 0f;
                    cue = MonsterAudio.Cue.Gait;
                    level = .8f;
                    pitch = speed > 4.5f ? 1f : .88f;
                    break;
                case MonsterKind.Naga:
                    step = speed > .3f ? 1.5f : 0f;
                    cue = MonsterAudio.Cue.Slither;
                    level = .35f;
                    pitch = .8f;
                    break;
                case MonsterKind.Fairy:
                    // The fairy's drone runs at 0.5 whether she moves or not.
                    step = .5f;                                // the ever-present wingbeat drone
                    cue = MonsterAudio.Cue.FairyFlight;
                    level = .45f;
                    break;
                case MonsterKind.Twins:
                    step = speed > .3f
                        ? Mathf.Clamp(speed * 1.3f, 1.6f, 4.5f) : 0f;
                    cue = MonsterAudio.Cue.TwinsStep;
                    level = .55f;
                    break;
                default:
                    step = speed > .3f ? Mathf.Clamp(speed * 1.8f, 2f, 6f) : 0f;
                    cue = MonsterAudio.Cue.Step;
                    level = .3f;
                    break;
            }

            // When still, the clock is reset, so the first step after stopping comes a full cycle
            // later instead of at once.
            if (step > 0f)
            {
                _stepClock += Time.deltaTime * step;
                if (_stepClock >= 1f)
                {
                    _stepClock -= 1f;
                    // Each step gets a random ±6% pitch so repeats do not sound identical.
                    MonsterAudio.Play(cue, mouth, level, pitch * UnityEngine.Random.Range(.94f, 1.06f));
                }
            }
            else
            {
                _stepClock = 0f;
            }

            // The call: hunting monsters voice what's coming; the idle ones grunt rarely.
            PlayerAvatar hero = PlayerController.instance != null
                ? PlayerController.instance.playerAvatarScript : null;
            // Any non-zero target id counts as hunting.
            bool hunting = _brain.TargetId != 0;
            if (hunting && !_wasHunting)
            {
                _callAt = 0f;                                  // first call happens promptly
            }
            _wasHunting = hunting;
            // With no local player there are no calls and the timer is left as it is.
            if (hero == null || Time.time < _callAt)
            {
                return;
            }
            // The next call time is set before the distance check, so a monster out of earshot
            // still waits a full interval before trying again.
            _callAt = Time.time + (hunting ? UnityEngine.Random.Range(3f, 5.5f) : UnityEngine.Random.Range(6f, 11f));
            // Calls carry 18 units while hunting and 14 otherwise.
            if (Vector3.Distance(hero.transform.position, transform.position) > (hunting ? 18f : 14f))
            {
                return;
            }
            if (!hunting)
            {
                switch (_kind)
                {
                    case MonsterKind.Pig:
                        MonsterAudio.Play(MonsterAudio.Cue.Oink, mouth, .6f, 1f);
                        break;
                    case MonsterKind.Witch:
                        MonsterAudio.Play(MonsterAudio.Cue.Whoosh, mouth, .35f, .8f);
                        break;
                    case MonsterKind.Basilisk:
                        MonsterAudio.Play(MonsterAudio.Cue.Hiss, mouth, .25f, 1.25f);
                        break;
                    case MonsterKind.Gorgon:
                        MonsterAudio.Play(MonsterAudio.Cue.Snort, mouth, .45f,
                            UnityEngine.Random.Range(.9f, 1.05f));
                        break;
                    case MonsterKind.Naga:
                        MonsterAudio.Play(MonsterAudio.Cue.Slither, mouth, .4f, .7f);
                        break;
                    case MonsterKind.Fairy:
                        MonsterAudio.Play(MonsterAudio.Cue.Giggle, mouth, .2f, 1f);
                        break;
                    case MonsterKind.Twins:
                        MonsterAudio.Play(MonsterAudio.Cue.Giggle, mouth, .3f, 1.1f);
                        break;
                }
                return;
            }
            switch (_kind)
            {
                case MonsterKind.Pig:
                    MonsterAudio.Play(MonsterAudio.Cue.Oink, mouth, .8f, 1.2f);
                    break;
                case MonsterKind.Witch:
                    WitchBrain witch = _brain as WitchBrain;
                    // A witch first asks her brain for a laugh; the whoosh plays only when the
                    // brain is not a WitchBrain or TryLaugh returns false.
                    if (witch == null || !witch.TryLaugh(.55f))
                    {
                        MonsterAudio.Play(MonsterAudio.Cue.Whoosh, mouth, .5f, .7f);
                    }
                    break;
                case MonsterKind.Basilisk:
                    MonsterAudio.Play(MonsterAudio.Cue.Hiss, mouth, .5f, .9f);
                    break;
                case MonsterKind.Gorgon:
                    MonsterAudio.Play(MonsterAudio.Cue.Moo, mouth, .8f,
                        UnityEngine.Random.Range(.85f, .95f));
                    break;
                case MonsterKind.Naga:
                    MonsterAudio.Play(MonsterAudio.Cue.Chitter, mouth, .75f, .9f);
                    break;
                case MonsterKind.Fairy:
                    MonsterAudio.Play(MonsterAudio.Cue.Giggle, mouth, .3f, .9f);     // hunt giggle
                    break;
                case MonsterKind.Twins:
                    MonsterAudio.Play(MonsterAudio.Cue.Giggle, mouth, .55f, .8f);
                    break;
            }
        }

        // Where a cast's light begins: between the witch's hands for a bolt, her right hand
        // for fire, else the monster's chest.
        internal Vector3 CastPoint
        {
            get
            {
                if (_built && _kind == MonsterKind.Witch && _handL != null && _handR != null)
                {
                    // Lightning is checked before fire. Both values are from the last Animate, so
                    // the point follows the spell that was showing last frame.
                    if (_volt > 0.01f)
                    {
                        return (_handL.position + _handR.position) * 0.5f;
                    }
                    if (_fire > 0.01f)
                    {
                        return _handR.position;
                    }
                }
                return transform.position + Vector3.up * (_height * 0.6f);
            }
        }

        private void LateUpdate()
        {
            // Nothing moves until the model is built and both the body and the brain were found.
            if (!_built || _body == null || _brain == null)
            {
                return;
            }

            // Grounded by the lowest attached collider (the body's rotation is locked; feet and
            // tail hang off the capsule), never the pivot itself, or a legless crawler would
            // stand spawned into the floor.
            float bottom = _body.position.y;
            foreach (Collider collider in _colliders)
            {
                if (collider != null && collider.enabled && !collider.isTrigger)
                {
                    bottom = Mathf.Min(bottom, collider.bounds.min.y);
                }
            }
            Vector3 anchor = new Vector3(_body.position.x, bottom, _body.position.z);
            // Only yaw is copied, so physics pitch and roll never tip the model; tilt comes from
            // _tilt alone.
            float yaw = _body.rotation.eulerAngles.y;
            transform.SetPositionAndRotation(anchor, Quaternion.Euler(0f, yaw, 0f));
            // Horizontal speed only; the time step is floored at 0.001 to avoid dividing by zero.
            // Example: 0.05 units in 0.02 s is 2.5 per second.
            float speed = Vector3.Distance(Flat(anchor), Flat(_lastPos)) / Mathf.Max(Time.deltaTime, .001f);
            _lastPos = anchor;

            // Banking and gait, from the AI's own movement.
            float rate = Mathf.Clamp(Mathf.DeltaAngle(_lastYaw, yaw) / Mathf.Max(Time.deltaTime, .001f), -240f, 240f);
            _lastYaw = yaw;
            // Frame-rate-independent smoothing with a time constant of about a sixth of a second.
            _turn = Mathf.Lerp(_turn, rate, 1f - Mathf.Exp(-6f * Time.deltaTime));
            // The phase runs at 2 rad/s when still, rising to 9 at speed 4 or faster; speed 2
            // gives 5.5.
            _phase += Time.deltaTime * Mathf.Lerp(2f, 9f, Mathf.Clamp01(speed / 4f));

            // A pig's size comes from the last two digits of Extra, rounded; every other kind
            // stays at unit scale.
            float scale = _kind == MonsterKind.Pig ? MonsterRules.PigScale(Mathf.RoundToInt(_brain.Extra % 100f)) : 1f;

            // Spawn: grows in.
            _pop = Mathf.MoveTowards(_pop, 1f, Time.deltaTime * 4f);
            float flinch = MonsterAnimRules.Flinch(Time.time - _hitAt);
            // The grow-in starts at 85% size and reaches full over 0.25 s; a flinch shrinks the
            // monster by up to 6%.
            transform.localScale = Vector3.one * scale * Mathf.Lerp(.85f, 1f, _pop) * (1f - .06f * flinch);

            // Animate goes first because ChargeDread reads the _stunned and _phase it updates this
            // frame; Effects and Stars run inside Animate.
            Animate(speed);
            ChargeDread();
            GoldenNose();
            TickFlash();
            Sounds(speed);
            ReachRing();
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // Darkens and tightens the local player's view while a Gorgon or the Twins come for them.
        private void ChargeDread()
        {
            // Only a living gorgon or twins with a target can darken the screen.
            if (_brain.Dead || _brain.TargetId == 0
                || (_kind != MonsterKind.Gorgon && _kind != MonsterKind.Twins))
            {
                return;
            }
            PlayerAvatar hero = PlayerController.instance != null
                ? PlayerController.instance.playerAvatarScript : null;
            // Acts only when the target's photon view id is the local player's and that player is
            // not disabled, so other players' screens are untouched.
            if (hero == null || hero.photonView == null || hero.photonView.ViewID != _brain.TargetId
                || hero.isDisabled)
            {
                return;
            }
            MonsterAnim anim = _brain.Anim;
            bool gorgon = _kind == MonsterKind.Gorgon;
            bool charge = gorgon ? (anim == MonsterAnim.Charge || anim == MonsterAnim.Daze)
                : (anim == MonsterAnim.TwinsRush || anim == MonsterAnim.TwinsReach || anim == MonsterAnim.TwinsLure);
            // The gorgon dreads through its charge and daze and the twins through lure, rush and
            // reach, but neither while stunned.
            if (!charge || _stunned)
            {
                return;
            }
            try
            {
                PostProcessing post = PostProcessing.Instance;
                float now = Time.time;
                if (gorgon)
                {
                    bool moving = anim == MonsterAnim.Charge;
                    // Overrides are reapplied every frame with this object as owner, so the effect
                    // continues only while these frames keep coming.
                    post?.VignetteOverride(new Color(.32f, .03f, .02f),
                        moving ? .55f : .4f, .9f, 4f, 1.2f, .1f, gameObject, 999);
                    post?.ContrastOverride(moving ? 18f : 10f, 4f, 1.2f, .1f, gameObject, 999);
                    post?.SaturationOverride(-8f, 4f, 1.2f, .1f, gameObject, 999);
                    CameraZoom.Instance?.OverrideZoomSet(moving ? 58f : 64f, .1f, 2.5f, 1.2f, gameObject, 140);
                    // a jolt on each pounding stride
                    float tremor = Mathf.Pow(Mathf.Abs(Mathf.Sin(_phase * 3f)), 8f);
                    if (moving && tremor > .5f)
                    {
                        GameDirector.instance?.CameraImpact?.Shake(4f * Time.deltaTime, .08f);
                    }
                }
                else
                {
                    // Rush and reach count as lunging and get a stronger vignette, more
                    // desaturation and a shake; the lure stays milder.
                    bool lunging = anim != MonsterAnim.TwinsLure;
                    post?.VignetteOverride(new Color(.24f, .1f, .3f),
                        lunging ? .45f : .33f, .7f, 2f, 1f, .1f, gameObject, 999);
                    post?.SaturationOverride(lunging ? -45f : -30f, 2f, 1f, .1f, gameObject, 999);
                    // The zoom drifts between 68 and 80 at 1.7 rad/s.
                    CameraZoom.Instance?.OverrideZoomSet(74f + Mathf.Sin(now * 1.7f) * 6f, .1f,
                        1.5f, 1f, gameObject, 140);
                    if (lunging)
                    {
                        GameDirector.instance?.CameraShake?.Shake(6f * Time.deltaTime, .5f);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_dreadFailed)
                {
                    _dreadFailed = true;
                    Plugin.Log.LogWarning("[Monsters] Charge screen effect failed: " + ex.Message);
                }
            }
        }

        // ---- animation ----------------------------------------------------

        // Smoothstep.
        private static float Smooth(float u)
        {
            // Clamped first, so any input maps into 0–1; for example u = 0.25 gives 0.0625 × 2.5 =
            // 0.15625.
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }
        /// <summary>
        /// Unclamped, so a weight past 1 overshoots; for example Mix(−90, −42, 1.2) is −32.4.
        /// </summary>
        private static float Mix(float a, float b, float w) { return Mathf.LerpUnclamped(a, b, w); }

        /// <summary>
        /// One animated group: T is its transform, Rest its rig-time local rotation, Target this
        /// frame's offset applied after Rest, and K the slerp rate. Each frame the rotation moves 1
        /// − e^(−K·dt) of the way toward Rest × Target.
        /// </summary>
        private sealed class Joint
        {
            public Transform T;
            public Quaternion Rest;
            public Quaternion Target = Quaternion.identity;
            /// <summary>
            /// The default rate; at 60 fps, K 16 covers about 23% of the remaining turn each frame.
            /// </summary>
            public float K = 16f;
        }

        /// <summary>
        /// Returns null for parts the art does not have; Rot and Add both ignore null, so a missing
        /// part just goes unanimated.
        /// </summary>
        private Joint J(string name)
            => _joints.TryGetValue(name, out Joint j) ? j : null;

        /// <summary>
        /// Replaces the joint's target and rate outright; the animate methods use this to set the
        /// base pose.
        /// </summary>
        private static void Rot(Joint j, float x, float y, float z, float k = 16f)
        {
            if (j != null)
            {
                j.Target = Quaternion.Euler(x, y, z);
                j.K = k;
            }
        }

        private static void Rot(Joint j, Quaternion target, float k)
        {
            if (j != null)
            {
                j.Target = target;
                j.K = k;
            }
        }

        /// <summary>
        /// Layers an extra rotation on whatever target is already set, and only ever raises the
        /// rate, so overlays like the stun wobble, struggle and flinch add motion without slowing a
        /// faster joint. k 0 keeps the current rate.
        /// </summary>
        private static void Add(Joint j, float x, float y, float z, float k = 0f)
        {
            if (j == null)
            {
                return;
            }
            j.Target = Quaternion.Euler(x, y, z) * j.Target;
            if (k > j.K) j.K = k;
        }

        /// <summary>
        /// Runs once per LateUpdate. It works out stun, hold and the shown animation, clears all
        /// outputs, lets the kind's method set targets, layers banking, stun, struggle and flinch
        /// on top, then moves joints and model toward their targets and updates effects and stars.
        /// </summary>
        private void Animate(float speed)
        {
            float dt = Time.deltaTime;
            float t = Time.time;
            float st = _brain.StateTime;
            MonsterPose pose = _brain.Pose;
            // A stun counts whether the brain shows it as a pose or the game's enemy reports it.
            bool stunned = pose == MonsterPose.Stunned
                || (_brain.Enemy != null && _brain.Enemy.IsStunned());
            bool held = _brain.Held;
            // The rule can suppress the attack animation; when it does, the kind's method sees
            // None and plays its idle.
            MonsterAnim anim = MonsterAnimRules.AttackAnimShown(_brain.Dead, stunned, held) ? _brain.Anim : MonsterAnim.None;
            // 0 when still, 1 at speed 3 or faster; the gaits scale their swing by it.
            float move = Mathf.Clamp01(speed / 3f);
            _move = move;
            _stunned = stunned;
            _held = Mathf.MoveTowards(_held, MonsterAnimRules.Struggle(_brain.Dead, stunned, held), dt * 5f);
            // Only the first frame of a stun resets the flinch clock, so a long stun flinches
            // once.
            if (stunned && !_wasStunned)
            {
                _hitAt = t;                       // a fresh daze flinches once
                _hitSide = UnityEngine.Random.value < .5f ? -1f : 1f;
            }
            _wasStunned = stunned;

            // Keeps the previous animation and the change time so the next move can blend out of
            // it.
            if (anim != _anim)
            {
                _animWas = _anim;
                _anim = anim;
                _animAt = t;
            }
            // After a stun, a hold or death there is nothing to ease out of, so no ease-out plays
            // when the animation resumes.
            if (stunned || held || _brain.Dead)
            {
                _animWas = MonsterAnim.None;
            }

            // Every target is cleared each frame, so any joint that the current animation does not
            // set drifts back to rest.
            foreach (Joint joint in _all)
            {
                joint.Target = Quaternion.identity;
                joint.K = 16f;
            }
            _tilt = Quaternion.identity;
            _shift = Vector3.zero;
            _eye = 0f;
            _fire = 0f;
            _volt = 0f;
            _lightPower = 0f;
            // All per-frame outputs start from zero, so a glow, a fire or a tether lasts only for
            // the frames that set it again.
            _tethered = false;

            switch (_kind)
            {
                case MonsterKind.Pig: AnimatePig(anim, pose, t, st, move); break;
                case MonsterKind.Witch: AnimateWitch(anim, t, st, move, stunned); break;
                case MonsterKind.Basilisk: AnimateBasilisk(anim, pose, t, st, stunned); break;
                case MonsterKind.Gorgon: AnimateGorgon(anim, t, st, move, stunned); break;
                case MonsterKind.Naga: AnimateNaga(anim, t, st, move, stunned); break;
                case MonsterKind.Fairy: AnimateFairy(anim, pose, t, st, move, stunned); break;
                case MonsterKind.Twins: AnimateTwins(anim, t, st, move, stunned); break;
            }

            // Airborne kinds bank into their own turns.
            if (!stunned && !_brain.Dead
                && MonsterAnimRules.Gait(_kind, _brain.Extra >= 100f) == MonsterGait.Fly)
            {
                _tilt = Quaternion.Euler(0f, 0f, Mathf.Clamp(-_turn * .12f, -18f, 18f)) * _tilt;
            }

            // The stun wobble rolls both the model and the head on top of whatever the kind's
            // method set.
            if (stunned)
            {
                _tilt = Quaternion.Euler(Mathf.Sin(t * 9f) * 6f, 0f, Mathf.Sin(t * 7f) * 10f) * _tilt;
                Add(_head, Mathf.Cos(t * 3.1f) * 8f, 0f, Mathf.Sin(t * 3.1f) * 12f, 0f);
                // The twins roll their heads out of step with each other.
                Add(_twins[0], Mathf.Cos(t * 3.1f) * 8f, 0f, Mathf.Sin(t * 3.1f) * 12f, 0f);
                Add(_twins[5], Mathf.Cos(t * 3.1f + 1.3f) * 8f, 0f, Mathf.Sin(t * 3.1f + 1.3f) * 12f, 0f);
            }

            // Held: struggle in the grip.
            if (_held > .01f) Struggle(_held, t);

            // Struck: flinch.
            float flinch = MonsterAnimRules.Flinch(t - _hitAt);
            // The flinch weight comes from the time since _hitAt; once it falls to 0.01 or below,
            // Flinch is skipped.
            if (flinch > .01f) Flinch(flinch);

            foreach (Joint joint in _all)
            {
                // Each joint eases toward Rest × Target at its own K, so fast moves snap and idles
                // drift.
                joint.T.localRotation = Quaternion.Slerp(joint.T.localRotation,
                    joint.Rest * joint.Target, 1f - Mathf.Exp(-joint.K * dt));
            }
            // Tilt and position share a fixed rate of 12, which keeps sudden tilt and shift
            // changes from jumping.
            float keep = 1f - Mathf.Exp(-12f * dt);
            _model.localRotation = Quaternion.Slerp(_model.localRotation, _tilt, keep);
            _model.localPosition = Vector3.Lerp(_model.localPosition,
                _basePos + _shift + Vector3.up * _floorLift, keep);
            // The lift changed here is used in the next frame's position easing.
            GuardFloor(dt);

            // Effects reads the eye, fire, volt, tether and light values set in this frame.
            Effects(t);
            Stars(t);
        }

        // Serpents only: when the head sinks toward the floor below it, the model lifts a little
        // until the head clears it again.
        private void GuardFloor(float dt)
        {
            // Serpents have no feet to keep the head clear of the floor, so only they get the
            // lift; every other kind has it cleared.
            if (!(_kind == MonsterKind.Basilisk || _kind == MonsterKind.Naga) || _head == null)
            {
                _floorLift = 0f;                  // other bodies ride their own feet
                return;
            }
            // Without a hit, the floor is taken as this transform's ground height.
            float surface = transform.position.y;
            // The ray starts 0.5 above the head and reaches 0.7 below it, ignoring triggers and
            // anything under the monster's own root.
            if (Physics.Raycast(_head.T.position + Vector3.up * .5f, Vector3.down, out RaycastHit hit,
                1.2f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                && !hit.collider.transform.IsChildOf(_brain.transform.root))
            {
                surface = Mathf.Max(surface, hit.point.y);
            }
            float gap = _head.T.position.y - surface;
            // A dead band between 0.07 and 0.13 keeps the lift from hunting. Below it, the lift
            // rises by the smaller of the shortfall and 1.5·dt, up to 0.3; above it, the lift
            // eases off at 0.3 per second. Example: gap 0.02 with dt 0.016 adds min(0.05, 0.024) =
            // 0.024.
            if (gap < .07f)
            {
                _floorLift = Mathf.Min(.3f, _floorLift + Mathf.Min(.07f - gap, dt * 1.5f));
            }
            else if (gap > .13f)
            {
                _floorLift = Mathf.MoveTowards(_floorLift, 0f, dt * .3f);
            }
        }

        // ---- stars --------------------------------------------------------

        // Stars spin above a stunned monster, except while it is dead or held.
        private void Stars(float t)
        {
            // Reads the _stunned set earlier in this frame's Animate.
            if (!(_stunned && !_brain.Dead && !_brain.Held))
            {
                if (_stars != null && _stars.gameObject.activeSelf)
                {
                    _stars.gameObject.SetActive(false);
                }
                return;
            }
            // Built on the first stun and kept after that.
            if (_stars == null)
            {
                BuildStars();
            }
            if (!_stars.gameObject.activeSelf)
            {
                _stars.gameObject.SetActive(true);
            }
            // The stars circle the head when there is one; otherwise they sit at 0.9 of the
            // height.
            Vector3 at = _head != null ? _head.T.position : transform.position + Vector3.up * _height * .9f;
            if (_kind == MonsterKind.Twins && _twins[0] != null && _twins[5] != null)
            {
                at = (_twins[0].T.position + _twins[5].T.position) * .5f;     // between the two heads
            }
            // The orbit radius is 18% of the height, held between 0.14 and 0.4: height 1 gives
            // 0.18 and height 3 gives 0.4.
            float orbit = Mathf.Clamp(_height * .18f, .14f, .4f);
            _stars.position = at + Vector3.up * (orbit * 1.3f + .12f);
            Transform view = Camera.main != null ? Camera.main.transform : null;
            for (int i = 0; i < _starList.Count; i++)
            {
                // Stars are spaced evenly around the orbit and spin at 3.2 rad/s, each bobbing
                // 0.12 of the radius on its own phase.
                float theta = t * 3.2f + i * Mathf.PI * 2f / _starList.Count;
                Transform star = _starList[i];
                star.position = _stars.position + new Vector3(
                    Mathf.Cos(theta), Mathf.Sin(t * 4f + i) * .12f, Mathf.Sin(theta)) * orbit;
                if (view != null)
                {
                    // Each star faces the main camera and spins in its own plane; with no camera,
                    // its rotation is left as it was.
                    star.rotation = Quaternion.LookRotation(star.position - view.position)
                        * Quaternion.Euler(0f, 0f, t * 140f + i * 40f);
                }
                // Size pulses between 70% and 100% of 0.45 times the orbit.
                star.localScale = Vector3.one * (orbit * .45f * (.85f + .15f * Mathf.Sin(t * 9f + i * 2f)));
            }
        }

        // One five-pointed star mesh, shared by three stars.
        private void BuildStars()
        {
            // Parented to this transform so the stars go away with the monster.
            _stars = new GameObject("Stun stars").transform;
            _stars.SetParent(transform, false);
            Mesh mesh = new Mesh { name = "IHM stun star" };
            // A centre vertex followed by ten rim points that start at the top (π/2) and alternate
            // between radius 0.5 for points and 0.21 for notches.
            List<Vector3> vertices = new List<Vector3> { Vector3.zero };
            for (int i = 0; i < 10; i++)
            {
                float theta = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float radius = i % 2 == 0 ? .5f : .21f;
                vertices.Add(new Vector3(Mathf.Cos(theta) * radius, Mathf.Sin(theta) * radius, 0f));
            }
            List<int> indices = new List<int>();
            // A fan of ten triangles from the centre, with the last one wrapping from rim point 10
            // back to 1.
            for (int i = 0; i < 10; i++)
            {
                int a = 1 + i;
                int b = 1 + (i + 1) % 10;
                indices.AddRange(new[] { 0, a, b, 0, b, a });   // both sides, for the one-sided add shader
            }
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            // Stored for OnDestroy, like the material below.
            _meshes.Add(mesh);
            Material material = new Material(MonsterFx.Additive())
            {
                name = "IHM stun star",
                color = new Color(1f, .86f, .25f, .95f)
            };
            _materials.Add(material);
            for (int i = 0; i < 3; i++)
            {
                GameObject fleck = new GameObject("Star " + i);
                fleck.transform.SetParent(_stars, false);
                fleck.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer rendering = fleck.AddComponent<MeshRenderer>();
                rendering.sharedMaterial = material;
                rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rendering.receiveShadows = false;
                _starList.Add(fleck.transform);
            }
            // Hidden until Stars shows it.
            _stars.gameObject.SetActive(false);
        }

        // Held: thrashing in the grip.
        private void Struggle(float w, float t)
        {
            // Every motion is scaled by the struggle weight w, so it fades in and out with _held.
            _tilt = Quaternion.Euler(Mathf.Sin(t * 13f) * 9f * w, Mathf.Sin(t * 8.3f) * 10f * w,
                Mathf.Sin(t * 16.7f) * 11f * w) * _tilt;
            _shift += new Vector3(Mathf.Sin(t * 21f) * .02f, Mathf.Abs(Mathf.Sin(t * 10f)) * .02f, 0f) * w;
            Add(_head, Mathf.Sin(t * 19f) * 12f * w, Mathf.Sin(t * 11f) * 18f * w, 0f, 30f);
            // Wings flutter fast at 47 rad/s, mirrored by side, with the right wing 1.1 rad out of
            // phase.
            foreach ((Joint j, bool left) in _wings)
            {
                Add(j, 0f, 0f, (left ? 1f : -1f) * Mathf.Sin(t * 47f + (left ? 0f : 1.1f)) * 24f * w, 80f);
            }
            foreach ((Joint j, bool left, bool front) in _legs)
            {
                // Legs on one diagonal move together while the other diagonal moves opposite.
                Add(j, Mathf.Sin(t * 24f + ((front ^ left) ? 0f : Mathf.PI)) * 40f * w, 0f, 0f, 40f);
            }
            switch (_kind)
            {
                case MonsterKind.Witch:
                case MonsterKind.Fairy:
                    // Both arms lift and flail in opposite phase while splaying outward.
                    Add(_armL, -55f * w + Mathf.Sin(t * 18f) * 45f * w, 0f, -25f * w, 30f);
                    Add(_armR, -55f * w - Mathf.Sin(t * 18f) * 45f * w, 0f, 25f * w, 30f);
                    break;
                case MonsterKind.Basilisk:
                    for (int i = 0; i < _tail.Length; i++)
                    {
                        if (i != BasiliskRoot)                         // the joint carrying the head stays put
                        {
                            Add(_tail[i], Mathf.Sin(t * 7f - i * .5f) * 4f * w, Mathf.Sin(t * 9f) * 3f * w, 0f, 0f);
                        }
                    }
                    Add(_jaw, (8f + 8f * Mathf.Sin(t * 23f)) * w, 0f, 0f, 30f);
                    break;
                case MonsterKind.Gorgon:
                    Add(_jaw, (14f + 8f * Mathf.Sin(t * 17f)) * w, 0f, 0f, 30f);
                    break;
                case MonsterKind.Naga:
                    for (int i = 0; i < 4; i++)
                    {
                        // Slots 0–1 splay one way and 2–3 the other, each arm on its own phase.
                        float side = i < 2 ? 1f : -1f;
                        Add(_nagaArms[i], -60f * w + Mathf.Sin(t * 15f + i * 1.7f) * 32f * w, 0f,
                            side * 18f * w, 30f);
                    }
                    for (int i = 0; i < _tail.Length; i++)
                    {
                        // The whole tail whips with a wave travelling down it.
                        Add(_tail[i], 0f, Mathf.Sin(t * 11f - i * .6f) * 12f * w, 0f, 20f);
                    }
                    break;
                case MonsterKind.Twins:
                    for (int side = 0; side < 2; side++)
                    {
                        int o = side * 5;
                        float swing = Mathf.Sin(t * 20f + side * Mathf.PI) * 38f * w;
                        Add(_twins[o], -10f * w, Mathf.Sin(t * 13f + side * 2f) * 20f * w, 0f, 24f);   // heads flop
                        Add(_twins[o + 2], -100f * w + Mathf.Sin(t * 18f + side * Mathf.PI) * 40f * w, 0f, 0f, 30f);
                        // Each half's two feet kick opposite each other, and the halves are a half
                        // cycle apart.
                        Add(_twins[o + 3], swing, 0f, 0f, 40f);
                        Add(_twins[o + 4], -swing, 0f, 0f, 40f);
                    }
                    break;
            }
        }

        // A struck monster recoils away from the hit.
        private void Flinch(float f)
        {
            // The body pitches back 13° and rolls 8° toward _hitSide at full weight, while
            // shifting back by 0.07.
            _tilt = Quaternion.Euler(-13f * f, 0f, _hitSide * 8f * f) * _tilt;
            _shift += Vector3.back * (.07f * f);
            Add(_head, -20f * f, _hitSide * 14f * f, 0f, 45f);
            foreach ((Joint j, bool left) in _wings)
            {
                // Wings snap inward against their side at full flinch.
                Add(j, 0f, 0f, (left ? -1f : 1f) * 30f * f, 80f);
            }
            switch (_kind)
            {
                case MonsterKind.Pig:
                case MonsterKind.Gorgon:
                    foreach ((Joint j, bool left, bool front) in _legs)
                    {
                        // Front legs tuck back and hind legs kick out.
                        Add(j, (front ? -16f : 12f) * f, 0f, 0f, 40f);
                    }
                    Add(_jaw, 16f * f, 0f, 0f, 40f);
                    break;
                case MonsterKind.Witch:
                case MonsterKind.Fairy:
                    Add(_armL, -35f * f, 0f, -20f * f, 40f);
                    Add(_armR, -35f * f, 0f, 20f * f, 40f);
                    break;
                case MonsterKind.Basilisk:
                    for (int i = 0; i < 6 && i < _tail.Length; i++)   // the neck side of the chain
                    {
                        // The first six links are the head-side branch of the basilisk's chain.
                        Add(_tail[i], -7f * f, _hitSide * 5f * f, 0f, 40f);
                    }
                    Add(_jaw, 28f * f, 0f, 0f, 40f);
                    break;
                case MonsterKind.Naga:
                    for (int i = 0; i < 4; i++)
                    {
                        Add(_nagaArms[i], -38f * f, (i < 2 ? 1f : -1f) * 24f * f, 0f, 40f);
                    }
                    // Only the last four tail links kick, toward the hit side.
                    for (int i = System.Math.Max(0, _tail.Length - 4); i < _tail.Length; i++)
                    {
                        Add(_tail[i], 0f, _hitSide * 12f * f, 0f, 30f);
                    }
                    break;
                case MonsterKind.Twins:
                    for (int side = 0; side < 2; side++)
                    {
                        Add(_twins[side * 5], -22f * f, _hitSide * 10f * f, 0f, 40f);
                        Add(_twins[side * 5 + 2], -30f * f, 0f, 0f, 40f);
                    }
                    break;
            }
        }

        // ---- the Pig ------------------------------------------------------

        private void AnimatePig(MonsterAnim anim, MonsterPose pose, float t, float st, float move)
        {
            // The pig counts as landed when Extra marks it so or while the land animation plays.
            bool landed = _brain.Extra >= 100 || anim == MonsterAnim.Land;
            // Folds in at 1.4 per second (about 0.7 s) and opens at 3 per second (about a third of
            // a second), so take-off is quicker than landing.
            _fold = Mathf.MoveTowards(_fold, landed ? 1f : 0f, Time.deltaTime * (landed ? 1.4f : 3f));

            // Wings: beating in the air, folded away once landed.
            float cadence = pose == MonsterPose.Flee ? 22f : anim == MonsterAnim.Eat ? 9f : 14f;
            float flap = _stunned ? 48f + Mathf.Sin(t * 5f) * 4f
                : Mathf.Sin(t * cadence) * 35f - 8f;
            foreach ((Joint j, bool left) in _wings)
            {
                // Wings are hidden outright once fully folded and shown again as soon as the fold
                // starts to open.
                bool on = _fold < .995f;
                if (j.T.gameObject.activeSelf != on)
                {
                    j.T.gameObject.SetActive(on);
                }
                // The wings shrink with the square of the fold: at 0.5 the scale is 1 − 0.9 × 0.25
                // = 0.775, and at 1 it is 0.1.
                j.T.localScale = Vector3.one * (1f - .9f * _fold * _fold);
                // As the fold grows, the flap blends toward a fixed 80° tuck.
                Rot(j, 0f, 0f, (left ? 1f : -1f) * Mathf.Lerp(flap, 80f, _fold), 60f);
            }

            // Legs: dangling in the air, trotting once landed.
            bool airborne = _fold < .5f;
            foreach ((Joint j, bool left, bool front) in _legs)
            {
                float opposite = ((front ^ left) ? 0f : Mathf.PI);
                if (_stunned)
                {
                    Rot(j, (front ? -18f : 18f) + Mathf.Sin(t * 6f + opposite) * 5f, 0f,
                        left ? -12f : 12f, 16f);
                }
                else if (airborne)
                {
                    Rot(j, (front ? -30f : 30f) + Mathf.Sin(t * 3f + opposite) * 8f, 0f, 0f, 16f);
                }
                else
                {
                    // The trot swing scales with move, so a standing pig's legs stay still.
                    Rot(j, Mathf.Sin(_phase * 2f + opposite) * 40f * move, 0f, 0f, 30f);
                }
            }

            float head = Mathf.Sin(t * 2f) * 4f;
            if (anim == MonsterAnim.Eat)
            {
                head = 24f + 20f * Mathf.Sin(t * 17f);
                _tilt = Quaternion.Euler(14f, 0f, 0f);
                _shift = Vector3.down * (.03f * Mathf.Abs(Mathf.Sin(t * 17f)));
            }
            else if (anim == MonsterAnim.Land)
            {
                // The landing wobble fades out linearly over 1.2 s.
                float u = Mathf.Clamp01(st / 1.2f);
                head = -12f * (1f - u);
                _tilt = Quaternion.Euler(-14f * (1f - u), 0f, Mathf.Sin(t * 18f) * 7f * (1f - u));
            }
            else if (_stunned)
            {
                head = 22f;
            }
            else if (airborne)
            {
                _tilt = Quaternion.Euler(Mathf.Sin(t * 1.7f) * 3f + 7f * move, 0f, Mathf.Sin(t * 1.3f) * 4f);
                _shift = Vector3.up * (Mathf.Sin(t * 2.4f) * .04f);
            }
            else
            {
                _tilt = Quaternion.Euler(0f, 0f, Mathf.Sin(_phase * 2f) * 6f * move);
                _shift = Vector3.up * (Mathf.Abs(Mathf.Sin(_phase * 2f)) * .025f * move);
            }
            Rot(_head, head, 0f, 0f, 22f);
        }

        // ---- the Witch ----------------------------------------------------

        private void AnimateWitch(MonsterAnim anim, float t, float st, float move, bool stunned)
        {
            // Idle values: the right arm swings forward with speed, the left is held back, and the
            // head dips as the witch moves.
            float bob = Mathf.Sin(t * 1.6f);
            float lArm = -38f - 10f * move;
            float rZ = 0f;
            float rArm = -14f + bob * 4f + 22f * move;
            float lZ = 0f;
            float head = bob * 2f - 9f * move;           // watching forward
            float pace = 16f;

            _tilt = Quaternion.Euler(13f * move, 0f, bob * 2f);
            _shift = Vector3.up * (Mathf.Sin(t * 2.4f) * .04f);

            switch (anim)
            {
                case MonsterAnim.FirePrep:   // the fire orb charges in the raised right hand
                    // The fire prep takes 1.8 s; the arm rises over 0.4 s, and the fling starts
                    // 0.42 s before the end, at 1.38 s, and lasts 0.36 s. The fire charge climbs
                    // from 0.15 to 1 over the whole prep.
                    float prep = 1.8f, lift = Mathf.Clamp01(_brain.StateTime / prep);
                    float raise = MonsterAnimRules.Ease(_brain.StateTime / .4f);
                    float fling = MonsterAnimRules.Ease((_brain.StateTime - (prep - .42f)) / (prep * .2f));
                    rArm = Mathf.Lerp(rArm, -65f + Mathf.Sin(_brain.StateTime * 3.2f) * 3f * (1f - fling), raise) - 25f * fling;
                    rZ = 28f * raise - 16f * fling;
                    head = Mathf.Lerp(head, -6f, raise) - 4f * fling;
                    _fire = Mathf.Lerp(.15f, 1f, lift);
                    _tilt = Quaternion.Euler(-6f * lift * raise - 5f * fling, 0f, bob * 2f * (1f - raise));
                    pace = 22f;
                    break;
                case MonsterAnim.FireCast:   // and the cast sends it
                    // The cast swings the arm from overhead to forward as the strike weight runs
                    // from 0 to 1; Mix lets any overshoot carry through.
                    float cast = MonsterAnimRules.Strike(_brain.StateTime, .1f, .1f);
                    rArm = Mix(-90f, -42f, cast);
                    rZ = Mix(12f, -8f, cast);
                    pace = 30f;
                    head = Mix(-10f, 7f, cast);
                    // A remnant of fire fades out over the first 0.2 s of the cast.
                    _fire = .3f * (1f - Mathf.Clamp01(_brain.StateTime / .2f));
                    _tilt = Quaternion.Euler(Mix(-11f, 9f, cast), 0f, 0f);
                    break;
                case MonsterAnim.ZapPrep:    // both arms rise to gather the bolt
                    // The bolt prep takes 1.6 s; the right arm rises over 0.96 s and the hands
                    // lean together in the last 0.3 s, from 1.3 s.
                    float zPrep = 1.6f, charge = Mathf.Clamp01(_brain.StateTime / zPrep);
                    float bow = MonsterAnimRules.Ease(_brain.StateTime / (zPrep * .6f));
                    // The left arm follows the right by 0.12 seconds, so the hands rise one
                    // after the other.
                    float left = MonsterAnimRules.Ease((_brain.StateTime - .12f) / (zPrep * .6f));
                    float flex = MonsterAnimRules.Ease((_brain.StateTime - (zPrep - .3f)) / .3f);
                    float shake = Mathf.Sin(t * 13f) * 1.2f * charge;
                    rArm = Mathf.Lerp(rArm, -165f, bow) + shake;
                    lArm = Mathf.Lerp(lArm, -165f, left) - shake;
                    rZ = 14f * bow + 8f * flex;                      // the hands lean in together
                    lZ = -14f * left - 8f * flex;
                    head = Mathf.Lerp(head, -12f, bow);
                    _volt = Mathf.Lerp(.2f, 1f, charge);
                    _tilt = Quaternion.Euler(-8f * bow - 3f * flex, 0f, bob * 2f * (1f - bow));
                    pace = 22f;
                    break;
                case MonsterAnim.Zap:        // the bolt: the hands meet, the lightning arcs between them
                    float zap = MonsterAnimRules.Strike(_brain.StateTime, .14f, .14f);
                    float burst = Mathf.Sin(t * 5.5f);
                    // Both arms share one angle, so the hands meet; the lightning flickers between
                    // 0.6 and 1.0.
                    lArm = rArm = Mix(-165f, -84f, zap) + burst * 2.5f + Mathf.Sin(t * 17f);
                    rZ = Mix(22f, -10f, zap);
                    lZ = -rZ;
                    head = Mix(-12f, 8f, zap);
                    _volt = .8f + .2f * Mathf.Sin(t * 29f);
                    _tilt = Quaternion.Euler(Mix(-11f, 6f, zap), 0f, burst * 1.2f);
                    pace = 28f;
                    break;
            }

            // A stun overrides every branch above and drops the float, but leaves fire and volt as
            // the branch set them.
            if (stunned)
            {
                lArm = rArm = 15f;
                rZ = 40f;
                lZ = -40f;
                head = 20f;                                // chin down, spell forgotten
                _shift = Vector3.zero;
            }

            Rot(_armL, lArm, 0f, lZ, pace);
            Rot(_armR, rArm, 0f, rZ, pace);
            Rot(_head, head, 0f, 0f, 16f);
            // Fire takes priority over lightning for the hand light; both glows are anchored on
            // the right hand.
            if (_fire > 0f)
            {
                Glow(_handR, new Color(1f, .5f, .12f), 2.8f * _fire, 4f);
            }
            else if (_volt > 0f)
            {
                Glow(_handR, new Color(.66f, .55f, 1f), 2.6f * _volt, 4.5f);
            }
        }

        // ---- the Basilisk -------------------------------------------------

        private void AnimateBasilisk(MonsterAnim anim, MonsterPose pose, float t, float st, bool stunned)
        {
            // idle: a slither, wider when fleeing
            float arch = Mathf.Lerp(6f, pose == MonsterPose.Flee ? 20f : 15f, _move);
            float rise = 0f, jaw = 0f, coil = 0f, swivel = 0f, headYaw = 0f, nudge = 0f;
            float pace = 14f;
            bool fangs = false;
            float reach = 0f;
            MonsterAnim was = _animWas;
            // Time since the shown animation last changed; it times the ease-out after a bite.
            float heldFor = t - _animAt;

            // Dim baseline eyes; each attack branch raises them.
            _eye = .65f;
            switch (anim)
            {
                case MonsterAnim.Rattle:   // rears up, jaw open, rattling, then presents the head
                    // The rear-up eases in over 0.3 s, and from 0.58 s the head is presented over
                    // 0.22 s. The final rise of 1.12 is where a following lunge starts.
                    float out_ = MonsterAnimRules.Ease(st / .3f);
                    float presented = MonsterAnimRules.Ease((st - (BasiliskRattle - .22f)) / .22f);
                    rise = out_ + .12f * presented;
                    jaw = (24f + 4f * Mathf.Sin(st * 11f)) * out_ + 14f * presented;
                    fangs = true;
                    arch = 3f;
                    headYaw = Mathf.Sin(st * 5f) * 12f * out_ * (1f - presented);
                    nudge = 6f * out_ - 8f * presented;
                    reach = -.05f * presented;
                    _eye = .8f + .2f * Mathf.Sin(t * 14f);
                    break;
                case MonsterAnim.BitePrep:   // snaps the head up, then strikes forward
                    // Strike is given the same bite length and lead that the ease-out branch
                    // reuses, so the two curves meet.
                    float snap = MonsterAnimRules.Strike(st, BasiliskBite, BasiliskBiteLead);
                    rise = Mix(.4f, .25f, snap);
                    swivel = MonsterAnimRules.Ease(st / .2f) * (1f - Mathf.Clamp01(snap));
                    jaw = Mix(44f * MonsterAnimRules.Ease(st / .12f), 8f, snap);
                    nudge = 8f * snap;
                    reach = .14f * snap;
                    arch = 2f;
                    pace = 30f;
                    _eye = 1f;
                    break;
                case MonsterAnim.None:       // just after a bite, the strike finishes and eases out
                    // For 0.45 s after a bite prep, the strike carries on; feeding BasiliskBite +
                    // heldFor continues the strike curve past the prep's end instead of restarting
                    // it.
                    if (was == MonsterAnim.BitePrep && heldFor < .45f && !stunned)
                    {
                        float release = MonsterAnimRules.Release(heldFor, .1f, .3f);
                        float bite = MonsterAnimRules.Strike(BasiliskBite + heldFor, BasiliskBite, BasiliskBiteLead) * release;
                        rise = .25f * release;
                        jaw = 8f * release;
                        nudge = 8f * bite;
                        reach = .14f * bite;
                        arch = Mathf.Lerp(arch, 2f, release);
                        pace = 30f;
                        _eye = Mathf.Lerp(.65f, 1f, release);
                    }
                    break;
                case MonsterAnim.Lunge:
                    float lunge = MonsterAnimRules.Ease(st / .12f);
                    // A lunge straight out of the rattle starts at the rattle's final rise of 1.12
                    // and sinks from there; otherwise it starts flat.
                    rise = was == MonsterAnim.Rattle ? 1.12f * (1f - lunge) : 0f;
                    jaw = Mathf.Lerp(38f, 48f, lunge);
                    arch = 2f;
                    pace = 32f;
                    nudge = Mathf.Lerp(-2f, -4f, lunge);
                    _eye = 1f;
                    reach = Mathf.Lerp(-.05f, .1f, lunge);
                    break;
                case MonsterAnim.Coil:
                    // The coil tightens over half a second while the jaw closes from 40° to 14°.
                    coil = MonsterAnimRules.Ease(st / .5f);
                    rise = .5f;
                    jaw = Mathf.Lerp(40f, 14f, coil);
                    arch = 0f;
                    _eye = .9f;
                    break;
            }
            if (anim == MonsterAnim.None && !stunned)
            {
                _shift = Vector3.right * (Mathf.Sin(_phase * 1.5f) * .03f * _move);
            }
            if (!stunned)
            {
                // Reach is art-relative, so it is scaled to world size; the stunned branch below
                // skips it.
                _shift += Vector3.forward * (reach * _modelScale);
            }
            if (stunned)
            {
                arch = 0f;
                jaw = 10f;   // spine loses the drive
                _eye = .2f;
            }

            // Held: coiled tight, the jaw working.
            bool held = _brain.Held && !_brain.Dead;
            // Held, the curl per link is 340° divided by the links beyond the first: 11 links give
            // 10 chains and 34° each. The chain count never drops below 2.
            int chains = Mathf.Max(2, _tail.Length - 1);
            float rate = 340f / chains;
            if (held)
            {
                coil = 1f;
                rise = 0f;
                arch = 0f;
                swivel = 0f;
                jaw = 22f + 8f * Mathf.Sin(t * 9f);
                nudge = 14f;
                headYaw = 0f;
                _eye = .9f;
                pace = 10f;
            }
            float curl = held ? rate * (1f + .04f * Mathf.Sin(t * 5f)) : 24f + 4f * Mathf.Sin(t * 6f);

            // A lateral wave runs along the chain out from the joint carrying the head.
            int chainCount = _tail.Length;
            for (int i = 0; i < chainCount; i++)
            {
                Joint j = _tail[i];
                // Index 6 is the root link carrying the head, so it keeps the body's orientation.
                if (j == null || i == 6)         // the joint carrying the head stays put
                {
                    continue;
                }
                // Links below the root run toward the head and are counted outward from it;
                // head-side links wave reversed at 60% amplitude. Example: link 4 is 2 from the
                // root and lags 1.6 rad.
                bool front = i < 6;
                int distance = front ? 6 - i : i - 6;
                float wave = arch * Mathf.Sin(_phase * 1.5f - distance * .8f) * (front ? -.6f : 1f);
                float pitch = 0f;
                if (stunned)
                {
                    wave = 5f * Mathf.Sin(t * 1.4f - distance * .5f);
                }
                if (front)
                {
                    // As the head rises, each head-side link pitches by its entry in the rise
                    // table.
                    if (i < NeckRise.Length)
                    {
                        pitch = -NeckRise[i] * rise;
                    }
                    // The swivel turns links 5, 3 and 1 by 40°, −75° and 35°, snaking the neck as
                    // the head lifts.
                    wave += swivel * (i == 5 ? 40f : i == 3 ? -75f : i == 1 ? 35f : 0f);
                }
                // Coil blends every link toward a curl in opposite directions on the two sides of
                // the root. When not held, tail links curl 7% more per link out: at distance 3
                // with a curl of 24°, the target is −24 × 1.21 = −29.04°.
                wave = Mathf.Lerp(wave, front ? curl : -curl * (held ? 1f : 1f + distance * .07f), coil);
                // While rattling, the last three links buzz at 48 rad/s.
                if (fangs && i >= chainCount - 3)
                {
                    wave += Mathf.Sin(t * 48f) * 16f;          // the tail rattles
                }
                if (fangs)
                {
                    // Links four and five from the tail tip pitch up 14° to raise the rattle.
                    if (i == chainCount - 4 || i == chainCount - 5)
                    {
                        pitch += 14f;
                    }
                }
                Rot(j, pitch, wave, 0f, pace);
            }
            Rot(_head, nudge, headYaw, 0f, pace);
            Rot(_jaw, jaw, 0f, 0f, 26f);
            // When coiled but not held, the model slides sideways and forward by an amount that
            // grows with the coil.
            if (coil > 0f && !held)
            {
                _shift = new Vector3(-.48f, 0f, 1.3f) * (_modelScale * coil);
            }
        }

        // How far each neck joint pitches as the head rises.
        private static readonly float[] NeckRise = { -26f, -26f, -20f, 4f, 26f, 28f };

        // ---- the Gorgon ---------------------------------------------------

        private void AnimateGorgon(MonsterAnim anim, float t, float st, float move, bool stunned)
        {
            // Idle values: a slow 3° nod and no jaw, lean or pawing.
            float nod = Mathf.Sin(t * 2f) * 3f;
            float look = 0f;
            float jaw = 0f;
            float lean = 0f;     // toward the charge's gallop
            float paw = 0f;      // the front left hoof pawing the ground
            float pawCycle = 0f;      // the pawing cycle
            float pace = 14f;

            _eye = .2f;
            switch (anim)
            {
                case MonsterAnim.Acquire:   // fixes on the target
                    // Fixing on the target takes 0.6 s: the head lowers to 18° while the eyes
                    // brighten.
                    float fix = MonsterAnimRules.Ease(_brain.StateTime / .6f);
                    nod = Mathf.Lerp(nod, 18f, fix);
                    _eye = Mathf.Lerp(.2f, .45f, fix);
                    _tilt = Quaternion.Euler(-2.5f * fix, 0f, 0f);
                    _shift = Vector3.back * (.03f * fix * _modelScale);
                    break;
                case MonsterAnim.Roar:      // jaw open, head tossing, pawing the ground
                    // The roar opens over 0.22 s and closes from 0.72 s over 0.28 s; open is the
                    // product, so the shake, look-around and pawing exist only in between.
                    float wind = MonsterAnimRules.Ease(_brain.StateTime / .22f);
                    float lick = MonsterAnimRules.Ease((_brain.StateTime - .72f) / .28f);
                    float open = wind * (1f - lick);
                    nod = Mathf.Lerp(18f, 32f, wind) + 6f * lick + Mathf.Sin(_brain.StateTime * 7f) * 2.5f * open;
                    look = Mathf.Sin(_brain.StateTime * 5.2f) * 7f * open;
                    jaw = 30f * wind - 14f * lick + Mathf.Sin(_brain.StateTime * 9f) * 3f * open;
                    paw = open;
                    // The pawing cycle repeats 1.8 times per second.
                    pawCycle = Mathf.Repeat(_brain.StateTime * 1.8f, 1f);
                    _eye = Mathf.Lerp(.45f, .75f, wind);
                    _tilt = Quaternion.Euler(Mathf.Lerp(-2.5f, 4f, wind) - 8f * lick,
                        0f, Mathf.Sin(_brain.StateTime * 19f) * .5f * open);
                    _shift = (Vector3.back * (.03f * (1f - wind) + .08f * lick)
                        + Vector3.down * (.03f * lick)) * _modelScale;
                    break;
                case MonsterAnim.Charge:    // head down, galloping
                    float take = MonsterAnimRules.Ease(_brain.StateTime / .3f);
                    // sin(3φ) is the same beat ChargeDread uses for its camera jolts, so the bob
                    // and the shake land together.
                    float pound = Mathf.Sin(_phase * 3f);
                    nod = Mathf.Lerp(38f, 44f, take) - pound * 3f * take;
                    jaw = 10f;
                    lean = take;
                    _eye = .9f;
                    _tilt = Quaternion.Euler(Mathf.Lerp(-6f, 10f, take) + pound * 5f * take,
                        0f, Mathf.Sin(_phase * 1.5f) * 2f * take);
                    _shift = (Vector3.up * (pound * pound * .09f * take)
                        + Vector3.forward * Mathf.Lerp(-.08f, .05f, take)) * _modelScale;
                    Glow(_head != null ? _head.T : null, new Color(1f, .25f, .05f), 1.4f, 3f);
                    break;
                case MonsterAnim.Stare:     // head lowered, eyes burning brighter
                    // The stare builds over 2 s, with the flicker speeding up as it builds.
                    float stir = Mathf.Clamp01(_brain.StateTime / 2f);
                    nod = -16f;
                    jaw = 6f;
                    _eye = Mathf.Lerp(.5f, 1f, stir) * (.85f + .15f * Mathf.Sin(t * (8f + 10f * stir)));
                    _tilt = Quaternion.Euler(-3f, 0f, Mathf.Sin(t * 30f) * stir * .8f);
                    Glow(_head != null ? _head.T : null, new Color(1f, .2f, .05f), 3.2f * stir, 5f);
                    break;
                case MonsterAnim.Daze:      // a charge ended in a jolt, then a wobble
                    // The jolt plays only when the daze follows a charge; the wobble decays from 1
                    // toward 0.3.
                    float jolt = _animWas == MonsterAnim.Charge ? MonsterAnimRules.Impulse(_brain.StateTime, .07f, .5f) : 0f;
                    float wobble = .3f + .7f * Mathf.Exp(-_brain.StateTime * .9f);
                    nod = 22f - 30f * jolt;
                    look = Mathf.Sin(_brain.StateTime * 5f) * 20f * wobble;
                    jaw = 14f;
                    _eye = .08f;
                    _tilt = Quaternion.Euler(-9f * jolt, 0f, Mathf.Sin(_brain.StateTime * 3.3f) * 3f * wobble);
                    _shift = Vector3.back * (.08f * jolt * _modelScale);
                    if (jolt > .01f)
                    {
                        pace = 30f;
                    }
                    break;
            }
            if (stunned)
            {
                nod = 38f + Mathf.Sin(t * 1.7f) * 6f;
                look = Mathf.Sin(t * 2.3f) * 24f;
                jaw = 18f;
                _eye = .05f;
                _tilt = Quaternion.Euler(6f + Mathf.Sin(t * 1.3f) * 3f, 0f,
                    Mathf.Sin(t * 1.9f) * 7f);
                // A stunned gorgon sinks by 0.16 of its model scale.
                _shift = Vector3.down * (.16f * _modelScale);
            }
            else if (anim == MonsterAnim.None)                              // the walk
            {
                // The walk rolls and bobs with the trot phase, scaled by move.
                _tilt = Quaternion.Euler(0f, 0f, Mathf.Sin(_phase * 2f) * 2.5f * move);
                _shift = Vector3.up * (Mathf.Abs(Mathf.Sin(_phase * 2f)) * .03f * move);
                nod += Mathf.Sin(_phase * 4f) * 4f * move;
            }

            // the toss: head flung up, fore-legs off the ground
            float toss = stunned ? 0f : MonsterAnimRules.Impulse(t - _tossAt, .08f, .6f);
            if (toss > .01f)
            {
                nod -= 46f * toss;
                jaw += 14f * toss;
                pace = 34f;
                _tilt = Quaternion.Euler(-7f * toss, 0f, 0f) * _tilt;
                _shift += Vector3.forward * (.06f * toss * _modelScale);
            }

            // The pawing hoof: quick down, slow back.
            float plant = pawCycle < .28f ? MonsterAnimRules.Ease(pawCycle / .28f)
                : 1f - MonsterAnimRules.Ease((pawCycle - .28f) / .72f);
            foreach ((Joint j, bool left, bool front) in _legs)
            {
                float opposite = ((front ^ left) ? 0f : Mathf.PI);
                float trot = Mathf.Sin(_phase * 2f + opposite) * 30f * move;
                float gallop = Mathf.Sin(_phase * 3f + (front ? 0f : 2.2f)
                    + (left ? .35f : 0f)) * 58f;
                // The lean blends trot into gallop. The gallop puts the hind legs 2.2 rad behind
                // the front and the left side a further 0.35 rad off.
                float swing = Mathf.Lerp(trot, gallop, lean);
                // Only the front-left leg paws, blending in with the roar's open weight.
                if (front && left)
                {
                    swing = Mathf.Lerp(swing, -6f - 40f * plant, paw);
                }
                if (front)
                {
                    swing -= 12f * toss;      // fore-legs folded in the toss
                }
                if (stunned)
                {
                    swing = (front ? -14f : 16f) + Mathf.Sin(t * 2f + (front ^ left ? 0f : Mathf.PI)) * 4f;
                }
                // The leg rate is 34 while galloping, 24 while pawing and 16 otherwise, so the
                // gallop snaps between strides.
                Rot(j, swing, 0f, stunned ? (left ? -18f : 18f) : 0f,
                    lean > 0f ? 34f : paw > 0f ? 24f : 16f);
            }
            Rot(_head, nod, look, 0f, pace);
            Rot(_jaw, jaw, 0f, 0f, 20f);
        }

        // ---- the Naga ------------------------------------------------------

        // The naga's attacks: a chop with the upper blades, a sweep with the lower arms trailing
        // the upper ones, and a crossed cut. Each wind-up blends from the idle pose.
        private struct NagaPose
        {
            /// <summary>
            /// AnimateNaga applies Ul to arm slot 0, Ll to slot 1, Ur to slot 2 and Lr to slot 3;
            /// Tilt goes to the model and Head to the head pitch.
            /// </summary>
            public Quaternion Ul, Ur, Ll, Lr, Tilt;
            public float Head;

            /// <summary>
            /// Unclamped, so strike weights that overshoot past 1 carry the arms through.
            /// </summary>
            public static NagaPose Blend(NagaPose a, NagaPose b, float w)
            {
                return new NagaPose {
                    Ul = Quaternion.SlerpUnclamped(a.Ul, b.Ul, w), Ur = Quaternion.SlerpUnclamped(a.Ur, b.Ur, w),
                    Ll = Quaternion.SlerpUnclamped(a.Ll, b.Ll, w), Lr = Quaternion.SlerpUnclamped(a.Lr, b.Lr, w),
                    Tilt = Quaternion.SlerpUnclamped(a.Tilt, b.Tilt, w),
                    Head = Mathf.LerpUnclamped(a.Head, b.Head, w)
                };
            }
        }

        /// <summary>
        /// The wind blends idle into the raised pose, with the lower arms keeping their idle
        /// rotations; once hit is above zero, it blends further toward the downward chop.
        /// </summary>
        private static NagaPose NagaChop(NagaPose idle, float wind, float hit)
        {
            NagaPose target = new NagaPose {                                  // upper blades raised
                Ur = Quaternion.Euler(-65f, 10f, 0f), Ul = Quaternion.Euler(-20f, 0f, 0f),
                Ll = idle.Ll, Lr = idle.Lr,
                Tilt = Quaternion.Euler(-4f, 6f, 0f), Head = 6f
            };
            NagaPose pose = NagaPose.Blend(idle, target, wind);
            if (hit <= 0f)
            {
                return pose;
            }
            NagaPose down = target;                                  // and brought down
            down.Ur = Quaternion.Euler(88f, -18f, 0f);
            down.Ul = Quaternion.Euler(-8f, 0f, 0f);
            down.Tilt = Quaternion.Euler(9f, -8f, 0f);
            return NagaPose.Blend(pose, down, hit);
        }

        /// <summary>
        /// The upper and lower pairs follow separate strike weights, so the lower arms can trail.
        /// Only before either strike starts is the pose blended from idle; after that the swing
        /// pose is used alone.
        /// </summary>
        private static NagaPose NagaSweep(NagaPose idle, float wind, float hit, float hitLow)
        {
            NagaPose pose = new NagaPose {                                    // arms swing across, the lower pair trailing
                Ul = Quaternion.Euler(78f, Mix(-40f, 115f, hit), 0f), Ll = Quaternion.Euler(10f, Mix(-45f, 120f, hitLow), 0f),
                Ur = Quaternion.Euler(78f, Mix(-80f, 40f, hit), 0f), Lr = Quaternion.Euler(10f, Mix(-75f, 45f, hitLow), 0f),
                Tilt = Quaternion.Euler(5f, Mix(-18f, 22f, hit), 0f), Head = 4f
            };
            if (hit <= 0f && hitLow <= 0f)
            {
                return NagaPose.Blend(idle, pose, wind);
            }
            return pose;
        }

        /// <summary>
        /// The upper arms hold a fixed guard while the lower pair crosses and then opens outward
        /// with the hit weight; the idle blend happens only before the hit.
        /// </summary>
        private static NagaPose NagaCut(NagaPose idle, float wind, float hit)
        {
            NagaPose pose = new NagaPose {                                    // lower arms crossed, then cut outward
                Ll = Quaternion.Euler(Mix(-18f, 25f, hit), Mix(78f, -50f, hit), 0f),
                Lr = Quaternion.Euler(Mix(-18f, 25f, hit), Mix(-78f, 50f, hit), 0f),
                Ul = Quaternion.Euler(-35f, -15f, 0f), Ur = Quaternion.Euler(-35f, 15f, 0f),
                Tilt = Quaternion.Euler(Mix(-6f, 10f, hit), 0f, 0f), Head = 10f
            };
            if (hit <= 0f)
            {
                return NagaPose.Blend(idle, pose, wind);
            }
            return pose;
        }

        private void AnimateNaga(MonsterAnim anim, float t, float st, float move, bool stunned)
        {
            float sway = Mathf.Sin(t * 2f);
            float nod = sway * 2f;
            // The tail sway amplitude grows from 5° at rest to 15° at a run.
            float yaw = Mathf.Lerp(5f, 15f, move);
            Quaternion shoulder = Quaternion.Euler(sway * 5f, 0f, 0f);
            Quaternion inner = Quaternion.Euler(-sway * 5f, 0f, 0f);
            Quaternion outer = Quaternion.Euler(0f, sway * 6f, 0f);
            Quaternion guard = Quaternion.Euler(0f, -sway * 6f, 0f);
            Quaternion splay = Quaternion.Euler(60f, 0f, 25f);
            Quaternion splayMirror = Quaternion.Euler(60f, 0f, -25f);
            Quaternion splayInner = Quaternion.Euler(35f, 0f, 15f);
            Quaternion splayInnerMirror = Quaternion.Euler(35f, 0f, -15f);
            float pace = 16f;
            float quick = 16f;
            _eye = .15f;
            _tilt = Quaternion.Euler(4f * move, Mathf.Sin(_phase * .9f) * 5f * move, 0f);

            // The idle pose built from the sway values; the attack helpers blend from it.
            NagaPose pose = new NagaPose
            {
                Ul = shoulder, Ur = inner, Ll = outer, Lr = guard,
                Tilt = _tilt, Head = nod
            };
            float age = Time.time - _animAt;
            NagaPose? attack = null;
            switch (anim)
            {
                case MonsterAnim.Combo1:
                    // The chop draws up with Draw and lands with Strike, both timed from the state
                    // start.
                    attack = NagaChop(pose, MonsterAnimRules.Draw(st, .57f), MonsterAnimRules.Strike(st, .7f, NagaLead));
                    break;
                case MonsterAnim.Combo2:
                    {
                        NagaPose sweep = NagaSweep(pose, MonsterAnimRules.Draw(st - .1f, .62f),
                            MonsterAnimRules.Strike(st, .85f, NagaLead),
                            MonsterAnimRules.Strike(st - NagaTrail, .85f, NagaLead));
                        // A sweep straight after a chop starts from the chop's finished pose and
                        // lets it go with Release, so the arms do not snap back to idle first.
                        if (_animWas == MonsterAnim.Combo1)
                        {
                            float rise = MonsterAnimRules.Release(st, .1f, .32f);
                            if (rise > 0f)
                            {
                                sweep = NagaPose.Blend(sweep, NagaChop(pose, 1f,
                                    MonsterAnimRules.Strike(.7f + st, .7f, NagaLead)), rise);
                            }
                        }
                        attack = sweep;
                        break;
                    }
                case MonsterAnim.BleedCut:
                    {
                        float draw = MonsterAnimRules.Draw(st, .87f);
                        float cut = MonsterAnimRules.Strike(st, 1f, NagaLead);
                        attack = NagaCut(pose, draw, cut);
                        // With no anchor, Effects puts the light just in front of the chest, at
                        // 0.55 of the height.
                        Glow(null, new Color(1f, .08f, .05f), 2.6f * draw + 1.4f * Mathf.Clamp01(cut), 4f);
                        break;
                    }
                case MonsterAnim.None:
                    // For 0.6 s after a bleed cut, the cut pose releases toward idle while the red
                    // glow fades with it.
                    if (_animWas == MonsterAnim.BleedCut && age < .6f)
                    {
                        float out_ = MonsterAnimRules.Release(age, .14f, .4f);
                        attack = NagaPose.Blend(pose,
                            NagaCut(pose, 1f, MonsterAnimRules.Strike(1f + age, 1f, NagaLead)), out_);
                        Glow(null, new Color(1f, .08f, .05f), 4f * out_, 4f);
                    }
                    break;
                // The gaze sets the arm rotations directly rather than through the attack pose,
                // and slows every arm to rate 7 so they spread slowly.
                case MonsterAnim.StoneGaze:	// arms spread slowly, head up, eyes burning brighter
                    float fix = Mathf.Clamp01(_brain.StateTime / 1.5f);
                    shoulder = Quaternion.Euler(0f, -20f, 35f);
                    inner = Quaternion.Euler(0f, 20f, -35f);
                    outer = Quaternion.Euler(0f, -40f, 20f);
                    guard = Quaternion.Euler(0f, 40f, -20f);
                    pace = quick = 7f;
                    nod = 9f;
                    yaw = 2f;
                    _eye = Mathf.Lerp(.3f, 1f, fix)
                        * (.85f + .15f * Mathf.Sin(t * (8f + 12f * fix)));
                    _tilt = Quaternion.Euler(-7f * fix, 0f, 0f);
                    _shift = Vector3.up * (.12f * fix);
                    Glow(_head != null ? _head.T : null, new Color(1f, .85f, .2f), 3f * fix, 5f);
                    break;
                case MonsterAnim.Exposed: // arms hanging open after the sweep
                    NagaPose outward = new NagaPose {
                        Ul = splay, Ur = splayMirror, Ll = splayInner, Lr = splayInnerMirror,
                        Tilt = Quaternion.Euler(8f, 0f, sway * 3f), Head = 20f
                    };
                    // An exposed pose straight after a sweep starts from the sweep's end and
                    // settles with Release.
                    float settle = _animWas == MonsterAnim.Combo2
                        ? MonsterAnimRules.Release(st, .16f, .55f) : 0f;
                    if (settle > 0f)    // eases out of the sweep's end
                    {
                        outward = NagaPose.Blend(outward,
                            NagaSweep(pose, 1f, MonsterAnimRules.Strike(.85f + st, .85f, NagaLead),
                                MonsterAnimRules.Strike(.85f + st - NagaTrail, .85f, NagaLead)), settle);
                    }
                    attack = outward;
                    _eye = .05f;
                    break;
            }
            // An attack pose replaces the idle arms, head and tilt; arms move at rate 28, or 14
            // while exposed.
            if (attack != null)
            {
                pose = attack.Value;
                shoulder = pose.Ul;
                inner = pose.Ur;
                outer = pose.Ll;
                guard = pose.Lr;
                nod = pose.Head;
                _tilt = pose.Tilt;
                float beat = anim == MonsterAnim.Exposed ? 14f : 28f;
                quick = beat;
                pace = beat;
            }
            // A stun overrides everything but only while alive, so a dead naga is not slumped into
            // the stun pose.
            bool stunnedFrame = stunned && !_brain.Dead;
            if (stunnedFrame)
            {
                shoulder = Quaternion.Euler(70f, 0f, 55f);
                inner = Quaternion.Euler(70f, 0f, -55f);
                outer = Quaternion.Euler(55f, 0f, 45f);
                guard = Quaternion.Euler(55f, 0f, -45f);
                quick = pace = 7f;
                nod = 34f + Mathf.Sin(t * 1.6f) * 4f;
                _eye = .03f;
                _tilt = Quaternion.Euler(30f + Mathf.Sin(t * 1.2f) * 3f, 0f,
                Mathf.Sin(t * 1.7f) * 4f);
                _shift = Vector3.down * (.38f * _modelScale) + Vector3.back * (.15f * _modelScale);
            }

            // Slots 0 and 2 use pace and slots 1 and 3 use quick; both follow the same beat
            // whenever an attack pose is applied.
            Rot(_nagaArms[0], shoulder, pace);
            Rot(_nagaArms[1], outer, quick);
            Rot(_nagaArms[2], inner, pace);
            Rot(_nagaArms[3], guard, quick);
            Rot(_head, nod, 0f, 0f, 10f);
            for (int i = 0; i < _tail.Length; i++)
            {
                if (stunnedFrame)
                {
                    Rot(_tail[i], 4f, 26f + 3f * Mathf.Sin(t * 1.3f - i * .4f), 0f, 6f);
                    continue;
                }
                // The four neck-side links sway at 0.35 of the yaw amplitude and the rest
                // at full, so the tail whips more than the body.
                float front = i < 4 ? yaw * .35f : yaw;
                // The sway travels down the tail at 0.55 rad per link.
                Rot(_tail[i], 0f, front * Mathf.Sin(_phase * 0.9f - i * 0.55f), 0f, 10f);
            }
        }

        // ---- the Fairy ----------------------------------------------------

        private void AnimateFairy(MonsterAnim anim, MonsterPose pose, float t, float st, float move, bool stunned)
        {
            // Wings beat at 40 rad/s, 52 when fleeing, and hold at 55° when stunned.
            float flap = stunned ? 0f
                : Mathf.Sin(t * (pose == MonsterPose.Flee ? 52f : 40f)) * 30f - 6f;
            foreach ((Joint j, bool left) in _wings)
            {
                Rot(j, 0f, 0f, (left ? 1f : -1f) * (stunned ? 55f : flap), 80f);
            }

            // idle: bobbing in the air, the right hand waving
            float seat = Mathf.Sin(t * 3f);
            float armL = 10f + seat * 8f;
            float armR = -25f + Mathf.Sin(t * 5f) * 14f;
            float armLZ = 0f;
            float armRZ = 0f;
            float headPitch = seat * 4f;
            float head = -8f;
            float pace = 18f;
            _tilt = Quaternion.Euler(10f * move, 0f, seat * 5f);
            _shift = Vector3.up * (Mathf.Sin(t * 4.2f) * .05f);
            // The idle sparkle stays between 0.15 and 0.35, so the orb stays lit but the hand
            // light, which needs more than 0.5, comes only with the lift and carry.
            float sparkle = .25f + .1f * Mathf.Sin(t * 9f);
            switch (anim)
            {
                case MonsterAnim.FairyLift:
                    float rise = Mathf.Clamp01(st / .8f);
                    // Both arms rise from −40° to −160° over 0.8 s along a smoothstep, with a
                    // small tremble.
                    armL = armR = Mathf.Lerp(-40f, -160f, Smooth(rise)) + Mathf.Sin(t * 30f) * 3f;
                    armRZ = 12f;
                    armLZ = -12f;
                    headPitch = 14f;
                    head = 0f;
                    sparkle = Mathf.Lerp(.4f, 1f, rise);
                    _tilt = Quaternion.Euler(12f, 0f, 0f);
                    break;
                case MonsterAnim.FairyCarry:
                    armL = armR = 38f + Mathf.Sin(t * 12f) * 4f;
                    armRZ = -14f;
                    armLZ = 14f;
                    headPitch = 12f;
                    head = 0f;
                    sparkle = .8f + .2f * Mathf.Sin(t * 21f);
                    _tilt = Quaternion.Euler(14f * move + 4f, 0f, Mathf.Sin(t * 7f) * 6f);
                    break;
                case MonsterAnim.FairyGiggle:
                    armL = armR = -125f;
                    armRZ = -30f;
                    armLZ = 30f;
                    headPitch = -10f + Mathf.Sin(t * 26f) * 6f;
                    head = Mathf.Sin(t * 13f) * 10f;
                    _tilt = Quaternion.Euler(-8f, 0f, Mathf.Sin(t * 26f) * 7f);
                    _shift = Vector3.up * (Mathf.Abs(Mathf.Sin(t * 13f)) * .08f);
                    break;
                default:
                    if (pose == MonsterPose.Flee)
                    {
                        armL = -70f + Mathf.Sin(t * 24f) * 40f;
                        armR = -70f - Mathf.Sin(t * 24f) * 40f;
                        armLZ = -30f;
                        armRZ = 30f;
                        headPitch = -8f;
                        pace = 30f;
                    }
                    break;
            }
            // A stun drops the sparkle to zero, which hides the hand orb.
            if (stunned)
            {
                armL = armR = 20f;
                armRZ = 50f;
                armLZ = -50f;
                headPitch = 25f;
                sparkle = 0f;
                _shift = Vector3.zero;
            }

            Rot(_armL, armL, 0f, armLZ, pace);
            Rot(_armR, armR, 0f, armRZ, pace);
            Rot(_head, headPitch, 0f, head, 14f);
            // The fairy reuses the fire channel for her sparkle; Effects' fairy branch reads it to
            // light and size the right-hand orb.
            _fire = sparkle;

            // The brain reports whether a tether is active and where; the arc and the light then
            // run to that point.
            _tethered = _brain.Tether(out _tetherAt);
            if (_tethered)
            {
                // With a tether, Effects places the light at the tether point, so no anchor is
                // passed.
                Glow(null, new Color(1f, .85f, .35f), 1.8f, 3f);
            }
            else if (sparkle > .5f)
            {
                Glow(_handR, new Color(1f, .85f, .35f), 1.6f * sparkle, 3f);
            }
        }

        // ---- the Twins ----------------------------------------------------

        private void AnimateTwins(MonsterAnim anim, float t, float st, float move, bool stunned)
        {
            // Idle values: a swaying walk whose stride, arm yaw and bob scale with move.
            float sway = Mathf.Sin(_phase * 2f);
            float stride = 32f * move;
            float roll = 16f;
            float head = Mathf.Sin(t * 1.3f) * 3f;
            float yaw = sway * 22f * move;
            float quick = 16f;
            _tilt = Quaternion.Euler(0f, 0f, sway * 3f * move);
            _shift = Vector3.up * (Mathf.Abs(sway) * .05f * move);

            switch (anim)
            {
                case MonsterAnim.TwinsLure: // stand, arms open, heads up, then a small step in
                    // The lure stops the walk over 0.3 s, tips the bodies back over 1.6 s (roll
                    // from 16° to −30°), and steps in from 1.35 s over 0.25 s.
                    float dismount = MonsterAnimRules.Ease(_brain.StateTime / .3f);
                    float reach = MonsterAnimRules.Ease((_brain.StateTime - 1.35f) / .25f);
                    roll = 16f - 46f * MonsterAnimRules.Ease(_brain.StateTime / 1.6f);
                    head = Mathf.Lerp(head, -6f, dismount) + 8f * reach;
                    yaw = Mathf.Lerp(yaw, -20f + Mathf.Sin(_brain.StateTime * 3f) * 10f, dismount)
                        - 14f * reach;
                    stride *= 1f - dismount;
                    _tilt = Quaternion.Slerp(_tilt, Quaternion.Euler(-5f * reach, 0f, 0f), dismount);
                    _shift = Vector3.Lerp(_shift, Vector3.down * (.03f * reach), dismount);
                    quick = 20f;
                    break;
                case MonsterAnim.TwinsRush:
                    // The rush builds over a quarter second into a forward lean with the arms
                    // swung far back.
                    float run = MonsterAnimRules.Ease(_brain.StateTime / .25f);
                    roll = Mathf.Lerp(-30f, 4f, run);
                    head = Mathf.Lerp(2f, 16f, run);
                    yaw = Mathf.Lerp(-34f, -70f, run);
                    stride = Mathf.Lerp(stride, 46f, run);
                    quick = 24f;
                    _tilt = Quaternion.Euler(Mathf.Lerp(-5f, 12f, run), 0f, sway * 4f * run);
                    _shift *= run;
                    break;
                case MonsterAnim.TwinsReach:
                    // The reach gathers the arms back with Draw, then sweeps them to −106° with
                    // Strike.
                    float gather = MonsterAnimRules.Draw(_brain.StateTime, .88f);
                    float sweep = MonsterAnimRules.Strike(_brain.StateTime, 1f, TwinsLead);
                    roll = Mathf.Lerp(4f, -10f, gather);
                    head = Mathf.Lerp(16f, -4f, gather);
                    yaw = Mix(Mathf.Lerp(-70f, -92f, gather) + Mathf.Sin(_brain.StateTime * 9f) * 1.5f * gather, -106f, sweep);
                    stride = 0f;
                    quick = 26f;
                    _tilt = Quaternion.Euler(Mix(Mathf.Lerp(12f, 5f, gather), 14f, sweep), 0f, 0f);
                    _shift = Vector3.forward * (.05f * sweep);
                    break;
                case MonsterAnim.TwinsSwing:
                    // The swing winds up over 0.2 s and strikes from 0.96 s over 0.24 s; the
                    // side-to-side drag at 15.7 rad/s exists only in between.
                    float wind = MonsterAnimRules.Ease(_brain.StateTime / .2f);
                    float strike = MonsterAnimRules.Ease((_brain.StateTime - .96f) / .24f);
                    float drag = Mathf.Sin(_brain.StateTime * 15.7f) * wind * (1f - strike);
                    roll = 16f;
                    head = Mathf.Lerp(-8f, 6f, strike);
                    yaw = Mathf.Lerp(Mathf.Lerp(-106f, -88f, wind), -45f, strike);
                    stride = 0f;
                    quick = 26f;
                    _tilt = Quaternion.Euler(Mathf.Lerp(Mathf.Lerp(14f, 4f, wind), 11f, strike), 0f, drag * 13f);
                    _shift = Vector3.right * (drag * .06f) + Vector3.down * (.04f * strike);
                    break;
                case MonsterAnim.TwinsThrow:
                    // The throw takes its strike weight with TwinsLead as both length and lead,
                    // flinging the arms from −45° to −165°.
                    float cast = MonsterAnimRules.Strike(_brain.StateTime, TwinsLead, TwinsLead);
                    roll = Mix(16f, -6f, cast);
                    head = Mix(6f, -18f, cast);
                    yaw = Mix(-45f, -165f, cast);
                    stride = 0f;
                    quick = 32f;
                    _tilt = Quaternion.Euler(Mix(11f, -9f, cast), 0f, 0f);
                    _shift = Vector3.up * (.05f * MonsterAnimRules.Impulse(_brain.StateTime, TwinsLead, .45f))
                        + Vector3.down * (.04f * (1f - Mathf.Clamp01(cast)));
                    break;
            }
            // A stun overrides the attack values and stops the stride.
            if (stunned)
            {
                roll = 30f;
                head = 28f;
                yaw = 12f;
                stride = 0f;
            }

            // Both halves share one gait, mirrored.
            for (int side = 0; side < 2; side++)
            {
                // Each half rolls its head to its own side. Idle arms swing mirrored, while during
                // attacks both outer arms turn the same way and splay 6° apart.
                float mirror = side == 0 ? 1f : -1f;
                int o = side * 5;
                Rot(_twins[o], head, 0f, -mirror * roll, 9f);
                Rot(_twins[o + 2], yaw * (anim == MonsterAnim.None ? mirror : 1f), 0f,
                    anim == MonsterAnim.None ? 0f : mirror * 6f, quick);
                // The halves step a half cycle apart, and within a half the two feet move opposite
                // each other.
                float step = Mathf.Sin(_phase * 2f + side * Mathf.PI) * stride;
                Rot(_twins[o + 3], step, 0f, 0f, 24f);
                Rot(_twins[o + 4], -step, 0f, 0f, 24f);
            }
        }

        // ---- spell light --------------------------------------------------

        private void Glow(Transform anchor, Color color, float power, float range)
        {
            // Only stores the request; the last call in a frame wins, and Effects applies it after
            // the animate method returns.
            _lightAt = anchor;
            _lightColor = color;
            _lightPower = power;
            _lightRange = range;
        }

        // Eye glows, hand orbs, sparks and the spell light.
        private void Effects(float t)
        {
            // Eye alpha goes from 0.08 to 0.32 with brightness, and the glow is hidden at or below
            // 0.02.
            bool on = _eye > .02f;
            if (on && _eyeMaterial != null)
            {
                _eyeMaterial.color = new Color(_eyeColor.r, _eyeColor.g, _eyeColor.b, Mathf.Lerp(.08f, .32f, _eye));
            }
            foreach (Transform orb in _eyeOrbs)
            {
                if (orb.gameObject.activeSelf != on)
                {
                    orb.gameObject.SetActive(on);
                }
                if (on)
                {
                    // The orb grows with brightness, from 0.75 to 1.45 times the eye size; a naga
                    // at full brightness gets 0.012 × 1.45 = 0.0174.
                    orb.localScale = Vector3.one * (_eyeSize * (.75f + .7f * _eye));
                }
            }
            // The fairy branch lights only the right orb and runs the arc to the tether point
            // instead of between the hands.
            if (_kind == MonsterKind.Fairy && _orbR != null)
            {
                bool fairyLit = _fire > .01f;
                if (_orbR.gameObject.activeSelf != fairyLit)
                {
                    _orbR.gameObject.SetActive(fairyLit);
                }
                if (_spark.enabled != _tethered)
                {
                    _spark.enabled = _tethered;
                }
                if (fairyLit)
                {
                    _orbMaterial.color = new Color(1f, .88f, .4f, .95f);
                    // The fairy's orb grows from 0.05 with sparkle and throbs 15% at 41 rad/s.
                    _orbR.localScale = Vector3.one * ((.05f + .09f * _fire)
                        * (1f + .15f * Mathf.Sin(t * 41f)));
                }
                if (_tethered)
                {
                    // Jittering sparks from the cast hand to the tether point.
                    Vector3 from = _handR.position;
                    Vector3 to = _tetherAt;
                    // The jitter is 12% of the arc length, never more than 0.12, so long tethers
                    // stay thin.
                    float reach = Mathf.Min(.12f, Vector3.Distance(from, to) * .12f);
                    for (int i = 0; i < SparkPoints; i++)
                    {
                        Vector3 point = Vector3.Lerp(from, to, i / (SparkPoints - 1f));
                        if (i > 0 && i < SparkPoints - 1)
                        {
                            point += UnityEngine.Random.insideUnitSphere * reach;
                        }
                        _spark.SetPosition(i, point);
                    }
                }
            }
            else if (_orbR != null)
            {
                // For the witch, the right orb shows for either spell, the left orb and the arc
                // only for lightning.
                bool lit = Mathf.Max(_fire, _volt) > .01f;
                bool arcing = _volt > .01f;
                if (_orbR.gameObject.activeSelf != lit)
                {
                    _orbR.gameObject.SetActive(lit);
                }
                if (_orbL.gameObject.activeSelf != arcing)
                {
                    _orbL.gameObject.SetActive(arcing);
                }
                if (_spark.enabled != arcing)
                {
                    _spark.enabled = arcing;
                }
                if (lit)
                {
                    float bloom = 1f + .12f * Mathf.Sin(t * 33f) + .08f * Mathf.Sin(t * 57f);
                    _orbMaterial.color = arcing
                        ? new Color(.74f, .62f, 1f, .95f)
                        : new Color(1f, .55f, .12f, .95f);
                    // The lightning orbs grow from 0.16 with charge and the fire orb from 0.1;
                    // both pulse together, and the left orb copies the right's size.
                    _orbR.localScale = Vector3.one * ((arcing ? .16f + .12f * _volt : .1f + .5f * _fire) * bloom);
                    _orbL.localScale = _orbR.localScale;
                }
                if (arcing)
                {
                    // Zigzag spark between the hands: fixed endpoints, jittering middle.
                    Vector3 from = _handL.position;
                    Vector3 to = _handR.position;
                    // The jitter is 22% of the hand gap, so the arc stays in proportion however
                    // far apart the hands are.
                    float reach = Vector3.Distance(from, to) * .22f;
                    for (int i = 0; i < SparkPoints; i++)
                    {
                        Vector3 p = Vector3.Lerp(from, to, i / (SparkPoints - 1f));
                        if (i > 0 && i < SparkPoints - 1)
                        {
                            p += UnityEngine.Random.insideUnitSphere * reach;
                        }
                        _spark.SetPosition(i, p);
                    }
                }
            }
            // The light is made on the first strong enough request and after that only switched on
            // and off.
            if (_lightPower > .02f)
            {
                if (_light == null)
                {
                    _light = new GameObject("Spell light").AddComponent<Light>();
                    _light.transform.SetParent(transform, false);
                    _light.type = LightType.Point;
                    _light.shadows = LightShadows.None;
                }
                _light.enabled = true;
                // The light sits at the tether point, else at the Glow anchor, else just in front
                // of the chest.
                _light.transform.position = _tethered
                    ? _tetherAt
                    : _lightAt != null
                        ? _lightAt.position
                        : transform.position + Vector3.up * (_height * .55f) + transform.forward * .45f;
                _light.color = _lightColor;
                _light.range = _lightRange;
                // Intensity flickers by ±10% at 27 rad/s.
                _light.intensity = _lightPower * (.9f + .1f * Mathf.Sin(t * 27f));
            }
            else if (_light != null && _light.enabled)
            {
                _light.enabled = false;
            }
        }

        private static Transform Orb(Transform parent, Material material, string name)
        {
            // A primitive sphere used as a glow; its collider is disabled at once and then
            // destroyed, so it never blocks or triggers anything.
            GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = name;
            Collider body = orb.GetComponent<Collider>();
            body.enabled = false;
            UnityEngine.Object.Destroy(body);
            orb.transform.SetParent(parent, false);
            Renderer renderer = orb.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Orbs start hidden; Effects shows them when their glow or spell is on.
            orb.SetActive(false);
            return orb.transform;
        }

        // With the Golden Nose skill, pigs within its range glow for the local player.
        private void GoldenNose()
        {
            if (_kind != MonsterKind.Pig)
            {
                return;
            }
            PlayerAvatar local = PlayerController.instance != null
                ? PlayerController.instance.playerAvatarScript : null;
            // The range comes from the local player's skill level, or level 0 when there is no
            // local player.
            float reach = MonsterRules.GoldenNoseRange(local != null
                ? SkillEffects.Level(local, "IHM_ST_GoldenNose") : 0);
            // A reach of zero or less turns the glow off whatever the distance.
            bool near = reach > 0f && local != null
                && Vector3.Distance(local.transform.position, transform.position) <= reach;
            // The light is created the first time a pig is in range and afterwards only toggled.
            if (near && _glow == null)
            {
                _glow = new GameObject("Golden Nose glow").AddComponent<Light>();
                _glow.transform.SetParent(transform, false);
                _glow.transform.localPosition = Vector3.up * .5f;
                _glow.type = LightType.Point;
                _glow.color = new Color(1f, .8f, .25f);
                _glow.range = 3.5f;
                _glow.shadows = LightShadows.None;
            }
            if (_glow != null)
            {
                _glow.enabled = near;
                // The glow pulses between 1.1 and 2.1.
                _glow.intensity = 1.6f + .5f * Mathf.Sin(Time.time * 4f);
            }
        }

        /// <summary>
        /// Frees the runtime meshes and materials listed in _meshes and _materials; the game
        /// objects under this transform go with the hierarchy, and materials used through
        /// sharedMaterial without being added to the lists are left alone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Mesh mesh in _meshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            foreach (Material material in _materials)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }
    }
}
