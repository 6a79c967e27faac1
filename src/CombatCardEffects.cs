/*
 * Shared player checks for card effects: whether a player carries a card holding component T, and
 * whether a player is in play and not dead or respawning. A null player or null data yields false.
 */
using UnityEngine;

internal static class CombatCardEffects
{
    internal static bool Has<T>(Player player) where T : Component
    {
        if (player == null || player.data == null) return false;
        foreach (var card in player.data.currentCards)
            if (card != null && card.GetComponent<T>() != null) return true;
        return false;
    }

    internal static bool IsAlive(Player player)
    {
        return player != null && player.data != null && player.data.isPlaying &&
            !player.data.dead && !player.data.healthHandler.isRespawning;
    }
}
