/*
 * Lets each player who takes Mirror pick a card from their deck and gain another copy, kept in
 * step across Photon clients. OnAddCard queues players while picks are open. ResolvePicks then
 * works through the queue one player at a time. The owning client shows the choice UI and sends
 * the pick through ReceiveChoice. The host adds the card through ModdingUtils by reflection, waits
 * for the deck to grow, and reports the outcome through CompleteCopy. Every client waits for that
 * outcome before moving on. The static counters tag each request so that RPCs and coroutines from
 * a cancelled phase or an earlier game are ignored. Configure must run before any resolution
 * because it sets addCard and instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;

public class Mirror : CustomCard
{
    /// <summary>
    /// Id of the most recent request; each dequeued player takes the next id, so clients with the
    /// same queue number their requests the same way.
    /// </summary>
    private static int serial;
    /// <summary>
    /// Bumped on each game reset and sent with every RPC as epoch.
    /// </summary>
    private static int generation;
    /// <summary>
    /// Bumped by CancelPending so running coroutines and pending UI callbacks from the old phase
    /// stop acting.
    /// </summary>
    private static int resolutionVersion;
    /// <summary>
    /// Request ids at or below this value were cancelled, and late RPCs for them are dropped.
    /// </summary>
    private static int closedThrough;
    private static readonly Queue<Player> pending = new Queue<Player>();
    /// <summary>
    /// Chosen card names keyed by request id; an entry may arrive before this client reaches that
    /// request.
    /// </summary>
    private static readonly Dictionary<int, string> choices = new Dictionary<int, string>();
    /// <summary>
    /// Copy outcomes keyed by request id, as sent by the host.
    /// </summary>
    private static readonly Dictionary<int, bool> completed = new Dictionary<int, bool>();
    /// <summary>
    /// False from battle start until the next draft, so Mirror cards gained during that time never
    /// open a choice.
    /// </summary>
    private static bool acceptingPicks = true;
    private static MethodInfo addCard;
    private static FieldInfo instance;

    protected override string GetTitle()
    {
        return "Mirror";
    }

    protected override string GetDescription()
    {
        return "Choose any card in your deck and gain another copy. A copied Mirror does not trigger another choice.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Rare;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("Mirror");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Chosen card",
                amount = "+1 copy"
            }
        };
    }

    internal static void Configure(CardInfo card)
    {
        // Lets a deck hold several Mirrors, each queueing its own choice.
        card.allowMultiple = true;
        var utils = AccessTools.TypeByName("ModdingUtils.Utils.Cards");
        // Resolved once at setup, so a missing ModdingUtils method fails here with an exception
        // rather than in the middle of a pick.
        addCard = AccessTools.Method(utils, "AddCardToPlayer", new[] { typeof(Player), typeof(CardInfo), typeof(bool), typeof(string), typeof(float), typeof(float) })
            ?? throw new MissingMethodException("ModdingUtils AddCardToPlayer");
        instance = AccessTools.Field(utils, "instance");
        object extended = AccessTools.Method(AccessTools.TypeByName("ModdingUtils.Extensions.CardInfoExtension"), "GetAdditionalData", new[] { typeof(CardInfo) }).Invoke(null, new object[] { card });
        // Clears the ModdingUtils canBeReassigned flag on this card's extra data.
        AccessTools.Field(extended.GetType(), "canBeReassigned").SetValue(extended, false);
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // One queue entry per Mirror gained, so taking two Mirrors gives two separate choices.
        if (acceptingPicks)
            pending.Enqueue(player);
    }

    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    [UnboundRPC]
    public static void ReceiveChoice(int epoch, int request, string cardName)
    {
        // Only the first name for a request is kept. Ids below serial are already resolved and are
        // dropped; ids above it are kept for when this client reaches them.
        if (acceptingPicks && epoch == generation && request > closedThrough && request >= serial && !choices.ContainsKey(request))
            choices.Add(request, cardName);
    }

    [UnboundRPC]
    public static void CompleteCopy(int epoch, int request, bool success)
    {
        // Unlike choices, a repeated outcome for the same request overwrites the stored value.
        if (acceptingPicks && epoch == generation && request > closedThrough && request >= serial)
            completed[request] = success;
    }

    internal static IEnumerator ResolvePicks(IGameModeHandler handler)
    {
        // Captures the current generation and version, so a later cancel or reset makes this
        // coroutine stop at its next check.
        return ResolvePending(generation, resolutionVersion);
    }

    private static IEnumerator ResolvePending(int epoch, int version)
    {
        try
        {
            while (pending.Count > 0 && epoch == generation && version == resolutionVersion && acceptingPicks)
            {
                // Waits for Equalizer.IsBusy to clear before each pick and again after it, so the
                // two never run over each other.
                while (Equalizer.IsBusy && epoch == generation && version == resolutionVersion && acceptingPicks)
                    yield return null;
                if (epoch != generation || version != resolutionVersion || !acceptingPicks)
                    yield break;
                Player player = pending.Dequeue();
                // The id is taken before the null check, so a skipped player still uses up an id
                // and every client's numbering stays aligned.
                int request = ++serial;
                if (player == null || player.data == null)
                    continue;
                // Snapshot of the deck; the chosen name is matched against this array, not against
                // the live deck.
                CardInfo[] options = player.data.currentCards.ToArray();
                // Offline or outside a room the local client chooses; online only the client that
                // owns the player's view chooses.
                bool playerCanChoose = PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || (player.data.view != null && player.data.view.IsMine);
                // If a choice or outcome has already arrived, no UI is opened.
                if (!choices.ContainsKey(request) && !completed.ContainsKey(request) && playerCanChoose)
                    CardEventsUi.Select(player.playerID, options, card => { if (version == resolutionVersion && acceptingPicks) { if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) ReceiveChoice(epoch, request, card.name); else NetworkingManager.RPC(typeof(Mirror), nameof(ReceiveChoice), epoch, request, card.name); } });
                else if (!choices.ContainsKey(request) && !completed.ContainsKey(request))
                    CardEventsUi.WaitForPlayer(player.playerID);
                // Waits up to 120 seconds of real time, which game time scaling does not affect.
                float end = Time.realtimeSinceStartup + 120f;
                while (!choices.ContainsKey(request) && !completed.ContainsKey(request) && player != null && epoch == generation && version == resolutionVersion && acceptingPicks && Time.realtimeSinceStartup < end)
                    yield return null;
                // Closes the UI only while this run is still current, so a newer run's selection
                // is not closed.
                if (version == resolutionVersion) CardEventsUi.CloseSelection();
                if (epoch != generation || version != resolutionVersion || !acceptingPicks)
                    yield break;
                // An outcome that arrives before a usable choice ends this request with no notice.
                if (completed.ContainsKey(request))
                {
                    completed.Remove(request);
                    choices.Remove(request);
                    continue;
                }
                string selected;
                // No choice before the timeout, or the player is gone: the request is dropped with
                // a notice and the queue moves on.
                if (player == null || !choices.TryGetValue(request, out selected))
                {
                    CardEventsUi.Notify("Mirror: selection expired or player disconnected.");
                    continue;
                }
                choices.Remove(request);
                // Matches by name and takes the first card found, then checks that the player
                // still holds it.
                CardInfo card = Array.Find(options, c => c != null && c.name == selected);
                if (card == null || !player.data.currentCards.Contains(card))
                    continue;
                // Only the host performs the copy; the other clients wait for its CompleteCopy.
                bool isHost = PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
                if (isHost)
                {
                    // Counts copies before adding them. For example, a deck with 2 of the card
                    // gives addedFrom 2, and success means the count has reached 3.
                    int addedFrom = Count(player.data.currentCards, card);
                    // The third argument is true when the copied card is itself a Mirror.
                    addCard.Invoke(instance.GetValue(null), new object[] { player, card, card.GetComponent<Mirror>() != null, "MI", 0f, 0f });
                    end = Time.realtimeSinceStartup + 10f;
                    while (player != null && Count(player.data.currentCards, card) <= addedFrom && epoch == generation && version == resolutionVersion && acceptingPicks && Time.realtimeSinceStartup < end)
                        yield return null;
                    if (epoch != generation || version != resolutionVersion || !acceptingPicks)
                        yield break;
                    bool success = player != null && Count(player.data.currentCards, card) > addedFrom;
                    if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
                        CompleteCopy(epoch, request, success);
                    else NetworkingManager.RPC(typeof(Mirror), nameof(CompleteCopy), epoch, request, success);
                }
                // Waits up to 15 seconds for the outcome; a host playing locally already has it
                // from the direct CompleteCopy call.
                end = Time.realtimeSinceStartup + 15f;
                while (!completed.ContainsKey(request) && player != null && epoch == generation && version == resolutionVersion && acceptingPicks && Time.realtimeSinceStartup < end)
                    yield return null;
                if (epoch != generation || version != resolutionVersion || !acceptingPicks)
                    yield break;
                bool done;
                if (player != null && completed.TryGetValue(request, out done) && done)
                    CardEventsUi.Notify("Mirror — Player " + (player.playerID + 1) + " copied " + card.cardName);
                else
                {
                    CardEventsUi.Notify("Mirror: the copy could not be completed.");
                    Debug.LogError("[Rounds Cards] Mirror: card copy did not complete.");
                }
                // Cleans up so the next request starts without an old entry.
                completed.Remove(request);
                while (Equalizer.IsBusy && epoch == generation && version == resolutionVersion && acceptingPicks)
                    yield return null;
            }
        }
        finally
        {
            // Runs when the loop ends or stops early, closing the UI unless a newer run now owns
            // it.
            if (version == resolutionVersion) CardEventsUi.CloseSelection();
        }
    }

    internal static IEnumerator BeginDraft(IGameModeHandler handler)
    {
        acceptingPicks = true;
        yield break;
    }

    internal static void CancelPending()
    {
        acceptingPicks = false;
        resolutionVersion++;
        // Skips past the ids that the still-queued players would have taken and marks them closed.
        // For example, serial 4 with 2 pending becomes serial 6 and closedThrough 6, so RPCs for
        // requests 5 and 6 are rejected.
        serial += pending.Count;
        closedThrough = serial;
        pending.Clear();
        choices.Clear();
        completed.Clear();
    }

    internal static IEnumerator BeginBattle(IGameModeHandler handler)
    {
        CancelPending();
        CardEventsUi.CloseSelection();
        yield break;
    }

    /// <summary>
    /// Compares by reference, so only the same CardInfo instance counts.
    /// </summary>
    private static int Count(List<CardInfo> deck, CardInfo card)
    {
        return deck.FindAll(c => c == card).Count;
    }

    internal static IEnumerator ResetGame(IGameModeHandler handler)
    {
        CancelPending();
        // Bumped after the cancel, so RPCs from the old game still fail the epoch check even
        // though serial and closedThrough start again at 0.
        generation++;
        acceptingPicks = true;
        pending.Clear();
        choices.Clear();
        completed.Clear();
        serial = 0;
        closedThrough = 0;
        CardEventsUi.Clear();
        yield break;
    }
}
