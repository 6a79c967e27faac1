/*
 * Defines several cards and the components that carry out their effects. Focused Shot and Gotta Go
 * Fast change gun stats in SetupCard. Gotta Go Fast also uses a Harmony postfix on Gun.BulletInit
 * to tag new bullets with a component that multiplies their velocity every frame. Coin Flip stores
 * one roll per player ID, made locally offline or sent by RPC from the owning client online, and
 * GambleEffect scales many stats while recording an undo action for each change. Heavy Landing
 * tracks the peak height during a fall; on a heavy landing it sends a shockwave that damages
 * enemies in range and in line of sight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using Sonigon;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The card's only effect is the spread multiplier set on the gun in SetupCard; its add and remove
/// hooks do nothing.
/// </summary>
public class FocusedShot : CustomCard
{
    protected override string GetTitle()
    {
        return "Focused Shot";
    }

    protected override string GetDescription()
    {
        return "Reduce your bullet spray by 50%.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Common;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.TechWhite;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("FocusedShot");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat { positive = true, stat = "Spray", amount = "-50%" }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // 0.5 halves the spread, matching the -50% shown in GetStats.
        gun.multiplySpread = 0.5f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }
}

public class Gamble : CustomCard
{
    /// <summary>
    /// Roll result per playerID, kept until ResetGame, so adding or reassigning the card again
    /// reuses the same outcome instead of rolling again.
    /// </summary>
    private static readonly Dictionary<int, bool> Results = new Dictionary<int, bool>();
    /// <summary>
    /// The effect waiting for each player's roll; online the result can arrive through ReceiveRoll
    /// after OnAddCard has returned.
    /// </summary>
    private static readonly Dictionary<int, GambleEffect> Waiting = new Dictionary<int, GambleEffect>();

    protected override string GetTitle()
    {
        return "Coin Flip";
    }

    protected override string GetDescription()
    {
        return "One coin flip: double or halve your current combat stats. Winning also halves reload time, block cooldown and spread. Losing doubles them.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Rare;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.TechWhite;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("Gamble");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat { positive = true, stat = "Double stats", amount = "50%" },
            new CardInfoStat { positive = false, stat = "Half stats", amount = "50%" }
        };
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Reusing the existing component keeps a single GambleEffect per player.
        GambleEffect effect = player.GetComponent<GambleEffect>();
        if (effect == null)
        {
            effect = player.gameObject.AddComponent<GambleEffect>();
        }
        // Prepare refreshes the references and re-arms the effect; Apply still acts only once
        // until Remove or ForgetAppliedStats clears its applied flag.
        effect.Prepare(characterData, gun, gunAmmo, healthHandler, block, characterStats);
        Waiting[player.playerID] = effect;

        bool won;
        // A stored result is applied straight away without a new roll.
        if (Results.TryGetValue(player.playerID, out won))
        {
            effect.Apply(won);
            return;
        }

        // Without a network room, the roll is made and delivered locally.
        if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
        {
            ReceiveRoll(player.playerID, UnityEngine.Random.value < 0.5f);
            return;
        }
        // Online, only the owning client rolls, so every client that runs ReceiveRoll gets the
        // same bool.
        if (characterData.view.IsMine)
        {
            NetworkingManager.RPC(typeof(Gamble), "ReceiveRoll", new object[] { player.playerID, UnityEngine.Random.value < 0.5f });
        }
    }

    [UnboundRPC]
    public static void ReceiveRoll(int playerId, bool won)
    {
        // The first result for an ID wins; if true arrives and then false, Results keeps true and
        // every Apply uses it.
        if (!Results.ContainsKey(playerId))
        {
            Results.Add(playerId, won);
        }
        GambleEffect effect;
        // The null check also catches a destroyed component that is still in the dictionary.
        if (Waiting.TryGetValue(playerId, out effect) && effect != null)
        {
            effect.Apply(Results[playerId]);
        }
    }

    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats);
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Dropping the waiting entry first stops a roll that arrives late from applying to the
        // effect being removed.
        Waiting.Remove(player.playerID);
        GambleEffect effect = player.GetComponent<GambleEffect>();
        if (effect != null)
        {
            effect.Remove();
        }
    }

    /// <summary>
    /// Clears every stored roll so the next game rolls fresh, and undoes the scaling on all
    /// GambleEffect components in the scene.
    /// </summary>
    internal static IEnumerator ResetGame(IGameModeHandler handler)
    {
        Results.Clear();
        Waiting.Clear();
        foreach (GambleEffect effect in Object.FindObjectsOfType<GambleEffect>())
        {
            effect.Remove();
        }
        yield break;
    }
}

/// <summary>
/// Holds one player's stat components and applies a single coin-flip scaling to them, recording an
/// undo action for each change so Remove can reverse them.
/// </summary>
public class GambleEffect : MonoBehaviour
{
    private CharacterData data;
    private Gun gun;
    private GunAmmo ammo;
    private HealthHandler health;
    private Block block;
    private CharacterStatModifiers stats;
    /// <summary>
    /// Set by Apply; blocks a second scaling until Remove or ForgetAppliedStats clears it.
    /// </summary>
    private bool applied;
    /// <summary>
    /// Set by Prepare and cleared by ForgetAppliedStats; Apply does nothing while it is false.
    /// </summary>
    private bool active;
    private readonly List<Action> undo = new List<Action>();

    internal void Prepare(CharacterData characterData, Gun playerGun, GunAmmo gunAmmo, HealthHandler healthHandler, Block playerBlock, CharacterStatModifiers characterStats)
    {
        data = characterData;
        gun = playerGun;
        ammo = gunAmmo;
        health = healthHandler;
        block = playerBlock;
        stats = characterStats;
        active = true;
    }

    internal void Apply(bool won)
    {
        if (!active || applied)
        {
            return;
        }
        applied = true;

        // A win gives factor 2 and inverse 0.5. The inverse goes to stats where lower is better,
        // such as cooldowns, spread, recoil and reload, so a win halves them and a loss doubles
        // them.
        float factor = won ? 2f : 0.5f;
        float inverse = 1f / factor;
        // Keeps the health fraction: 50 of 100 is 0.5, and after a win max health is 200, so
        // health becomes 100. A max health of zero or less counts as full.
        float healthRatio = data.maxHealth > 0f ? data.health / data.maxHealth : 1f;

        Scale(() => data.maxHealth, value => data.maxHealth = value, factor);
        data.health = data.maxHealth * healthRatio;
        Scale(() => stats.movementSpeed, value => stats.movementSpeed = value, factor);
        Scale(() => stats.jump, value => stats.jump = value, factor);
        Scale(() => health.regeneration, value => health.regeneration = value, factor);
        Scale(() => stats.lifeSteal, value => stats.lifeSteal = value, factor);
        Scale(() => stats.secondsToTakeDamageOver, value => stats.secondsToTakeDamageOver = value, factor);
        // Whole-number stats round down and are clamped: one jump after a loss gives floor(0.5) =
        // 0, which is raised to the minimum of 1.
        Count(() => data.jumps, value => data.jumps = value, factor, 1);
        Count(() => stats.respawns, value => stats.respawns = value, factor, 0);

        Scale(() => gun.damage, value => gun.damage = value, factor);
        Scale(() => gun.projectileSpeed, value => gun.projectileSpeed = value, factor);
        Scale(() => gun.projectileSize, value => gun.projectileSize = value, factor);
        Scale(() => gun.knockback, value => gun.knockback = value, factor);
        Scale(() => gun.percentageDamage, value => gun.percentageDamage = value, factor);
        Scale(() => gun.slow, value => gun.slow = value, factor);
        Scale(() => gun.explodeNearEnemyDamage, value => gun.explodeNearEnemyDamage = value, factor);
        Scale(() => gun.explodeNearEnemyRange, value => gun.explodeNearEnemyRange = value, factor);
        Scale(() => gun.attackSpeed, value => gun.attackSpeed = value, inverse);
        Scale(() => gun.defaultCooldown, value => gun.defaultCooldown = value, inverse);
        Scale(() => gun.timeBetweenBullets, value => gun.timeBetweenBullets = value, inverse);
        Scale(() => gun.spread, value => gun.spread = value, inverse);
        Scale(() => gun.evenSpread, value => gun.evenSpread = value, inverse);
        Scale(() => gun.recoil, value => gun.recoil = value, inverse);
        Scale(() => gun.bodyRecoil, value => gun.bodyRecoil = value, inverse);
        Count(() => gun.numberOfProjectiles, value => gun.numberOfProjectiles = value, factor, 1);
        Count(() => gun.bursts, value => gun.bursts = value, factor, 0);
        Count(() => gun.reflects, value => gun.reflects = value, factor, 0);

        Count(() => ammo.maxAmmo, value => ammo.maxAmmo = value, factor, 1);
        Scale(() => ammo.ammoReg, value => ammo.ammoReg = value, factor);
        Scale(() => ammo.reloadTimeMultiplier, value => ammo.reloadTimeMultiplier = value, inverse);

        Scale(() => block.cdMultiplier, value => block.cdMultiplier = value, inverse);
        Scale(() => block.healing, value => block.healing = value, factor);
        Scale(() => block.forceToAdd, value => block.forceToAdd = value, factor);
        Scale(() => block.forceToAddUp, value => block.forceToAddUp = value, factor);
        Count(() => block.additionalBlocks, value => block.additionalBlocks = value, factor, 0);

        Debug.Log("[Rounds Cards] Gamble: player " + data.player.playerID + (won ? " won! Stats x2." : " lost. Stats x0.5."));
    }

    /// <summary>
    /// The undo divides the current value by the same factor rather than restoring a snapshot.
    /// Damage 10 doubled is 20; another card adds 5 to make 25; undo gives 12.5.
    /// </summary>
    private void Scale(Func<float> getter, Action<float> setter, float factor)
    {
        setter(getter() * factor);
        undo.Add(() => setter(getter() / factor));
    }

    /// <summary>
    /// The undo takes back only the change this method made. Max ammo 3 after a loss becomes
    /// floor(1.5) = 1, a change of -2; if another source later brings it to 3, undo gives 3 + 2 =
    /// 5, never below the minimum.
    /// </summary>
    private void Count(Func<int> getter, Action<int> setter, float factor, int minimum)
    {
        int previous = getter();
        int next = Mathf.Max(minimum, Mathf.FloorToInt(previous * factor));
        setter(next);
        undo.Add(() => setter(Mathf.Max(minimum, getter() - (next - previous))));
    }

    internal void Remove()
    {
        // The fraction is taken before undoing, so health keeps the same proportion once max
        // health changes back.
        float healthRatio = data != null && data.maxHealth > 0f ? data.health / data.maxHealth : 1f;
        // Undo actions run in the reverse of the order they were recorded.
        for (int i = undo.Count - 1; i >= 0; i--)
        {
            undo[i]();
        }
        if (data != null)
        {
            data.health = data.maxHealth * healthRatio;
        }
        // Afterwards the effect stays inactive until Prepare is called again.
        ForgetAppliedStats();
    }

    /// <summary>
    /// Discards the recorded undo actions without running them and disarms the effect; the
    /// ResetStats prefix calls this.
    /// </summary>
    internal void ForgetAppliedStats()
    {
        undo.Clear();
        applied = false;
        active = false;
    }
}

[HarmonyPatch(typeof(CharacterStatModifiers), "ResetStats")]
internal static class GambleResetPatch
{
    /// <summary>
    /// Runs before ResetStats on the same object; any GambleEffect on that GameObject forgets its
    /// recorded changes.
    /// </summary>
    private static void Prefix(CharacterStatModifiers __instance)
    {
        GambleEffect effect = __instance.GetComponent<GambleEffect>();
        if (effect != null)
        {
            effect.ForgetAppliedStats();
        }
    }
}

public class GottaGoFast : CustomCard
{
    /// <summary>
    /// Shared by the per-frame clock and the stat text on the card.
    /// </summary>
    internal const double SpeedMultiplierPerSecond = 3d;

    protected override string GetTitle()
    {
        return "Gotta Go Fast";
    }

    protected override string GetDescription()
    {
        return "Bullets accelerate continuously, tripling their speed each second in flight.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Uncommon;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.TechWhite;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("GottaGoFast");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat { positive = true, stat = "Bullet speed / second", amount = "x" + SpeedMultiplierPerSecond.ToString(CultureInfo.InvariantCulture) },
            new CardInfoStat { positive = false, stat = "Bullet speed", amount = "-20%" }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // Bullets start at 0.8 times speed, the -20% shown on the card.
        gun.projectileSpeed = 0.8f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }
}

/// <summary>
/// Returns 3 raised to the frame time, so the factors of a second's frames multiply to 3 whatever
/// the frame rate: sixty frames of 1/60 give (3^(1/60))^60 = 3. A time of zero or less returns 1.
/// </summary>
internal sealed class GottaGoFastClock
{
    internal float Advance(float deltaTime)
    {
        if (deltaTime <= 0f)
        {
            return 1f;
        }
        return (float)Math.Pow(GottaGoFast.SpeedMultiplierPerSecond, deltaTime);
    }
}

public class GottaGoFastProjectile : MonoBehaviour
{
    private MoveTransform movement;
    private readonly GottaGoFastClock clock = new GottaGoFastClock();

    private void Awake()
    {
        movement = GetComponent<MoveTransform>();
    }

    private void LateUpdate()
    {
        if (movement == null || !movement.isActiveAndEnabled)
        {
            return;
        }
        // With deltaTime 0.5, velocity is multiplied by 3^0.5, which is about 1.73.
        movement.velocity *= clock.Advance(TimeHandler.deltaTime);
    }
}

[HarmonyPatch(typeof(Gun), "BulletInit")]
internal static class GottaGoFastProjectilePatch
{
    /// <summary>
    /// __0 is the first argument of BulletInit, the bullet object. Only bullets with ProjectileHit
    /// and MoveTransform and no existing GottaGoFastProjectile are tagged, and the early return
    /// after the first matching card means one component per bullet even with several copies of the
    /// card.
    /// </summary>
    private static void Postfix(Gun __instance, GameObject __0)
    {
        Player player = __instance.player;
        if (player == null || player.data == null || __0 == null || __0.GetComponent<ProjectileHit>() == null || __0.GetComponent<MoveTransform>() == null || __0.GetComponent<GottaGoFastProjectile>() != null)
        {
            return;
        }
        foreach (CardInfo card in player.data.currentCards)
        {
            if (card != null && card.GetComponent<GottaGoFast>() != null)
            {
                __0.AddComponent<GottaGoFastProjectile>();
                return;
            }
        }
    }
}

public class HeavyLanding : CustomCard
{
    /// <summary>
    /// The smallest drop from peak height to landing height, in world units, that counts as heavy.
    /// </summary>
    internal const float MinimumFall = 5f;
    internal const float Radius = 6f;
    /// <summary>
    /// Shockwave damage is the source's max health times this value.
    /// </summary>
    internal const float HealthDamageMultiplier = 2f;

    protected override string GetTitle()
    {
        return "Heavy Landing";
    }

    protected override string GetDescription()
    {
        return "Fall down to unleash a shockwave dealing twice your max health as damage.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Uncommon;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.TechWhite;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("HeavyLanding");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat { positive = true, stat = "Shockwave damage", amount = "2x max HP" },
            new CardInfoStat { positive = false, stat = "Jump", amount = "-20%" }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // Jump is multiplied by 0.8, the -20% shown on the card.
        statModifiers.jump = 0.8f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        HeavyLandingEffect effect = player.GetComponent<HeavyLandingEffect>();
        if (effect == null)
        {
            effect = player.gameObject.AddComponent<HeavyLandingEffect>();
        }
        // Bind unsubscribes first, so adding or reassigning the card again does not attach the
        // handlers twice.
        effect.Bind(player);
    }

    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats);
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        HeavyLandingEffect effect = player.GetComponent<HeavyLandingEffect>();
        if (effect != null)
        {
            // Only the handlers are detached; the component stays on the player.
            effect.Unbind();
        }
    }
}

/// <summary>
/// Tracks one fall from ground contact. groundedOnce ignores air time before the first touch, peak
/// holds the highest height since leaving the ground and airborne records that the player has left
/// it.
/// </summary>
internal sealed class HeavyLandingFall
{
    private bool groundedOnce;
    private bool airborne;
    private float peak;

    internal void Reset()
    {
        groundedOnce = false;
        airborne = false;
        peak = 0f;
    }

    internal void Observe(float height, bool grounded)
    {
        // Touching ground restarts the measurement from the current height.
        if (grounded)
        {
            groundedOnce = true;
            airborne = false;
            peak = height;
            return;
        }
        // Airborne samples before any ground contact are ignored, so a fall that starts with no
        // contact since the last reset cannot count.
        if (groundedOnce)
        {
            airborne = true;
            peak = Math.Max(peak, height);
        }
    }

    internal bool Land(float height, float airTime)
    {
        // Leaving ground at y=0, peaking at y=8 and landing at y=2 is a drop of 6, at least 5, so
        // it counts if air time is at least 0.15. Landing at y=4 is a drop of 4 and does not.
        bool heavy = groundedOnce && airborne && airTime >= 0.15f && peak - height >= HeavyLanding.MinimumFall;
        // The landing becomes the new ground reference, so the next fall is measured from here.
        Observe(height, true);
        return heavy;
    }
}

public class HeavyLandingEffect : MonoBehaviour
{
    private Player owner;
    private readonly HeavyLandingFall fall = new HeavyLandingFall();

    internal void Bind(Player player)
    {
        Unbind();
        owner = player;
        player.data.TouchGroundAction += Land;
        player.data.healthHandler.reviveAction += ResetFall;
    }

    internal void Unbind()
    {
        if (owner != null)
        {
            owner.data.TouchGroundAction -= Land;
            owner.data.healthHandler.reviveAction -= ResetFall;
        }
        owner = null;
        fall.Reset();
    }

    private void OnDestroy()
    {
        Unbind();
    }

    /// <summary>
    /// Clears the fall state so a peak recorded before disabling is not used after the component is
    /// enabled again.
    /// </summary>
    private void OnDisable()
    {
        ResetFall();
    }

    private void ResetFall()
    {
        fall.Reset();
    }

    /// <summary>
    /// Peak height is sampled once per frame from the transform; while the owner is dead or lacks
    /// the card, the state stays cleared.
    /// </summary>
    private void Update()
    {
        if (owner == null || !CombatCardEffects.IsAlive(owner) || !CombatCardEffects.Has<HeavyLanding>(owner))
        {
            fall.Reset();
            return;
        }
        fall.Observe(transform.position.y, owner.data.isGrounded);
    }

    private void Land(float airTime, Vector3 point, Vector3 normal, Transform ground)
    {
        if (owner == null || !CombatCardEffects.IsAlive(owner) || !CombatCardEffects.Has<HeavyLanding>(owner))
        {
            return;
        }
        // Contacts whose normal has y below 0.5 are ignored. Because of the short-circuit,
        // fall.Land is not called for them, so the tracked peak carries over to the next contact.
        if (normal.y < 0.5f || !fall.Land(transform.position.y, airTime))
        {
            return;
        }

        // Offline the shockwave runs locally; online only the owning client sends the RPC.
        if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
        {
            Shockwave(owner.playerID, point);
            return;
        }
        if (owner.data.view.IsMine)
        {
            NetworkingManager.RPC(typeof(HeavyLandingEffect), "Shockwave", new object[] { owner.playerID, point });
        }
    }

    [UnboundRPC]
    public static void Shockwave(int playerId, Vector3 point)
    {
        Player source = null;
        foreach (Player player in PlayerManager.instance.players)
        {
            if (player != null && player.playerID == playerId)
            {
                source = player;
                break;
            }
        }
        if (source == null)
        {
            return;
        }

        // The centre is raised 0.15 units above the contact point and used for the visual, the
        // range check and the line-of-sight check.
        Vector3 center = point + Vector3.up * 0.15f;
        CombatPulseVisual.Spawn(center, HeavyLanding.Radius, new Color(1f, 0.7f, 0.25f, 1f));

        SoundEvent sound = source.data.healthHandler.soundBounce;
        if (sound != null && SoundManager.Instance != null)
        {
            SoundManager.Instance.PlayAtPosition(sound, SoundManager.Instance.GetTransform(), source.transform);
        }

        if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && !source.data.view.IsMine)
        {
            return;
        }

        foreach (Player target in PlayerManager.instance.players)
        {
            // Dead players and the source's own team, the source included, are skipped.
            if (!CombatCardEffects.IsAlive(target) || target.teamID == source.teamID)
            {
                continue;
            }
            Vector2 direction = target.transform.position - center;
            // Squared distances are compared with 6 × 6 = 36; a target offset by (3, 4) has 25 and
            // is in range.
            if (direction.sqrMagnitude > HeavyLanding.Radius * HeavyLanding.Radius || !PlayerManager.instance.CanSeePlayer(center, target).canSee)
            {
                continue;
            }
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = Vector2.up;
            }
            // A source with 100 max health deals 200 damage, pushed along the direction from the
            // centre to the target.
            target.data.healthHandler.CallTakeDamage(direction.normalized * (source.data.maxHealth * HeavyLanding.HealthDamageMultiplier), center, null, source, true);
        }
    }
}

public class LastResort : CustomCard
{
    internal const float BaseExplosionDamage = 100f;

    protected override string GetTitle()
    {
        return "Last Resort";
    }

    protected override string GetDescription()
    {
        return "Explode when you die. Damage scales with your gun damage. Also triggers when you lose an extra life.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Rare;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.TechWhite;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("LastResort");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat { positive = true, stat = "Base blast damage", amount = "100" },
            new CardInfoStat { positive = true, stat = "Gun damage scaling", amount = "100%" }
        };
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // On add, the only action is StickyExplosion.Preload; removing the card does nothing.
        StickyExplosion.Preload();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }
}
