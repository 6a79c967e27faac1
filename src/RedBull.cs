/*
 * Card whose only effect is a movement speed stat. SetupCard writes 1.5 into the card's stat
 * modifiers, matching the "x1.5" shown on the card and the "50%" in its description. Both add and
 * remove hooks are empty, so the effect comes entirely from the stat values set at setup.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;

public class RedBull : CustomCard
{
    protected override string GetTitle()
    {
        return "Red Bull";
    }

    protected override string GetDescription()
    {
        return "Increase your movement speed by 50%.";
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
        return AnimatedCardArt.GetArt("RedBull");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Movement speed",
                amount = "x1.5"
            }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // Matches the stat shown as "x1.5", that is, 50% faster as the description says.
        statModifiers.movementSpeed = 1.5f;
    }

    /// <summary>
    /// Nothing to set up or undo; the card has no runtime behaviour beyond its stats.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }
}
