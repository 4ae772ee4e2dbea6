// Stand-in for the game's PlayerHealth: a player's health, hurt/heal and death at zero.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;

    public int health = 100;
    public int maxHealth = 100;
    public bool healthSet;
    public bool godMode;
    public float invincibleTimer;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    public void Start()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        StartCoroutine(Fetch());
    }

    public IEnumerator Fetch()
    {
        yield return null;
        StatsManager stats = StatsManager.instance;
        string steamID = playerAvatar != null ? playerAvatar.steamID : null;
        if (stats != null && !string.IsNullOrEmpty(steamID))
        {
            maxHealth = 100 + (stats.playerUpgradeHealth.TryGetValue(steamID, out int upgrades) ? upgrades * 20 : 0);
            int saved = stats.GetPlayerHealth(steamID);
            health = saved > 0 ? Mathf.Min(saved, maxHealth) : maxHealth;
        }
        healthSet = true;
    }

    public void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f) return;
        if (playerAvatar != null && playerAvatar.deadSet) return;
        // Saving grace leaves one point to a player who had more than five.
        if (savingGrace && health > 5 && health - damage <= 0)
            damage = health - 1;
        health = Mathf.Max(0, health - damage);
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(UpdateHealthRPC), RpcTarget.Others, health, maxHealth, true, hurtByHeal);
        if (playerAvatar != null && playerAvatar.isLocal && CameraGlitch.Instance != null)
        {
            if (damage >= 25) CameraGlitch.Instance.PlayLongHurt();
            else CameraGlitch.Instance.PlayShortHurt();
        }
        if (health <= 0 && playerAvatar != null)
            playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HurtOtherRPC), RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex, hurtByHeal);
        else Hurt(damage, savingGrace, enemyIndex, hurtByHeal);
    }

    [PunRPC]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal)
    {
        if (photonView == null || photonView.IsMine) Hurt(damage, savingGrace, enemyIndex, hurtByHeal);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || health <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(UpdateHealthRPC), RpcTarget.Others, health, maxHealth, effect, false);
    }

    public void HealOther(int healAmount, bool effect)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HealOtherRPC), RpcTarget.All, healAmount, effect);
        else Heal(healAmount, effect);
    }

    [PunRPC]
    public void HealOtherRPC(int healAmount, bool effect)
    {
        if (photonView == null || photonView.IsMine) Heal(healAmount, effect);
    }

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurtByHeal)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}
