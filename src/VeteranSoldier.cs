/*
 * Card that gives its holder a VeteranSoldierEffect. Adding or reassigning the card finds or
 * creates the player's single effect and binds it to the current gun, ammo, block and stat
 * components. Removing the card clears the applied bonus and the kill count but leaves the
 * component attached.
 */
using UnityEngine;
using UnboundLib.Cards;

public class VeteranSoldier : CustomCard
{
    protected override string GetTitle()
    {
        return "Veteran Soldier";
    }

    protected override string GetDescription()
    {
        return "Kills boost damage and speed until the draft. The knees remember.";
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
        return AnimatedCardArt.GetArt("VeteranSoldier");
    }

    protected override CardInfoStat[] GetStats()
    {
        // Empty, so the card shows no stat lines.
        return new CardInfoStat[0];
    }

    public override void OnAddCard(
        Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler,
        Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        EnsureEffect(player, gun, gunAmmo, block, characterStats);
    }

    public override void OnReassignCard(
        Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler,
        Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        EnsureEffect(player, gun, gunAmmo, block, characterStats);
    }

    public override void OnRemoveCard(
        Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler,
        Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        var effect = player.GetComponent<VeteranSoldierEffect>();
        if (effect != null)
        {
            effect.Clear();
        }
    }

    /// <summary>
    /// Bind first removes any bonus left on the previously bound components, so reassigning does
    /// not leave stale multipliers behind.
    /// </summary>
    private static void EnsureEffect(Player player, Gun gun, GunAmmo ammo, Block block, CharacterStatModifiers stats)
    {
        var effect = player.GetComponent<VeteranSoldierEffect>();
        if (effect == null)
        {
            effect = player.gameObject.AddComponent<VeteranSoldierEffect>();
        }
        effect.Bind(player, gun, ammo, block, stats);
    }
}
