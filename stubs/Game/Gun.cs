// Stand-in for the game's own weapon types (Gun, GunAmmo, ProjectileInit, ObjectsToSpawn). Not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ObjectsToSpawn
{
    public GameObject effect;             // spawned where the projectile hits
    public GameObject AddToProjectile;    // attached to each projectile when it is fired
}

public class ProjectileEntry
{
}

/// <summary>
/// Stats are public fields. A fresh Gun is neutral as a card template: multipliers are 1, additions 0
/// (numberOfProjectiles 1, which a card adds as "numberOfProjectiles - 1").
/// </summary>
public class Gun : MonoBehaviour
{
    public const float BaseDamage = 55f;       // bullet damage at damage 1
    public const float BaseSpeed = 40f;        // bullet speed (units/s) at projectileSpeed 1
    public const float BaseCooldown = 0.3f;    // seconds between shots at attackSpeed 1, defaultCooldown 1
    public const float BurstInterval = 0.1f;   // seconds between bursts (plus timeBetweenBullets)
    public const float SpreadDegrees = 90f;    // spread 1 scatters up to ±90°
    public const float BaseSpread = 0.005f;    // a player's gun scatters a little (±0.45°)

    // Multipliers (1 = neutral)
    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    public float attackSpeed = 1f;
    public float defaultCooldown = 1f;
    public float projectileSpeed = 1f;
    public float multiplySpread = 1f;
    public float projectileSize = 1f;
    public float knockback = 1f;
    public float recoil = 1f;
    public float bodyRecoil = 1f;
    // Additions (0 = neutral)
    public float spread;
    public float evenSpread;
    public float percentageDamage;
    public float slow;
    public float explodeNearEnemyDamage;
    public float explodeNearEnemyRange;
    public float timeBetweenBullets;
    public float reloadTimeAdd;
    public int numberOfProjectiles = 1;
    public int bursts;
    public int reflects;
    public int ammo;                            // added to GunAmmo.maxAmmo when a card is applied
    public Color projectileColor = new Color(0f, 0f, 0f, 0f); // alpha 0: the default bullet colour
    public bool useCharge;

    public Player player;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public ProjectileEntry[] projectiles = new ProjectileEntry[0];
    public Action<GameObject> ShootPojectileAction;

    public int gunID;                           // stand-in: unique per instance, used by the SeparateGun path
    private static int nextGunId;
    private float sinceAttack = float.MaxValue;

    private void Awake()
    {
        gunID = ++nextGunId;
    }

    private void Update()
    {
        sinceAttack += Time.deltaTime;
    }

    /// <summary>Seconds between shots.</summary>
    public float AttackCooldown()
    {
        return BaseCooldown * attackSpeed * defaultCooldown;
    }

    /// <summary>Fires when off cooldown and the magazine is not empty or reloading.</summary>
    public void Attack()
    {
        if (player == null || !isActiveAndEnabled) return;
        if (sinceAttack < AttackCooldown()) return;
        GunAmmo gunAmmo = GetComponentInChildren<GunAmmo>();
        if (gunAmmo != null && !gunAmmo.CanShoot()) return;
        sinceAttack = 0f;
        StartCoroutine(FireBurst());
    }

    // One Attack: bursts × numberOfProjectiles bullets. The first bullet uses ammo; the others go through the
    // noAmmoUse path; a gun that is not its player's main gun uses the SeparateGun path (ammo per bullet).
    // Duplicate's transpiler needs exactly these three RPC calls and three OFFLINE_ calls here.
    private IEnumerator FireBurst()
    {
        bool ammoUsed = false;
        int burstCount = Mathf.Max(1, bursts);
        for (int burst = 0; burst < burstCount; burst++)
        {
            if (burst > 0) yield return new WaitForSeconds(BurstInterval + timeBetweenBullets);
            if (player == null || !isActiveAndEnabled) yield break;
            int sender = player.playerID;
            float seed = UnityEngine.Random.Range(0f, 1f);
            int count = Mathf.Max(1, numberOfProjectiles);
            for (int i = 0; i < count; i++)
            {
                GameObject bullet = SpawnProjectile();
                PhotonView view = bullet.GetComponent<PhotonView>();
                ProjectileInit init = bullet.GetComponent<ProjectileInit>();
                bool offline = PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom;
                int mode = IsSeparateGun() ? 2 : ammoUsed ? 1 : 0;
                ammoUsed = true;
                switch (mode)
                {
                    case 0:
                        if (offline) init.OFFLINE_Init(sender, i, 1f, seed);
                        else view.RPC("RPCA_Init", RpcTarget.All, new object[] { sender, i, 1f, seed });
                        break;
                    case 1:
                        if (offline) init.OFFLINE_Init_noAmmoUse(sender, i, 1f, seed);
                        else view.RPC("RPCA_Init_noAmmoUse", RpcTarget.All, new object[] { sender, i, 1f, seed });
                        break;
                    default:
                        if (offline) init.OFFLINE_Init_SeparateGun(sender, gunID, i, 1f, seed);
                        else view.RPC("RPCA_Init_SeparateGun", RpcTarget.All, new object[] { sender, gunID, i, 1f, seed });
                        break;
                }
            }
        }
    }

    private bool IsSeparateGun()
    {
        var data = player.data;
        return data != null && data.weaponHandler != null && data.weaponHandler.gun != this;
    }

    private GameObject SpawnProjectile()
    {
        GameObject bullet = Instantiate(GameAssets.Projectile);
        bullet.transform.position = transform.position;   // the player side keeps the gun at the muzzle
        return bullet;
    }

    /// <summary>The aim of the character holding this gun (a clone's own aim, even though player is the owner).</summary>
    internal Vector3 AimDirection()
    {
        CharacterData holder = GetComponentInParent<CharacterData>();
        if (holder == null && player != null) holder = player.data;
        Vector3 aim = holder == null ? Vector3.zero : holder.aimDirection;
        if (aim.sqrMagnitude < 0.0001f && holder != null && holder.input != null) aim = holder.input.aimDirection;
        aim.z = 0f;
        return aim.sqrMagnitude < 0.0001f ? new Vector3(1f, 0f, 0f) : aim.normalized;
    }

    public void BulletInit(GameObject bullet, int count, float damageM, float randomSeed, bool useAmmo)
    {
        var hit = bullet.GetComponent<ProjectileHit>();
        var move = bullet.GetComponent<MoveTransform>();
        var attack = bullet.GetComponent<SpawnedAttack>();
        if (hit != null)
        {
            hit.damage = BaseDamage * damage * bulletDamageMultiplier * damageM;
            hit.ownPlayer = player;
            hit.reflects = reflects;
            hit.objectsToSpawn = objectsToSpawn == null ? new ObjectsToSpawn[0] : (ObjectsToSpawn[])objectsToSpawn.Clone();
            if (player != null && player.data != null && !hit.playersHit.Contains(player.data.healthHandler))
                hit.playersHit.Add(player.data.healthHandler);
        }
        if (move != null)
        {
            // Deterministic spread from (seed, count): a pseudo-random value in [-1, 1], pulled toward an
            // even fan by evenSpread.
            int total = Mathf.Max(1, numberOfProjectiles);
            float random = Frac(MathF.Sin(randomSeed * 12.9898f + count * 78.233f) * 43758.547f) * 2f - 1f;
            float even = total > 1 ? -1f + 2f * count / (total - 1) : 0f;
            float blend = Math.Clamp(evenSpread, 0f, 1f);
            float t = random + (even - random) * blend;
            float angle = spread * multiplySpread * SpreadDegrees * t * MathF.PI / 180f;
            Vector3 aim = AimDirection();
            Vector3 dir = new Vector3(aim.x * MathF.Cos(angle) - aim.y * MathF.Sin(angle), aim.x * MathF.Sin(angle) + aim.y * MathF.Cos(angle), 0f);
            move.velocity = Vector3.zero;
            move.localForce = dir * (BaseSpeed * projectileSpeed);   // launch velocity, applied when the bullet starts
        }
        bullet.transform.localScale = Vector3.one * projectileSize;
        if (attack != null)
        {
            attack.spawner = player;
            attack.SetColor(projectileColor.a > 0f ? projectileColor : SpawnedAttack.DefaultColor);
        }
        if (objectsToSpawn != null)
        {
            foreach (ObjectsToSpawn entry in objectsToSpawn)
            {
                if (entry == null || entry.AddToProjectile == null) continue;
                GameObject added = Instantiate(entry.AddToProjectile, bullet.transform);
                added.transform.localPosition = Vector3.zero;
            }
        }
        ShootPojectileAction?.Invoke(bullet);
        if (useAmmo)
        {
            GunAmmo gunAmmo = GetComponentInChildren<GunAmmo>();
            if (gunAmmo != null) gunAmmo.Shoot(bullet);
        }
    }

    private static float Frac(float value)
    {
        return value - MathF.Floor(value);
    }

    public void ResetStats()
    {
        damage = bulletDamageMultiplier = attackSpeed = defaultCooldown = projectileSpeed = 1f;
        multiplySpread = projectileSize = knockback = recoil = bodyRecoil = 1f;
        spread = BaseSpread;
        evenSpread = percentageDamage = slow = explodeNearEnemyDamage = explodeNearEnemyRange = 0f;
        timeBetweenBullets = reloadTimeAdd = 0f;
        numberOfProjectiles = 1;
        bursts = reflects = ammo = 0;
        projectileColor = new Color(0f, 0f, 0f, 0f);
        useCharge = false;
        objectsToSpawn = new ObjectsToSpawn[0];
    }

    /// <summary>
    /// Stand-in helper for ApplyCardStats: adds the Gun values that cards set in SetupCard to this gun
    /// (multipliers multiply, additions add, a set colour replaces) and the card's ammo to this gun's
    /// GunAmmo.maxAmmo (at least 1).
    /// </summary>
    internal void ApplyCard(Gun card)
    {
        damage *= card.damage;
        attackSpeed *= card.attackSpeed;
        projectileSpeed *= card.projectileSpeed;
        multiplySpread *= card.multiplySpread;
        reloadTimeAdd += card.reloadTimeAdd;
        ammo += card.ammo;
        if (card.projectileColor.a > 0f) projectileColor = card.projectileColor;
        GunAmmo gunAmmo = GetComponentInChildren<GunAmmo>(true);
        if (gunAmmo != null && card.ammo != 0) gunAmmo.AddMaxAmmo(card.ammo);
    }
}

public class GunAmmo : MonoBehaviour
{
    public const int BaseMaxAmmo = 3;
    public const float BaseReloadTime = 2f;

    public int maxAmmo = BaseMaxAmmo;
    public float ammoReg;                     // rounds regained per second while not reloading
    public float reloadTime = BaseReloadTime;
    public float reloadTimeMultiplier = 1f;
    [SerializeField] private int currentAmmo = BaseMaxAmmo;
    private Gun gun;
    private float reloadCounter;
    private float currentRegCounter;
    private bool reloading;

    private void Awake()
    {
        gun = GetComponentInParent<Gun>();
    }

    public float ReloadDuration()
    {
        return Mathf.Max(0f, (reloadTime + (gun != null ? gun.reloadTimeAdd : 0f)) * reloadTimeMultiplier);
    }

    internal bool CanShoot()
    {
        return !reloading && currentAmmo > 0;
    }

    public void Shoot(GameObject projectile)
    {
        currentAmmo = Mathf.Max(0, currentAmmo - 1);
        if (currentAmmo == 0 && !reloading) StartReload();
    }

    private void Update()
    {
        if (currentAmmo > maxAmmo) currentAmmo = maxAmmo;
        if (!reloading && currentAmmo <= 0) StartReload();
        if (reloading)
        {
            reloadCounter -= Time.deltaTime;
            if (reloadCounter <= 0f) ReloadAmmo();
            return;
        }
        if (ammoReg > 0f && currentAmmo < maxAmmo)
        {
            currentRegCounter += ammoReg * Time.deltaTime;
            while (currentRegCounter >= 1f && currentAmmo < maxAmmo) { currentAmmo++; currentRegCounter -= 1f; }
        }
        else currentRegCounter = 0f;
    }

    private void StartReload()
    {
        reloading = true;
        reloadCounter = ReloadDuration();
    }

    /// <summary>Full magazine at once, reload cancelled (e.g. at round start).</summary>
    public void ReloadAmmo()
    {
        reloading = false;
        reloadCounter = 0f;
        currentAmmo = Mathf.Max(1, maxAmmo);
    }

    internal void AddMaxAmmo(int amount)
    {
        maxAmmo = Mathf.Max(1, maxAmmo + amount);
        currentAmmo = Math.Min(currentAmmo, maxAmmo);
    }

    public void ResetStats()
    {
        maxAmmo = BaseMaxAmmo;
        ammoReg = 0f;
        reloadTime = BaseReloadTime;
        reloadTimeMultiplier = 1f;
        ReloadAmmo();
    }
}

public class ProjectileInit : MonoBehaviour
{
    public void OFFLINE_Init(int sender, int count, float damage, float seed)
    {
        Init(FindGun(sender, -1), count, damage, seed, true);
    }

    public void OFFLINE_Init_noAmmoUse(int sender, int count, float damage, float seed)
    {
        Init(FindGun(sender, -1), count, damage, seed, false);
    }

    public void OFFLINE_Init_SeparateGun(int sender, int gunId, int count, float damage, float seed)
    {
        Init(FindGun(sender, gunId), count, damage, seed, true);
    }

    public void RPCA_Init(int sender, int count, float damage, float seed)
    {
        OFFLINE_Init(sender, count, damage, seed);
    }

    public void RPCA_Init_noAmmoUse(int sender, int count, float damage, float seed)
    {
        OFFLINE_Init_noAmmoUse(sender, count, damage, seed);
    }

    public void RPCA_Init_SeparateGun(int sender, int gunId, int count, float damage, float seed)
    {
        OFFLINE_Init_SeparateGun(sender, gunId, count, damage, seed);
    }

    private void Init(Gun gun, int count, float damage, float seed, bool useAmmo)
    {
        if (gun == null)
        {
            Destroy(gameObject);
            return;
        }
        gun.BulletInit(gameObject, count, damage, seed, useAmmo);
    }

    private static Gun FindGun(int sender, int gunId)
    {
        if (gunId >= 0)
            foreach (Gun candidate in FindObjectsOfType<Gun>())
                if (candidate.gunID == gunId) return candidate;
        if (PlayerManager.instance == null) return null;
        Player player = PlayerManager.instance.players.Find(p => p != null && p.playerID == sender);
        return player == null || player.data == null || player.data.weaponHandler == null ? null : player.data.weaponHandler.gun;
    }
}
