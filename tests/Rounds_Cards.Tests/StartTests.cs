/*
 * Checks after loading that a single RoundsCardsPlugin is running, that the game offers 20 fully
 * built custom cards, and that every Harmony patch class in the plugin's assembly has at least one
 * patch method applied.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePlugInWithAllCardsOfferedAndEveryPatchApplied()
    {
        Assert.IsType<RoundsCardsPlugin>(Assert.Single(Play.Plugins));
        Assert.Equal(20, GameFlow.Cards.Count);
        foreach (CardInfo card in GameFlow.Cards)
        {
            Assert.False(string.IsNullOrEmpty(card.cardName));
            Assert.NotNull(card.cardStats);
            Assert.NotNull(card.cardArt);
            Assert.NotNull(card.GetComponent<UnboundLib.Cards.CustomCard>());
        }
        Assert.Equal(CardInfo.Rarity.Uncommon, GameFlow.FindCard("Red Bull").rarity);
        Assert.Equal("x1.5", GameFlow.FindCard("Red Bull").cardStats[0].amount);

        // Only attributes declared on the type itself count, since inherit is false.
        var patchClasses = typeof(RoundsCardsPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        var applied = new HashSet<System.Type>();
        // Finalizers are not gathered, so a class patching only through a finalizer would fail the
        // check below.
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(method);
            foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers))
                applied.Add(patch.PatchMethod.DeclaringType);
        }
        // Without this floor, an empty class list would let Assert.All pass with nothing checked.
        Assert.True(patchClasses.Count >= 17);
        Assert.All(patchClasses, t => Assert.Contains(t, applied));
    }
}
