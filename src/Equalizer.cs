/*
 * Strips up to two random cards from each opponent of the player who picks Equalizer and shows
 * every client what was lost. OnAddCard runs the removal only offline or on the master client: it
 * queues the picker's team and starts the shared ProcessPicks coroutine if none is running. That
 * coroutine handles one queued pick at a time. It removes cards through ModdingUtils via
 * reflection and waits until each opponent's card list has been rebuilt before moving on.
 * Configure must run before any pick, since it resolves the reflected method and field. ResetGame
 * stops the coroutine and empties the queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

public class Equalizer : CustomCard
{
    // Picks are handled in order. Each removal is awaited so one event's cards
    // are applied before evaluating the next.
    private static readonly Queue<int> Picks = new Queue<int>();
    /// <summary>
    /// Non-null while ProcessPicks runs; its finally block clears it.
    /// </summary>
    private static Coroutine worker = null;
    private static MethodInfo removeCards = null;
    private static FieldInfo cardsInstance = null;
    /// <summary>
    /// True while a pick is queued or still being handled.
    /// </summary>
    internal static bool IsBusy
    {
        get { return worker != null || Picks.Count > 0; }
    }

    protected override string GetTitle()
    {
        return "Equalizer";
    }

    protected override string GetDescription()
    {
        return "Each opponent permanently loses up to two random cards. Can be picked multiple times.";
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
        return AnimatedCardArt.GetArt("Equalizer");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Enemy cards",
                amount = "-2"
            }
        };
    }

    /// <summary>
    /// Throws if ModdingUtils, its RemoveCardsFromPlayer(Player, int[]) method or its instance
    /// field can't be found, so a missing dependency fails at setup rather than at the first pick.
    /// It also switches off canBeReassigned on the card's ModdingUtils data.
    /// </summary>
    internal static void Configure(CardInfo card)
    {
        card.allowMultiple = true;
        Type cards = AccessTools.TypeByName("ModdingUtils.Utils.Cards") ?? throw new InvalidOperationException("Equalizer requires ModdingUtils.");
        removeCards = AccessTools.Method(cards, "RemoveCardsFromPlayer", new[] { typeof(Player), typeof(int[]) })
            ?? throw new MissingMethodException(cards.FullName, "RemoveCardsFromPlayer");
        cardsInstance = AccessTools.Field(cards, "instance")
            ?? throw new MissingFieldException(cards.FullName, "instance");
        Type extension = AccessTools.TypeByName("ModdingUtils.Extensions.CardInfoExtension");
        MethodInfo adapter = AccessTools.Method(extension, "GetAdditionalData", new[] { typeof(CardInfo) });
        object data = adapter.Invoke(null, new object[] { card });
        AccessTools.Field(data.GetType(), "canBeReassigned").SetValue(data, false);
    }

    public override void OnAddCard(Player player,
        Gun gun, GunAmmo gunAmmo, CharacterData characterData,
        HealthHandler healthHandler, Gravity gravity, Block block,
        CharacterStatModifiers characterStats)
    {
        // Offline, the only client handles the pick. Online, only the master
        // client performs the removal.
        if (!PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        // Team ids are queued rather than players, so every player outside the picker's team
        // counts as an opponent. A pick made while the worker runs waits its turn.
        Picks.Enqueue(player.teamID);
        if (worker == null)
        {
            worker = Unbound.Instance.StartCoroutine(ProcessPicks());
        }
    }

    public override void OnReassignCard(Player player,
        Gun gun, GunAmmo gunAmmo, CharacterData characterData,
        HealthHandler healthHandler, Gravity gravity, Block block,
        CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player,
        Gun gun, GunAmmo gunAmmo, CharacterData characterData,
        HealthHandler healthHandler, Gravity gravity, Block block,
        CharacterStatModifiers characterStats)
    {
    }

    private static IEnumerator ProcessPicks()
    {
        // Let OnAddCard finish registering this card before starting.
        yield return null;

        try
        {
            while (Picks.Count > 0)
            {
                int team = Picks.Dequeue();
                Player[] opponents = PlayerManager.instance.players.ToArray();
                foreach (Player opponent in opponents)
                {
                    if (opponent == null || opponent.teamID == team
                        || opponent.data == null)
                    {
                        continue;
                    }

                    // Snapshot taken before removal, so the chosen indices and the names reported
                    // later refer to the cards held at choice time.
                    CardInfo[] before = opponent.data.currentCards.ToArray();
                    int[] indices = ChooseCards(before.Length, UnityEngine.Random.Range);
                    if (indices.Length == 0)
                    {
                        continue;
                    }

                    // remaining is the expected result: every card not chosen, in its original
                    // order. With five cards and indices {1, 3}, it holds cards 0, 2 and 4.
                    var remaining = new List<CardInfo>();
                    for (int index = 0; index < before.Length; index++)
                    {
                        if (Array.IndexOf(indices, index) < 0)
                        {
                            remaining.Add(before[index]);
                        }
                    }
                    removeCards.Invoke(cardsInstance.GetValue(null), new object[] { opponent, indices });

                    // The loop polls every frame until the opponent's list equals remaining. After
                    // ten seconds of real time it gives up and drops all remaining queued picks as
                    // well.
                    float deadline = Time.realtimeSinceStartup + 10f;
                    yield return null;
                    while (opponent != null && !Matches(opponent.data.currentCards, remaining))
                    {
                        if (Time.realtimeSinceStartup > deadline)
                        {
                            Debug.LogError("[Rounds Cards] Equalizer: card rebuild timed out; stopping pending removals.");
                            Picks.Clear();
                            yield break;
                        }
                        yield return null;
                    }

                    yield return new WaitForSeconds(0.15f);
                    if (opponent != null)
                    {
                        var names = new List<string>();
                        foreach (int index in indices)
                        {
                            // A null card entry is reported under a placeholder name.
                            names.Add(before[index] == null ? "Unknown card"
                                : before[index].cardName);
                        }
                        // Sent through Unbound's RPC, with the removed names joined by newlines.
                        NetworkingManager.RPC(
                            typeof(Equalizer), nameof(ShowRemovedCards),
                            opponent.playerID, string.Join("\n", names.ToArray()));
                    }
                    Debug.Log(
                        "[Rounds Cards] Equalizer removed "
                        + indices.Length + " card(s) from player "
                        + (opponent == null ? "disconnected" : opponent.playerID.ToString()) + ".");
                }
            }
        }
        finally
        {
            // Runs on normal completion and on the timeout's yield break, so a later pick can
            // start a new worker.
            worker = null;
        }
    }

    /// <summary>
    /// Returns zero, one or two distinct indices in [0, count); randomRange must exclude its upper
    /// bound, as UnityEngine.Random.Range does for ints. The second draw comes from one fewer slot
    /// and shifts past first, so it never equals first. With count 5 and first 3, a second draw of
    /// 3 becomes 4, while a draw of 2 stays 2.
    /// </summary>
    internal static int[] ChooseCards(int count,
        Func<int, int, int> randomRange)
    {
        if (count <= 0)
        {
            return new int[0];
        }

        int first = randomRange(0, count);
        if (count == 1)
        {
            return new[] { first };
        }

        int second = randomRange(0, count - 1);
        if (second >= first)
        {
            second++;
        }
        return new[] { first, second };
    }

    /// <summary>
    /// playerId is zero-based, so player 0 is shown as Player 1.
    /// </summary>
    [UnboundRPC]
    public static void ShowRemovedCards(int playerId, string names)
    {
        CardEventsUi.Notify(
            "EQUALIZER — Player " + (playerId + 1) + " lost:\n"
            + names);
    }

    /// <summary>
    /// Compares by reference and position, so the same cards in a different order do not match.
    /// </summary>
    private static bool Matches(List<CardInfo> actual, List<CardInfo> expected)
    {
        if (actual.Count != expected.Count)
        {
            return false;
        }
        for (int index = 0; index < actual.Count; index++)
        {
            if (actual[index] != expected[index])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clears worker itself and drops any queued picks, then ends at once.
    /// </summary>
    internal static IEnumerator ResetGame(IGameModeHandler handler)
    {
        if (worker != null)
        {
            Unbound.Instance.StopCoroutine(worker);
        }
        worker = null;
        Picks.Clear();
        yield break;
    }
}
