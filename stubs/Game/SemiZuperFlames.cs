// Stand-in for the game's SemiZuperFlames: a flame jet effect that can be switched on at a point and off.
using System.Collections.Generic;
using UnityEngine;

public class SemiZuperFlames : MonoBehaviour
{
    public bool flamesActive;
    public Light flameLight;
    public List<ParticleSystem> pukeParticles = new List<ParticleSystem>();

    public void FlamesActive(Vector3 _position, Quaternion _rotation)
    {
        transform.position = _position;
        transform.rotation = _rotation;
        if (!flamesActive)
            foreach (ParticleSystem particles in pukeParticles)
                if (particles != null) particles.Play();
        flamesActive = true;
        if (flameLight != null) flameLight.enabled = true;
    }

    public void FlamesInactive()
    {
        if (flamesActive)
            foreach (ParticleSystem particles in pukeParticles)
                if (particles != null) particles.Stop();
        flamesActive = false;
        if (flameLight != null) flameLight.enabled = false;
    }
}
