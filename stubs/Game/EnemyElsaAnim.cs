// Stand-in for the game's EnemyElsaAnim: the Elsa enemy's effects, here the hearts shown when petted.
using UnityEngine;

public class EnemyElsaAnim : MonoBehaviour
{
    public ParticleSystem petHeartParticles;
}
