/*
 * Card whose copies multiply gun damage by a factor that grows with every copy. OnAddCard attaches
 * a single TopItOffDamage to the gun and points it at the player. Each LateUpdate, that component
 * counts the TopItOff cards and, when the count changes, scales damage by the ratio of the new
 * multiplier to the old one. A Harmony postfix on Gun.ResetStats clears the remembered bonus, so
 * the next LateUpdate applies the full multiplier again on top of the reset stats.
 */
using UnityEngine;
using UnboundLib.Cards;

public class TopItOff : CustomCard
{
    protected override string GetTitle()
    {
        return "Snowball System";
    }

    protected override string GetDescription()
    {
        return "Each copy hits harder. This is getting out of hand.";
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
        return AnimatedCardArt.GetArt("TopItOff");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Damage per pick",
                amount = "+50% x copies"
            }
        };
    }

    public override void OnAddCard(
        Player player,
        Gun gun,
        GunAmmo gunAmmo,
        CharacterData characterData,
        HealthHandler healthHandler,
        Gravity gravity,
        Block block,
        CharacterStatModifiers characterStats)
    {
        // An existing component is reused, so repeat picks never stack components. The copy count
        // comes from the cards instead.
        var bonus = gun.GetComponent<TopItOffDamage>();
        if (bonus == null)
        {
            bonus = gun.gameObject.AddComponent<TopItOffDamage>();
        }
        bonus.Owner = player;
    }

    public override void OnReassignCard(
        Player player,
        Gun gun,
        GunAmmo gunAmmo,
        CharacterData characterData,
        HealthHandler healthHandler,
        Gravity gravity,
        Block block,
        CharacterStatModifiers characterStats)
    {
        OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats);
    }

    /// <summary>
    /// Nothing is undone here. LateUpdate reacts to any change in the copy count, including a drop.
    /// </summary>
    public override void OnRemoveCard(
        Player player,
        Gun gun,
        GunAmmo gunAmmo,
        CharacterData characterData,
        HealthHandler healthHandler,
        Gravity gravity,
        Block block,
        CharacterStatModifiers characterStats)
    {
    }
}

internal static class TopItOffScaling
{
    /// <summary>
    /// Product of (1 + 0.5k) for k = 1..copies. 0 copies give 1, 1 gives 1.5, 2 give 1.5*2 = 3, and
    /// 3 give 3*2.5 = 7.5.
    /// </summary>
    internal static float Multiplier(int copies)
    {
        double result = 1.0;
        for (int copy = 1; copy <= copies; copy++)
        {
            result *= 1.0 + copy * 0.5;
        }
        return (float)result;
    }
}

public class TopItOffDamage : MonoBehaviour
{
    internal Player Owner;
    private Gun gun;
    private int appliedCopies;
    /// <summary>
    /// The multiplier currently folded into gun.damage; 1 means no bonus is applied.
    /// </summary>
    private float appliedMultiplier = 1f;

    private void Awake()
    {
        gun = GetComponent<Gun>();
    }

    private void LateUpdate()
    {
        if (Owner == null || Owner.data == null)
        {
            return;
        }

        int copies = 0;
        foreach (var card in Owner.data.currentCards)
        {
            if (card != null && card.GetComponent<TopItOff>() != null)
            {
                copies++;
            }
        }

        // An unchanged count returns early, so the bonus is not compounded every frame.
        if (copies == appliedCopies)
        {
            return;
        }

        float multiplier = TopItOffScaling.Multiplier(copies);
        // Only the difference is applied. Going from 1 copy (1.5) to 2 (3) gives damage *= 3/1.5 =
        // 2.
        gun.damage *= multiplier / appliedMultiplier;
        appliedCopies = copies;
        appliedMultiplier = multiplier;
    }

    /// <summary>
    /// After a reset, damage no longer holds the bonus, so the state goes back to "nothing
    /// applied".
    /// </summary>
    internal void ForgetBonus()
    {
        appliedCopies = 0;
        appliedMultiplier = 1f;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Gun), "ResetStats")]
internal static class TopItOffResetPatch
{
    private static void Postfix(Gun __instance)
    {
        var bonus = __instance.GetComponent<TopItOffDamage>();
        if (bonus != null)
        {
            bonus.ForgetBonus();
        }
    }
}
