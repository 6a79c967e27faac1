/*
 * Adds the Fireball card: it sets damage, reload and attack speed, tints its bullets red, and adds
 * an explosion copied from the Demonic pact card that burns enemies it hits. OnAddCard appends a
 * copy of FireballSplash's entry to the gun's spawn list. It also hooks AddFireball to each shot,
 * which tags bullets with FireballProjectile for tinting. When the splash hits an enemy,
 * FireballSplashBurn attaches a FireballBurn, which deals damage in six timed ticks. The burn ends
 * early on death, revive, or the attacker losing the card.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

public sealed class FireballProjectile : MonoBehaviour
{
    private void Start()
    {
        VanillaEffectVisuals.Tint(gameObject, Fireball.FireColor);
    }
}

public sealed class FireballBurn : MonoBehaviour
{
    private Player target;
    private Player source;
    /// <summary>
    /// The full burn damage split evenly across the ticks and aimed along the push direction. For
    /// example, 12 damage gives 2 per tick, dealt six times at half-second steps, three seconds in
    /// all.
    /// </summary>
    private Vector2 tickDamage;
    private float elapsed = 0f;
    private int ticks = 0;
    private bool stopped = false;
    private const int TickCount = 6;
    private const float Interval = 0.5f;

    internal void Initialize(Player victim, Player attacker, float damage,
        Vector2 direction)
    {
        target = victim;
        source = attacker;
        tickDamage = direction * (damage / TickCount);
        // A revive ends the burn, so it does not carry into the next life; OnDestroy removes this
        // handler.
        target.data.healthHandler.reviveAction += Stop;
    }

    private void Update()
    {
        if (stopped)
        {
            return;
        }
        // Stops when the target is dead, the attacker is gone, or the attacker no longer holds
        // Fireball.
        if (!CombatCardEffects.IsAlive(target) || source == null
            || !CombatCardEffects.Has<Fireball>(source))
        {
            Stop();
            return;
        }

        elapsed += TimeHandler.deltaTime;
        // The loop catches up after long frames: with 1.2 seconds accumulated, two ticks fire and
        // 0.2 carries over.
        while (elapsed >= Interval && ticks < TickCount)
        {
            elapsed -= Interval;
            ticks++;
            target.data.healthHandler.CallTakeDamage(
                tickDamage, target.transform.position,
                null, source, true);
            // A tick can kill the target or stop this component, so the check follows every tick.
            if (stopped || !CombatCardEffects.IsAlive(target))
            {
                Stop();
                return;
            }
        }
        if (ticks >= TickCount)
        {
            Stop();
        }
    }

    /// <summary>
    /// Repeat calls do nothing thanks to stopped. Destroy later triggers OnDisable, which calls
    /// Stop again and returns at once.
    /// </summary>
    private void Stop()
    {
        if (stopped)
        {
            return;
        }
        stopped = true;
        enabled = false;
        Destroy(this);
    }

    private void OnDisable()
    {
        Stop();
    }

    private void OnDestroy()
    {
        if (target != null)
        {
            target.data.healthHandler.reviveAction -= Stop;
        }
    }
}

internal static class FireballSplash
{
    // Built once from Demonic pact's explosion entry and copied for each gun.
    private static ObjectsToSpawn template = null;
    private static bool warned = false;

    /// <summary>
    /// Builds the template on the first success, then returns a fresh shallow copy on each call.
    /// Each gun thus gets its own entry, while every entry points at the same template effect.
    /// While Demonic pact has no entry with an Explosion, it returns null and logs once.
    /// </summary>
    internal static ObjectsToSpawn GetEntry()
    {
        if (template == null)
        {
            CardInfo pact = VanillaEffectVisuals.FindCard("Demonic pact");
            Gun pactGun = pact == null ? null : pact.GetComponent<Gun>();
            if (pactGun != null && pactGun.objectsToSpawn != null)
            {
                foreach (ObjectsToSpawn entry in pactGun.objectsToSpawn)
                {
                    if (entry != null && entry.effect != null
                        && entry.effect.GetComponent<Explosion>() != null)
                    {
                        // The copies live under an inactive holder that persists across scenes, so
                        // they do nothing until a gun spawns them.
                        GameObject holder = new GameObject("Fireball Effect Templates");
                        holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(holder);
                        template = Copy(entry);
                        template.effect = UnityEngine.Object.Instantiate(entry.effect, holder.transform);
                        template.effect.name = "Fireball Demonic Splash";
                        Explosion explosion = template.effect.GetComponent<Explosion>();
                        explosion.enabled = true;
                        explosion.auto = true;
                        // Raises the splash damage to at least 12.
                        explosion.damage = Mathf.Max(12f, explosion.damage);
                        explosion.staticRangeMultiplier = true;
                        // activeSelf is set so spawned copies start active, even though the
                        // template sits under the inactive holder.
                        template.effect.SetActive(true);
                        template.effect.AddComponent<FireballSplashBurn>();
                        template.effect.AddComponent<FireballEffectTint>();
                        VanillaEffectVisuals.Tint(template.effect, Fireball.FireColor);

                        if (entry.AddToProjectile != null)
                        {
                            template.AddToProjectile = UnityEngine.Object.Instantiate(
                                entry.AddToProjectile, holder.transform);
                            template.AddToProjectile.AddComponent<FireballEffectTint>();
                            VanillaEffectVisuals.Tint(template.AddToProjectile, Fireball.FireColor);
                        }
                        // Only the first entry with an Explosion is used.
                        break;
                    }
                }
            }
        }

        if (template != null)
        {
            return Copy(template);
        }
        if (!warned)
        {
            Debug.LogError("[Lost Cards] Fireball: Demonic pact splash prefab unavailable.");
        }
        warned = true;
        return null;
    }

    /// <summary>
    /// Copies the public instance fields one by one, so referenced objects such as effect are
    /// shared, not cloned.
    /// </summary>
    private static ObjectsToSpawn Copy(ObjectsToSpawn source)
    {
        ObjectsToSpawn copy = new ObjectsToSpawn();
        foreach (FieldInfo field in typeof(ObjectsToSpawn).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            field.SetValue(copy, field.GetValue(source));
        }
        return copy;
    }
}

/// <summary>
/// Order 100 makes this Start run after the Start of default-order scripts, so this tint is applied
/// after theirs.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class FireballEffectTint : MonoBehaviour
{
    private void Start()
    {
        VanillaEffectVisuals.Tint(gameObject, Fireball.FireColor);
    }
}

public sealed class FireballSplashBurn : MonoBehaviour
{
    private Explosion explosion;
    /// <summary>
    /// Players already burned by this explosion. HashSet.Add returns false on repeats, so each
    /// player burns once per explosion; the same set is also passed to FireballArea.
    /// </summary>
    private readonly HashSet<Player> burned = new HashSet<Player>();

    private void Awake()
    {
        explosion = GetComponent<Explosion>();
        explosion.DealDamageAction += Burn;
    }

    /// <summary>
    /// Range and damage follow the object's x scale only when scaleRadius or scaleDmg is set: scale
    /// 2 with range 5 gives a radius of 10.
    /// </summary>
    private void Start()
    {
        SpawnedAttack attack = GetComponent<SpawnedAttack>();
        if (attack == null || attack.spawner == null)
        {
            return;
        }
        float scale = explosion.scaleRadius
            ? Mathf.Abs(transform.localScale.x) : 1f;
        float damageScale = explosion.scaleDmg
            ? Mathf.Abs(transform.localScale.x) : 1f;
        FireballArea.Spawn(attack.spawner, transform.position,
            explosion.range * scale, explosion.damage * damageScale,
            attack.IsMine(), burned);
    }

    /// <summary>
    /// Only the client that owns the spawned attack applies burns. Teammates, blocking players and
    /// players already burned are skipped.
    /// </summary>
    private void Burn(Damagable victim)
    {
        SpawnedAttack attack = GetComponent<SpawnedAttack>();
        if (attack == null || attack.spawner == null || !attack.IsMine())
        {
            return;
        }

        Player player = victim.GetComponentInParent<Player>();
        if (!CombatCardEffects.IsAlive(player)
            || player.teamID == attack.spawner.teamID
            || player.data.block.IsBlocking() || !burned.Add(player))
        {
            return;
        }

        float scale = explosion.scaleDmg ? explosion.transform.localScale.x : 1f;
        // Points from the explosion to the player. A player exactly at the centre gets straight
        // up, so normalizing never works on a zero vector.
        Vector2 away = player.transform.position - transform.position;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = Vector2.up;
        }
        player.gameObject.AddComponent<FireballBurn>().Initialize(
            player, attack.spawner,
            Mathf.Max(0f, explosion.damage * scale), away.normalized);
    }

    private void OnDestroy()
    {
        if (explosion != null)
        {
            explosion.DealDamageAction -= Burn;
        }
    }
}

public class Fireball : CustomCard
{
    internal static readonly Color FireColor =
        new Color(1f, 0.08f, 0.02f, 1f);
    internal const float BurnDuration = 3f;

    protected override string GetTitle()
    {
        return "Fireball";
    }

    protected override string GetDescription()
    {
        return "May chaos take the world.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Uncommon;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("Fireball");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new[]
        {
            new CardInfoStat { positive = true, stat = "Damage", amount = "+50%" },
            new CardInfoStat { positive = false, stat = "Reload time", amount = "+0.5s" },
            new CardInfoStat { positive = false, stat = "Attack speed", amount = "-25%" }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun,
        ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
    {
        gun.damage = 1.5f;
        gun.projectileColor = FireColor;
        // The quotient evaluates to about 1.333.
        gun.attackSpeed = 1.5f / 1.125f;
        gun.reloadTimeAdd = 0.5f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo,
        CharacterData characterData, HealthHandler healthHandler,
        Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        ObjectsToSpawn splash = FireballSplash.GetEntry();
        // Any earlier splash entry is removed first, so adding or reassigning the card again never
        // stacks two splashes. The -= and += pair does the same for the shot handler.
        RemoveSplash(gun);
        if (splash != null)
        {
            List<ObjectsToSpawn> effects = new List<ObjectsToSpawn>(gun.objectsToSpawn ?? new ObjectsToSpawn[0]);
            effects.Add(splash);
            gun.objectsToSpawn = effects.ToArray();
        }
        gun.ShootPojectileAction -= AddFireball;
        gun.ShootPojectileAction += AddFireball;
    }

    public override void OnReassignCard(Player player, Gun gun,
        GunAmmo gunAmmo, CharacterData characterData,
        HealthHandler healthHandler, Gravity gravity, Block block,
        CharacterStatModifiers characterStats)
    {
        OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats);
    }

    public override void OnRemoveCard(Player player, Gun gun,
        GunAmmo gunAmmo, CharacterData characterData,
        HealthHandler healthHandler, Gravity gravity, Block block,
        CharacterStatModifiers characterStats)
    {
        RemoveSplash(gun);
        gun.ShootPojectileAction -= AddFireball;
    }

    private static void RemoveSplash(Gun gun)
    {
        if (gun.objectsToSpawn != null)
        {
            // Keeps null entries and entries without a FireballSplashBurn, dropping every splash
            // entry this card added.
            gun.objectsToSpawn = Array.FindAll(gun.objectsToSpawn, entry =>
                entry == null || entry.effect == null
                || entry.effect.GetComponent<FireballSplashBurn>() == null);
        }
    }

    /// <summary>
    /// Tags only bullets that carry a ProjectileHit, and each one at most once.
    /// </summary>
    private static void AddFireball(GameObject projectile)
    {
        if (projectile.GetComponent<ProjectileHit>() == null
            || projectile.GetComponent<FireballProjectile>() != null)
        {
            return;
        }
        projectile.AddComponent<FireballProjectile>();
    }
}
