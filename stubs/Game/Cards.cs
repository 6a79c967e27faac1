// Stand-in for the game's own card types: CardInfo, CardInfoStat, CardThemeColor, ApplyCardStats. Not the real game.
using System.Collections.Generic;
using UnboundLib.Cards;
using UnityEngine;

public class CardInfo : MonoBehaviour
{
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare
    }

    public string cardName;
    public string cardDescription;
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public GameObject cardArt;
    public bool allowMultiple = true;
}

public class CardInfoStat
{
    public bool positive;
    public string stat;
    public string amount;
}

public class CardThemeColor
{
    public enum CardThemeColorType
    {
        DestructiveRed,
        DefensiveBlue,
        TechWhite
    }
}

/// <summary>
/// On a card object beside its CardInfo, Gun, CharacterStatModifiers, Block and CustomCard. The
/// card's own Gun/stats/Block hold neutral values except what SetupCard set.
/// </summary>
public class ApplyCardStats : MonoBehaviour
{
    /// <summary>
    /// Applies this card to the player: the card's values (multipliers multiply, additions add), then
    /// the card joins data.currentCards, then OnAddCard (OnReassignCard when reassign; neither when
    /// !callCard) with the player's parts.
    /// </summary>
    public void Apply(Player player, bool reassign = false, bool callCard = true)
    {
        CharacterData data = player.data;
        Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
        GunAmmo gunAmmo = gun != null ? gun.GetComponentInChildren<GunAmmo>(true) : null;
        Gravity gravity = player.GetComponent<Gravity>();
        Block block = data.block;
        CharacterStatModifiers stats = data.stats;

        Gun cardGun = GetComponent<Gun>();
        if (cardGun != null && gun != null) gun.ApplyCard(cardGun);

        CharacterStatModifiers cardStats = GetComponent<CharacterStatModifiers>();
        if (cardStats != null && stats != null)
        {
            stats.movementSpeed *= cardStats.movementSpeed;
            stats.jump *= cardStats.jump;
            stats.numberOfJumps += cardStats.numberOfJumps;
            data.jumps += cardStats.numberOfJumps;
        }

        Block cardBlock = GetComponent<Block>();
        if (cardBlock != null && block != null)
        {
            block.cdMultiplier *= cardBlock.cdMultiplier;
            block.cdAdd += cardBlock.cdAdd;
        }

        CardInfo card = GetComponent<CardInfo>();
        if (card != null) data.currentCards.Add(card);

        CustomCard custom = GetComponent<CustomCard>();
        if (custom == null || !callCard) return;
        if (reassign) custom.OnReassignCard(player, gun, gunAmmo, data, data.healthHandler, gravity, block, stats);
        else custom.OnAddCard(player, gun, gunAmmo, data, data.healthHandler, gravity, block, stats);
    }
}
