/*
 * Runs whole games through Play.NewGame and Play.Pick, advances game time with EngineLoop, and
 * reads results from each player's currentCards and stats and from the strings in GUI.Texts. The
 * Equalizer tests check which opponent cards are removed, that the removal notices appear one
 * after another, and that a new game drops any removals still queued. The Mirror tests move
 * through the paged picker with keys and clicks, then check the copied card and the move from pick
 * to battle. Random.InitState fixes the random choices, so each run repeats.
 */
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

// Equalizer and Mirror: decks changed through ModdingUtils, the picker and notices of CardEventsUi.
public class DeckTests
{
    /// <summary>
    /// Returns card titles in deck order, so comparing arrays checks the order as well as the
    /// contents.
    /// </summary>
    static string[] Names(Player player) => player.data.currentCards.Select(c => c.cardName).ToArray();

    /// <summary>
    /// Returns the first on-screen text that starts with the prefix, or null if none is shown. It
    /// serves both to wait for a notice and to read its full text.
    /// </summary>
    static string Notice(string start) => GUI.Texts.FirstOrDefault(t => t.StartsWith(start));

    /// <summary>
    /// The picker only sees the key on the next frame, so each press runs one frame before
    /// GUI.Texts is read.
    /// </summary>
    static void Press(KeyCode key)
    {
        GUI.PressKey(key);
        EngineLoop.RunFrame();
    }

    [Fact]
    public void EqualizerTakesUpToTwoCardsFromEachOpponentForGoodAndNamesThem()
    {
        List<Player> p = Play.NewGame(4);
        // With this seed the choice of which of Player 2's cards survives is the same on every
        // run, though the checks below accept any of the three.
        Random.InitState(7);
        Play.Pick(p[0], "Red Bull");
        foreach (string title in new[] { "Fireball", "Red Bull", "Extra Jump" }) Play.Pick(p[1], title);
        Play.Pick(p[2], "Fireball");
        // Equalizer is picked last, when every opponent already holds its cards.
        Play.Pick(p[0], "Equalizer");
        EngineLoop.RunFrame();   // the screen of the last game goes
        Assert.True(EngineLoop.RunUntil(() => Notice("EQUALIZER") != null, 2f));

        // The holder's own deck is untouched, because Equalizer takes only from opponents.
        Assert.Equal(new[] { "Red Bull", "Equalizer" }, Names(p[0]));
        // Two of three gone; the one left is applied again on reset stats.
        string left = Assert.Single(Names(p[1]));
        Gun gun = p[1].data.weaponHandler.gun;
        // Each expected value depends on the survivor. Movement is 1.5 only with Red Bull, there
        // are two jumps only with Extra Jump, and damage is 1.5 with a shoot action only with
        // Fireball. Any other value means a removed card's effect outlived the reset.
        Assert.Equal(left == "Red Bull" ? 1.5f : 1f, p[1].data.stats.movementSpeed);
        Assert.Equal(left == "Extra Jump" ? 2 : 1, p[1].data.jumps);
        Assert.Equal(left == "Fireball" ? 1.5f : 1f, gun.damage);
        Assert.Equal(left == "Fireball", gun.ShootPojectileAction != null);
        string[] lost = new[] { "Fireball", "Red Bull", "Extra Jump" }.Where(n => n != left).ToArray();
        string notice = Notice("EQUALIZER — Player 2 lost:\n");
        Assert.NotNull(notice);
        // The notice has one lost card per line after its header. Both sides are sorted, so the
        // order of removal doesn't matter.
        Assert.Equal(lost.OrderBy(n => n), notice.Split('\n').Skip(1).OrderBy(n => n));
        // The only card goes, and its OnRemoveCard unhooks the gun.
        Assert.Empty(p[2].data.currentCards);
        Assert.Null(p[2].data.weaponHandler.gun.ShootPojectileAction);
        Assert.Equal(1f, p[2].data.weaponHandler.gun.damage);

        // Notices are shown one at a time, each for about seven seconds. At 6.9 s the first is
        // still shown, and by 7.1 s Player 3's notice has replaced it.
        EngineLoop.Run(6.9f);
        Assert.Equal(notice, Notice("EQUALIZER"));
        EngineLoop.Run(0.2f);
        Assert.Equal("EQUALIZER — Player 3 lost:\nFireball", Notice("EQUALIZER"));
        EngineLoop.Run(7f);
        Assert.Empty(GUI.Texts);   // none for player 4, who had no cards
    }

    [Fact]
    public void EqualizersOfOneDraftRunInTurnAndANewGameStopsThem()
    {
        List<Player> p = Play.NewGame(2);
        Random.InitState(3);
        string[] three = { "Fireball", "Red Bull", "Extra Jump" };
        foreach (string title in three) Play.Pick(p[1], title);
        Play.Pick(p[0], "Equalizer");
        Play.Pick(p[0], "Equalizer");
        // One second is enough for both removals to run: 2 + 1 = 3 cards gone, so none are left.
        EngineLoop.Run(1f);
        Assert.Empty(p[1].data.currentCards);
        string first = Notice("EQUALIZER — Player 2 lost:\n");
        EngineLoop.Run(7f);
        string second = Notice("EQUALIZER — Player 2 lost:\n");
        // The second removal chose from what the first left.
        Assert.Equal(3, first.Split('\n').Length);
        // Splitting gives the header plus one part per lost card: three parts for two cards, two
        // parts for one. Together the two notices name each of the three cards once.
        Assert.Equal(2, second.Split('\n').Length);
        Assert.Equal(three.OrderBy(n => n), first.Split('\n').Skip(1).Concat(second.Split('\n').Skip(1)).OrderBy(n => n));

        foreach (string title in three) Play.Pick(p[1], title);
        Play.Pick(p[0], "Equalizer");
        Play.Pick(p[0], "Equalizer");
        // After one frame the first Equalizer has taken two cards and the second is still queued,
        // so one card remains.
        EngineLoop.RunFrame();
        Assert.Single(p[1].data.currentCards);
        // Starting a new game here must drop that queued second removal and its notice.
        p = Play.NewGame(2);
        foreach (string title in three) Play.Pick(p[1], title);
        // Two seconds with no Equalizer picked: the new deck keeps all three cards in order and no
        // notice appears.
        EngineLoop.Run(2f);
        Assert.Equal(three, Names(p[1]));
        Assert.Empty(GUI.Texts);
        // Nothing of the last game's queue is left for a new pick.
        Play.Pick(p[0], "Equalizer");
        // A fresh Equalizer takes two of the three cards, just as if nothing had been queued
        // before.
        EngineLoop.Run(1f);
        Assert.Single(p[1].data.currentCards);
    }

    [Fact]
    public void MirrorPickerCopiesTheClickedCardBeforeTheBattle()
    {
        List<Player> p = Play.NewGame(2);
        Random.InitState(5);
        foreach (string title in new[] { "Fireball", "Red Bull", "Last Sip" }) Play.Pick(p[1], title);
        Play.Pick(p[0], "Red Bull");
        // The deck is Red Bull, five Extra Jumps, Mirror and Equalizer, eight cards in all. Page
        // one holds seven, ending with Mirror at 7, and page two holds only Equalizer, numbered
        // from 1 again.
        for (int i = 0; i < 5; i++) Play.Pick(p[0], "Extra Jump");
        Play.Pick(p[0], "Mirror");
        Play.Pick(p[0], "Equalizer");
        // In this second the first Equalizer takes two of Player 2's three cards.
        EngineLoop.Run(1f);

        GameFlow.StartBattle();
        // Ten seconds on, the phase is still "pick", because the unanswered Mirror choice holds
        // the game there.
        EngineLoop.Run(10f);
        Assert.Equal("pick", GameFlow.Phase);
        Assert.Contains("MIRROR — Player 1: choose a card to copy", GUI.Texts);
        // An entry reads as number, title and rarity in parentheses, with two spaces before the
        // rarity. Buttons are found by this exact text.
        Assert.Contains("1. Red Bull  (Uncommon)", GUI.Texts);
        Assert.Contains("7. Mirror  (Rare)", GUI.Texts);
        Assert.Contains("Page 1 / 2", GUI.Texts);
        Press(KeyCode.RightArrow);
        Assert.Contains("Page 2 / 2", GUI.Texts);
        Press(KeyCode.Alpha3);   // no card there
        Assert.Contains("1. Equalizer  (Rare)", GUI.Texts);
        // Pressing 3 on a page with a single entry copies nothing, so the deck still has eight
        // cards.
        Assert.Equal(8, p[0].data.currentCards.Count);
        Press(KeyCode.LeftArrow);
        Assert.Contains("Page 1 / 2", GUI.Texts);
        Press(KeyCode.RightArrow);

        // Clicks the centre of the button's rect, which uses the mouse path instead of a number
        // key.
        GUI.Click(GUI.ButtonRect("1. Equalizer  (Rare)").Value.center);
        // Busy stays true while the choice is open. It clears once the copy is made and the battle
        // phase begins.
        Assert.True(EngineLoop.RunUntil(() => !GameFlow.Busy, 5f));
        Assert.Equal("battle", GameFlow.Phase);
        Assert.Equal(2, Names(p[0]).Count(n => n == "Equalizer"));
        // Nine cards: the eight from before plus the copy.
        Assert.Equal(9, p[0].data.currentCards.Count);
        Assert.Empty(p[1].data.currentCards);   // the copy's OnAddCard ran
        EngineLoop.RunFrame();
        // After one more frame the copy notice is the only text on screen.
        Assert.Equal(new[] { "Mirror — Player 1 copied Equalizer" }, GUI.Texts);
    }

    [Fact]
    public void MirrorCopiedByKeyStartsNoChoiceAndThePickerTimesOut()
    {
        List<Player> p = Play.NewGame(2);
        Play.Pick(p[0], "Mirror");
        Play.Pick(p[0], "Mirror");
        GameFlow.StartBattle();
        EngineLoop.RunFrame();
        Assert.Contains("2. Mirror  (Rare)", GUI.Texts);
        // Copies the first Mirror, giving three Mirrors, but the copy queues no choice of its own.
        Press(KeyCode.Alpha1);
        EngineLoop.Run(0.1f);
        Assert.Equal(3, p[0].data.currentCards.Count);
        Assert.Contains("Mirror — Player 1 copied Mirror", GUI.Texts);
        Assert.Contains("3. Mirror  (Rare)", GUI.Texts);   // the second pick's choice

        // The second choice is left unanswered. After 119 s the game still waits, and it ends
        // within one more second.
        EngineLoop.Run(119f);
        Assert.True(GameFlow.Busy);
        Assert.True(EngineLoop.RunUntil(() => !GameFlow.Busy, 1f));
        EngineLoop.RunFrame();
        // When the choice expires, its own message is shown, nothing is copied, and play moves on
        // to the battle.
        Assert.Equal(new[] { "Mirror: selection expired or player disconnected." }, GUI.Texts);
        Assert.Equal(3, p[0].data.currentCards.Count);
        Assert.Equal("battle", GameFlow.Phase);
    }

    [Fact]
    public void BattleStartCancelsPendingMirrorChoices()
    {
        List<Player> p = Play.NewGame(2);
        Play.Pick(p[0], "Red Bull");
        Play.Pick(p[0], "Mirror");
        Play.Pick(p[0], "Mirror");
        GameFlow.StartBattle();
        EngineLoop.RunFrame();
        Assert.Contains("1. Red Bull  (Uncommon)", GUI.Texts);
        // Fires the BattleStart hook by hand while the first choice is open. This cancels both
        // pending choices, so the key press that follows copies nothing.
        Unbound.Instance.StartCoroutine(GameModeManager.TriggerHook(GameModeHooks.BattleStart));
        Press(KeyCode.Alpha1);
        Assert.True(EngineLoop.RunUntil(() => !GameFlow.Busy, 1f));
        EngineLoop.Run(1f);
        Assert.Empty(GUI.Texts);
        // Three cards: Red Bull and the two Mirrors, with no copy.
        Assert.Equal(3, p[0].data.currentCards.Count);

        // Picked in battle, a Mirror queues no choice for the next draft.
        Play.Pick(p[0], "Mirror");
        GameFlow.StartPick();
        GameFlow.StartBattle();
        // Going to pick and straight back to battle opens no picker, so Busy is already false.
        Assert.False(GameFlow.Busy);
        Assert.Equal(4, p[0].data.currentCards.Count);
    }
}
