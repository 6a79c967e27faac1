/*
 * Defines a card that grants one more midair jump through its stat modifiers, and draws its card
 * art from plain UI shapes. ExtraJumpArt builds the art once, as two stacked chevrons over a
 * ground line, and returns the same object on later calls.
 */
using System;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;

public class ExtraJump : CustomCard
{
    protected override string GetTitle()
    {
        return "Extra Jump";
    }

    protected override string GetDescription()
    {
        return "Jump one more time in midair before landing.";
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
        return ExtraJumpArt.GetArt();
    }

    protected override CardInfoStat[] GetStats()
    {
        return new[] { new CardInfoStat { positive = true, stat = "Jumps", amount = "+1" } };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // This modifier is the card's whole effect, shown to players as +1 Jumps; OnAddCard and
        // OnRemoveCard add nothing.
        statModifiers.numberOfJumps = 1;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
}

internal static class ExtraJumpArt
{
    /// <summary>
    /// Built on the first call; every later call returns this same object.
    /// </summary>
    private static GameObject cached;

    internal static GameObject GetArt()
    {
        if (cached != null)
        {
            return cached;
        }

        // The inactive parent keeps the art from being drawn where it is built, and
        // DontDestroyOnLoad keeps it across scene loads.
        var parent = new GameObject("Extra Jump Art Template");
        parent.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(parent);

        cached = new GameObject("Extra Jump Art", typeof(RectTransform));
        cached.transform.SetParent(parent.transform, false);
        var rect = (RectTransform)cached.transform;
        rect.sizeDelta = new Vector2(300f, 300f);

        // Each pass draws one chevron from two bars tilted in opposite directions. Pass 0 sits at
        // y -50 in darker blue, pass 1 at y 50 in lighter cyan.
        for (int jumpNumber = 0; jumpNumber < 2; jumpNumber++)
        {
            float y = -50f + jumpNumber * 100f;
            Color color = jumpNumber == 0
                ? new Color(0.2f, 0.55f, 0.8f)
                : new Color(0.3f, 0.95f, 1f);

            Shape("Arrow left " + jumpNumber, new Vector2(-29f, y), new Vector2(90f, 24f), 40f, color);
            Shape("Arrow right " + jumpNumber, new Vector2(29f, y), new Vector2(90f, 24f), -40f, color);
        }

        Shape("Ground", new Vector2(0f, -115f), new Vector2(170f, 12f), 0f, Color.white);
        return cached;
    }

    /// <summary>
    /// Must run after cached is assigned, because each shape is parented to it. raycastTarget is
    /// off, so the shapes take no pointer input.
    /// </summary>
    private static void Shape(string name, Vector2 position, Vector2 size,
        float angle, Color color)
    {
        var image = new GameObject(name, typeof(RectTransform), typeof(Image))
            .GetComponent<Image>();
        image.transform.SetParent(cached.transform, false);
        image.rectTransform.anchoredPosition = position;
        image.rectTransform.sizeDelta = size;
        image.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        image.color = color;
        image.raycastTarget = false;
    }
}
