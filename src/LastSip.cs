/*
 * Card that takes one round of ammo and doubles the damage of the bullet fired when exactly one
 * round is left. A Harmony prefix on GunAmmo.Shoot checks each projectile before the shot
 * completes. It raises that projectile's ProjectileHit damage, tints it, and tags it with
 * LastSipBoostApplied so the boost cannot be applied to the same object twice. Ownership is
 * checked at fire time, so the card needs no add or remove hooks.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;

public class LastSip : CustomCard
{
    protected override string GetTitle()
    {
        return "Last Sip";
    }

    protected override string GetDescription()
    {
        return "Your last bullet hits twice as hard. Make the final drop count.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Uncommon;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("LastSip");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Last bullet",
                amount = "x2 damage"
            },
            new CardInfoStat
            {
                positive = false,
                stat = "Ammo",
                amount = "-1"
            }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // Matches the "-1" ammo shown in the card's stats.
        gun.ammo = -1;
    }

    /// <summary>
    /// Left empty because the Shoot patch checks for the card on every shot, so nothing has to be
    /// set up or undone here.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }
}

[HarmonyPatch(typeof(GunAmmo), "Shoot")]
internal static class LastSipAmmoPatch
{
    private static void Prefix(GameObject __0, int ___currentAmmo, Gun ___gun)
    {
        // The prefix reads currentAmmo before Shoot runs, so a value of 1 means this projectile is
        // the last round. Has returns a yes or no, so several LastSip copies still double the
        // damage only once.
        if (___currentAmmo != 1
            || ___gun == null
            || !CombatCardEffects.Has<LastSip>(___gun.player)
            || __0 == null
            || __0.GetComponent<LastSipBoostApplied>() != null)
            return;

        var hit = __0.GetComponent<ProjectileHit>();
        if (hit == null)
            return;

        // For example, a 55-damage bullet becomes 110.
        hit.damage *= 2f;
        // The marker blocks a second doubling if this prefix sees the same projectile again.
        __0.AddComponent<LastSipBoostApplied>();

        var attack = __0.GetComponent<SpawnedAttack>();
        if (attack != null)
            attack.SetColor(new Color(1f, 0.65f, 0.15f, 1f));
    }
}

/// <summary>
/// Carries no data; its presence on a projectile is the whole signal.
/// </summary>
public sealed class LastSipBoostApplied : MonoBehaviour
{
}
