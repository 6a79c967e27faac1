/*
 * Defines the Distortion Field card. SetupCard sets the gun's projectile speed to 1.5 and adds
 * 0.25 to block cooldown. Adding or reassigning the card attaches a single DistortionFieldTrigger
 * to the player, or reuses an existing one, and binds it to the player's Block. Removing the card
 * does nothing here.
 */
using UnboundLib.Cards;
using UnityEngine;

/// <summary>Uncommon. Gives affected projectiles a ridiculously long Coffee Break.</summary>
public class DistortionAura : CustomCard
{
    protected override string GetTitle() { return "Distortion Field"; }
    protected override string GetDescription()
    {
        return "Block to give enemy bullets a very long coffee break.";
    }
    protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
    protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    protected override GameObject GetCardArt() { return AnimatedCardArt.GetArt("DistortionField"); }

    protected override CardInfoStat[] GetStats()
    {
        return new[]
        {
            new CardInfoStat { positive = true, stat = "Bullet speed", amount = "+50%" },
            new CardInfoStat { positive = false, stat = "Block cooldown", amount = "+0.25s" },
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
    {
        // 1.5 matches the "+50%" bullet speed stat, and cdAdd 0.25 matches the "+0.25s" block
        // cooldown stat shown on the card.
        gun.projectileSpeed = 1.5f;
        block.cdAdd = 0.25f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        EnsureTrigger(player, block);
    }

    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        EnsureTrigger(player, block);
    }

    /// <summary>
    /// Nothing is unbound on removal, so the trigger component remains on the player.
    /// </summary>
    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    /// <summary>
    /// There is one trigger per player however many copies are held; each call rebinds it to the
    /// Block passed in.
    /// </summary>
    static void EnsureTrigger(Player player, Block block)
    {
        var trigger = player.GetComponent<DistortionFieldTrigger>();
        if (trigger == null) trigger = player.gameObject.AddComponent<DistortionFieldTrigger>();
        trigger.Bind(player, block);
    }
}
