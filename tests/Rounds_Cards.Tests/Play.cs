using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// Shared start of the tests: the plug-in is loaded once through the loader, before any frame runs.
internal static class Play
{
    internal static List<BaseUnityPlugin> Plugins;

    [ModuleInitializer]
    internal static void Load()
    {
        Plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Rounds_Cards.dll"));
        EngineLoop.RunFrame();
    }

    internal static List<Player> NewGame(int players = 2)
    {
        GameFlow.NewGame(players);
        return PlayerManager.instance.players;
    }

    internal static void Pick(Player player, string title)
    {
        GameFlow.Pick(player, GameFlow.FindCard(title));
    }
}
