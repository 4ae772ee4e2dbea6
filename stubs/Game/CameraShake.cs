// Stand-in for the game's CameraShake: shakes the camera by an amount that fades over time.
using UnityEngine;

public class CameraShake : MonoBehaviour
{
    public float strength;
    public float timer;

    public void Update()
    {
        if (timer <= 0f)
        {
            strength = 0f;
            return;
        }
        timer -= Time.deltaTime;
    }

    public void Shake(float _strength, float _time)
    {
        strength = Mathf.Max(strength, _strength);
        timer = Mathf.Max(timer, _time);
    }
}
