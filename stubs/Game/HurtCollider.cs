// Stand-in for the game's HurtCollider: hurts the players, enemies and physics objects inside its collider.
using System.Collections.Generic;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact
    {
        None,
        Light,
        Medium,
        Heavy
    }

    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public bool deathPit;

    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage = 10;
    public float playerDamageCooldown = 0.25f;
    public float playerHitForce;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public float playerTumbleTime;
    public float playerStunTime;

    public bool physLogic = true;
    public bool physDestroy;
    public bool physHingeDestroy;
    public BreakImpact physImpact = BreakImpact.Medium;
    public float physHitForce;
    public float physHitTorque;

    public bool enemyLogic = true;
    public bool enemyKill;
    public int enemyDamage = 10;
    public float enemyDamageCooldown = 0.25f;
    public bool enemyStun;
    public float enemyStunTime;
    public bool enemyRayCast;
    public BreakImpact enemyImpact = BreakImpact.Medium;
    public float enemyHitForce;
    public float enemyHitTorque;

    public Vector2 horizontalVerticalHitForce;

    private readonly Dictionary<Object, float> _cooldowns = new Dictionary<Object, float>();

    // Checks what stands inside the collider and hurts each target once per cooldown.
    public void Update()
    {
        var expired = new List<Object>();
        var keys = new List<Object>(_cooldowns.Keys);
        foreach (Object key in keys)
        {
            _cooldowns[key] -= Time.deltaTime;
            if (_cooldowns[key] <= 0f)
                expired.Add(key);
        }
        foreach (Object key in expired)
            _cooldowns.Remove(key);

        Collider own = GetComponent<Collider>();
        if (own == null || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        Bounds bounds = own.bounds;
        var players = new HashSet<PlayerAvatar>();
        var enemies = new HashSet<Enemy>();
        var objects = new HashSet<PhysGrabObject>();
        foreach (Collider hit in Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
        {
            if (hit == own)
                continue;
            PlayerAvatar player = hit.GetComponentInParent<PlayerAvatar>();
            if (player != null)
            {
                players.Add(player);
                continue;
            }
            EnemyParent enemyParent = hit.GetComponentInParent<EnemyParent>();
            if (enemyParent != null && enemyParent.Enemy != null)
            {
                enemies.Add(enemyParent.Enemy);
                continue;
            }
            PhysGrabObject physGrabObject = hit.GetComponentInParent<PhysGrabObject>();
            if (physGrabObject != null)
                objects.Add(physGrabObject);
        }

        Enemy owner = GetComponentInParent<Enemy>();
        foreach (PlayerAvatar player in players)
        {
            if (playerLogic && !_cooldowns.ContainsKey(player))
            {
                _cooldowns[player] = playerDamageCooldown;
                PlayerHurt(player);
            }
        }
        foreach (Enemy enemy in enemies)
        {
            if (enemyLogic && enemy != owner && !_cooldowns.ContainsKey(enemy))
            {
                _cooldowns[enemy] = enemyDamageCooldown;
                EnemyHurt(enemy);
            }
        }
        foreach (PhysGrabObject physGrabObject in objects)
        {
            if (physLogic && !_cooldowns.ContainsKey(physGrabObject))
            {
                _cooldowns[physGrabObject] = 0.25f;
                PhysObjectHurt(physGrabObject, physImpact, physHitForce, physHitTorque, true, physDestroy, owner);
            }
        }
    }

    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player == null || _player.playerHealth == null)
            return;
        int enemyIndex = SemiFunc.EnemyGetIndex(GetComponentInParent<Enemy>());
        int damage = playerKill ? _player.playerHealth.health : playerDamage;
        if (damage > 0)
            _player.playerHealth.Hurt(damage, false, enemyIndex, false);
    }

    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || !enemyLogic)
            return false;
        Vector3 direction = (_enemy.transform.position - transform.position).normalized;
        if (_enemy.HasHealth)
        {
            if (enemyKill)
                _enemy.Health.Hurt(_enemy.Health.healthCurrent, direction);
            else if (enemyDamage > 0)
                _enemy.Health.Hurt(enemyDamage, direction);
        }
        if (enemyStun && enemyStunTime > 0f && _enemy.HasStateStunned)
            _enemy.StateStunned.Set(enemyStunTime);
        if (_enemy.HasRigidbody && _enemy.Rigidbody.rb != null && enemyHitForce > 0f)
            _enemy.Rigidbody.rb.AddForce(direction * enemyHitForce, ForceMode.Impulse);
        return true;
    }

    public bool PhysObjectHurt(PhysGrabObject physGrabObject, BreakImpact impact, float hitForce, float hitTorque, bool apply, bool destroyLaunch, Enemy enemy = null)
    {
        if (physGrabObject == null)
            return false;
        if (apply && physGrabObject.rb != null && hitForce > 0f)
        {
            Vector3 direction = (physGrabObject.transform.position - transform.position).normalized;
            physGrabObject.rb.AddForce(direction * hitForce, ForceMode.Impulse);
        }
        if (apply && impact != BreakImpact.None && physGrabObject.impactDetector != null)
            physGrabObject.impactDetector.ImpactSet((PhysGrabObjectImpactDetector.ImpactState)impact);
        return true;
    }
}
