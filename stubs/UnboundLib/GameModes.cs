// Replacement for UnboundLib: game-mode hooks that the game triggers at game start, pick start, pick end and battle start.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler
    {
    }

    public static class GameModeHooks
    {
        public const string GameStart = "GameStart";
        public const string PickStart = "PickStart";
        public const string PickEnd = "PickEnd";
        public const string BattleStart = "BattleStart";
    }

    public static class GameModeManager
    {
        private sealed class Handler : IGameModeHandler
        {
        }

        private static readonly IGameModeHandler handler = new Handler();
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> hook)
        {
            if (!hooks.TryGetValue(key, out var list))
            {
                list = new List<Func<IGameModeHandler, IEnumerator>>();
                hooks[key] = list;
            }
            list.Add(hook);
        }

        // Runs the hooks added under key in order, each to its end before the next (run it as a coroutine).
        public static IEnumerator TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list))
            {
                yield break;
            }
            foreach (var hook in list.ToArray())
            {
                var routine = hook(handler);
                if (routine != null)
                {
                    yield return routine;
                }
            }
        }
    }
}
