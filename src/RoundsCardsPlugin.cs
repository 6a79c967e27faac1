/*
 * Sets up the mod when the loader starts it. Awake applies every Harmony patch class in this
 * assembly, including the kill-counting prefixes on HealthHandler. Start then builds twenty cards,
 * registers game-mode hooks and adds the event UI.
 */
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;

/// <summary>
/// The plug-in the loader starts: patches the game in Awake, before any frame runs, then builds the
/// cards, registers the game-mode hooks and adds the on-screen UI in Start.
/// </summary>
[BepInPlugin(ModId, "Rounds_Cards", "1.0.0")]
public class RoundsCardsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the plug-in GUID and the Harmony id; the loader also names the plug-in's
    /// holder GameObject after it.
    /// </summary>
    private const string ModId = "rounds_cards";

    private void Awake()
    {
        // Patching in Awake puts the DoDamage and RPCA_Die prefixes in place before Start and
        // before any frame runs.
        new Harmony(ModId).PatchAll(typeof(RoundsCardsPlugin).Assembly);
    }

    private void Start()
    {
        CustomCard.BuildCard<FocusedShot>();
        CustomCard.BuildCard<Gamble>();
        CustomCard.BuildCard<GottaGoFast>();
        CustomCard.BuildCard<HeavyLanding>();
        CustomCard.BuildCard<LastResort>();
        CustomCard.BuildCard<CoffeeBreak>();
        CustomCard.BuildCard<DistortionAura>();
        CustomCard.BuildCard<Duplicate>();
        CustomCard.BuildCard<Equalizer>(Equalizer.Configure);
        CustomCard.BuildCard<ExtraJump>();
        CustomCard.BuildCard<Fireball>();
        CustomCard.BuildCard<LastSip>();
        CustomCard.BuildCard<Mirror>(Mirror.Configure);
        CustomCard.BuildCard<RedBull>();
        CustomCard.BuildCard<ReturnToSender>();
        CustomCard.BuildCard<SafetyFirst>();
        CustomCard.BuildCard<SignalInterference>();
        CustomCard.BuildCard<TestCard>();
        CustomCard.BuildCard<TopItOff>();
        CustomCard.BuildCard<VeteranSoldier>();

        GameModeManager.AddHook(GameModeHooks.GameStart, Gamble.ResetGame);
        GameModeManager.AddHook(GameModeHooks.GameStart, Equalizer.ResetGame);
        GameModeManager.AddHook(GameModeHooks.GameStart, Mirror.ResetGame);
        // GameFlow's StartPick and StartBattle trigger these hooks every round.
        GameModeManager.AddHook(GameModeHooks.PickStart, Mirror.BeginDraft);
        GameModeManager.AddHook(GameModeHooks.PickStart, VeteranSoldierEffect.BeginDraft);
        GameModeManager.AddHook(GameModeHooks.PickEnd, Mirror.ResolvePicks);
        GameModeManager.AddHook(GameModeHooks.BattleStart, Mirror.BeginBattle);
        GameModeManager.AddHook(GameModeHooks.BattleStart, VeteranSoldierEffect.BeginBattle);

        // The holder is marked DontDestroyOnLoad by the loader, so the UI lives as long as the
        // plug-in.
        gameObject.AddComponent<CardEventsUi>();
    }
}
