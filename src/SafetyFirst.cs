/*
 * Card that halves self-inflicted damage for each copy held. A Harmony prefix on
 * HealthHandler.DoDamage checks whether the damaging player's own HealthHandler is the one being
 * hit. If so, it counts that player's SafetyFirst cards and scales the damage vector by 0.5 to the
 * power of that count. Damage from others, and health removal, is left unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;

public class SafetyFirst : CustomCard
{
    protected override string GetTitle()
    {
        return "Safety First";
    }

    protected override string GetDescription()
    {
        return "Your worst enemy is you. Wear protection.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Common;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("SafetyFirst");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Self damage per copy",
                amount = "-50%"
            }
        };
    }

    /// <summary>
    /// Empty because the copy count is read from the deck on every hit, so adding or removing
    /// copies takes effect at once.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }
}

[HarmonyPatch(typeof(HealthHandler), "DoDamage")]
internal static class SafetyFirstDamagePatch
{
    private static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer, bool healthRemoval)
    {
        // Continues only when the attacker is also the victim and the call is not a health
        // removal.
        if (healthRemoval || damagingPlayer == null || damagingPlayer.data == null || damagingPlayer.data.healthHandler != __instance)
            return;
        List<CardInfo> cards = damagingPlayer.data.currentCards;
        if (cards == null)
            return;
        // Counts every copy separately, so each one halves the damage again.
        int copies = 0;
        foreach (CardInfo card in cards)
            if (card != null && card.GetComponent<SafetyFirst>() != null)
                copies++;
        // Scaling the Vector2 keeps its direction and shrinks both parts. For example, 3 copies
        // give 0.125, so 40 damage becomes 5.
        damage *= SafetyFirstProtection.Multiplier(copies);
    }
}

internal static class SafetyFirstProtection
{
    internal static float Multiplier(int copies)
    {
        // Zero copies give 1, meaning no change, and a negative count is treated as zero.
        return (float)System.Math.Pow(0.5, System.Math.Max(0, copies));
    }
}
