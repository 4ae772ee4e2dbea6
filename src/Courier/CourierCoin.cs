/*
 * Builds a small coin from collider-free primitive shapes plus a point light, and animates it in
 * place until it is collected. Create assembles the object and gives every coin the same two
 * static materials, painted once from a donor material. Collect only stamps the collection time.
 * Update reads that stamp to switch from the idle spin, bob and proximity chime to a 0.4 second
 * rise-and-shrink that ends by destroying the object.
 */
using UnityEngine;

namespace IncreaseHardMod.Courier;

// A slowly spinning gold gacha coin that vanishes when collected.
internal sealed class CourierCoin : MonoBehaviour
{
    /// <summary>
    /// Shared by all coins and painted on the first Create that finds a donor; until then they stay
    /// null and Part leaves the primitive's default material in place.
    /// </summary>
    private static Material _gold, _rim;
    private Vector3 _home;
    private float _collected = -1f, _nextChime;
    private Light? _light;

    internal static CourierCoin Create(Vector3 at)
    {
        var root = new GameObject("IHM Gacha Coin");
        root.transform.position = at;
        var coin = root.AddComponent<CourierCoin>();
        coin._home = at;
        var donor = Visuals.ItemArt.WeaponMaterialDonor(null);
        if (donor != null)
        {
            _gold ??= Visuals.ItemArt.Paint(donor, null, new Color(1f, .78f, .2f), "IHM Gacha Coin");
            _rim ??= Visuals.ItemArt.Paint(donor, null, new Color(.8f, .45f, .08f), "IHM Gacha Coin Rim");
        }
        // Thin gold disc: rim cylinder + bright face + small bars on both faces.
        Part(root.transform, PrimitiveType.Cylinder, Vector3.zero, new Vector3(.22f, .012f, .22f), _rim);
        Part(root.transform, PrimitiveType.Cylinder, Vector3.zero, new Vector3(.19f, .016f, .19f), _gold);
        foreach (float s in new[] { 1f, -1f })
        {
            Part(root.transform, PrimitiveType.Cube, new Vector3(0f, .025f, s * .01f), new Vector3(.08f, .012f, .07f), _rim);
            Part(root.transform, PrimitiveType.Cube, new Vector3(0f, -.025f, s * .01f), new Vector3(.08f, .012f, .07f), _gold);
        }
        var light = new GameObject("Glow").AddComponent<Light>();
        light.transform.SetParent(root.transform, false);
        light.type = LightType.Point;
        light.color = new Color(1f, .75f, .3f);
        light.range = 2.5f;
        light.intensity = 1.6f;
        coin._light = light;
        return coin;
    }

    private static void Part(Transform parent, PrimitiveType type, Vector3 at, Vector3 size, Material? material)
    {
        var p = GameObject.CreatePrimitive(type);
        // Without its collider the coin does not block players or physics objects; Destroy removes
        // it at the end of the frame.
        Destroy(p.GetComponent<Collider>());
        p.transform.SetParent(parent, false);
        p.transform.localPosition = at;
        p.transform.localScale = size;
        // Turning 90 degrees about x stands each cylinder upright with its thin axis along the
        // parent's z, so the y-axis spin in Update shows the disc edge-on, then face-on.
        p.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        if (material != null) p.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    internal void Collect()
    {
        if (_collected >= 0f) return;
        _collected = Time.time;
        try { Visuals.ItemAudio.Cue("courier_find", .4f).Play(transform.position); } catch { }
    }

    private void Update()
    {
        float t = Time.time;
        if (_collected >= 0f)
        {
            // k runs from 0 to 1 over 0.4 s. The scale (1 + 0.6k)(1 - k) gives 1 at k = 0, 0.65 at
            // k = 0.5 and 0 at k = 1, while the coin rises about 0.8 units.
            float k = (t - _collected) / .4f;
            transform.position += Vector3.up * Time.deltaTime * 2f;
            transform.localScale = Vector3.one * Mathf.Max(0f, 1f + k * .6f) * (1f - k);
            if (_light != null) _light.intensity = Mathf.Max(0f, 1.6f * (1f - k));
            if (k >= 1f) Destroy(gameObject);
            return;
        }
        // Steady spin plus gentle bob.
        transform.position = _home + Vector3.up * Mathf.Sin(t * 2.2f) * .06f;
        transform.rotation = Quaternion.Euler(0f, t * 120f, 0f);
        if (_light != null) _light.intensity = 1.3f + Mathf.Sin(t * 4f) * .3f;
        // Occasional soft chime while near the player.
        var player = PlayerAvatar.instance;
        if (player != null && t >= _nextChime && Vector3.Distance(player.transform.position, _home) < 8f)
        {
            // _nextChime starts at 0, so the first chime plays as soon as the player is within 8
            // units of the home point; later chimes wait at least 4 seconds.
            _nextChime = t + 4f;
            try { Visuals.ItemAudio.Cue("courier_find", .12f).Play(_home); } catch { }
        }
    }
}
