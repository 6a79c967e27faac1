using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Raises KillRecorded once, with the killer's playerID, when a registered player dies from another
/// player's damage; the death is credited to the last player that damaged it.
/// </summary>
internal static class RoundKillCounter
{
    internal static event Action<int> KillRecorded;
    private static readonly ConditionalWeakTable<HealthHandler, Player> LastAttacker = new ConditionalWeakTable<HealthHandler, Player>();

    internal static void RecordDamage(HealthHandler victim, Player attacker)
    {
        LastAttacker.AddOrUpdate(victim, attacker);
    }

    internal static void RecordDeath(HealthHandler victim)
    {
        var data = victim.GetComponent<CharacterData>();
        Player attacker;
        // A death that is already under way, or a clone that is not one of the game's players, is no kill.
        if (data == null || data.dead || victim.isRespawning || !PlayerManager.instance.players.Contains(data.player)
            || !LastAttacker.TryGetValue(victim, out attacker))
            return;
        LastAttacker.Remove(victim);
        if (attacker != null && attacker != data.player && KillRecorded != null)
            KillRecorded(attacker.playerID);
    }
}

[HarmonyPatch(typeof(HealthHandler), "DoDamage")]
internal static class RoundKillDamagePatch
{
    private static void Prefix(HealthHandler __instance, Player damagingPlayer) { RoundKillCounter.RecordDamage(__instance, damagingPlayer); }
}

[HarmonyPatch]
internal static class RoundKillDeathPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(HealthHandler), "RPCA_Die");
        yield return AccessTools.Method(typeof(HealthHandler), "RPCA_Die_Phoenix");
    }

    private static void Prefix(HealthHandler __instance) { RoundKillCounter.RecordDeath(__instance); }
}
