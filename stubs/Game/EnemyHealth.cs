// Stand-in for the game's EnemyHealth: an enemy's health, hurt and death, and the souls it may drop.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100;
    public int healthCurrent;
    public bool dead;

    public bool spawnValuable = true;
    public int spawnValuableMax = 1;
    public int spawnValuableCurrent;

    public bool impactHurt;
    public int impactLightDamage;
    public int impactMediumDamage;
    public int impactHeavyDamage;
    public bool objectHurt;
    public float objectHurtMultiplier = 1f;

    public Transform meshParent;
    public List<MeshRenderer> renderers = new List<MeshRenderer>();
    public List<Material> instancedMaterials = new List<Material>();

    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    public float nonStunHurtTimer;

    public void Awake()
    {
        if (enemy == null)
        {
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            enemy = parent != null ? parent.GetComponentInChildren<Enemy>(true) : GetComponent<Enemy>();
        }
        healthCurrent = health;
    }

    public void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Update()
    {
        if (nonStunHurtTimer > 0f)
            nonStunHurtTimer -= Time.deltaTime;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0)
            return;
        healthCurrent -= _damage;
        onHurt.Invoke();
        if (healthCurrent <= 0)
        {
            healthCurrent = 0;
            Death(_hurtDirection);
        }
    }

    // For the given time, hurts do not stun the enemy.
    public void NonStunHurtOverride(float _time)
    {
        nonStunHurtTimer = Mathf.Max(nonStunHurtTimer, _time);
    }

    public void Death(Vector3 _deathDirection)
    {
        dead = true;
        onDeath.Invoke();
        if (enemy != null && enemy.EnemyParent != null)
            enemy.EnemyParent.Despawn();
    }
}
