/*
 * Sets off an explosion when a player holding a LastResort card dies. A Harmony prefix and postfix
 * wrap both HealthHandler die RPCs. The prefix runs before the death is applied and records who is
 * dying, where, and how hard the blast should hit. The postfix spawns the StickyExplosion only if
 * the original call actually left the character dead or respawning. The snapshot travels from
 * prefix to postfix through Harmony's __state argument, so no static state is shared between
 * calls.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
internal static class LastResortDeathPatch
{
    /// <summary>
    /// Registers the normal and the phoenix die paths, so both get the same prefix and postfix.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(HealthHandler), "RPCA_Die");
        yield return AccessTools.Method(typeof(HealthHandler), "RPCA_Die_Phoenix");
    }

    private static void Prefix(HealthHandler __instance, out DeathState __state)
    {
        // As an out parameter, __state must be set on every path; null tells the postfix to do
        // nothing.
        __state = null;
        var data = __instance.GetComponent<CharacterData>();
        // These checks read the state from before this die call, so a character that is already
        // dead or respawning does not trigger a second blast.
        if (data == null
            || data.player == null
            || !data.isPlaying
            || data.dead
            || __instance.isRespawning
            || !__instance.gameObject.activeInHierarchy)
            return;

        // The method returns at the first LastResort card it finds, so holding several copies
        // still gives one explosion.
        foreach (var card in data.currentCards)
        {
            if (card == null || card.GetComponent<LastResort>() == null)
                continue;

            var holding = data.player.GetComponent<Holding>();
            var gun = holding != null && holding.holdable != null ? holding.holdable.GetComponent<Gun>() : null;
            if (gun == null)
                return;

            // The blast scales with the held gun. For example, damage 2 and multiplier 1.5 give
            // three times the base. A negative product is clamped to 0 and then rejected below.
            float damage = Mathf.Max(0f, LastResort.BaseExplosionDamage * gun.damage * gun.bulletDamageMultiplier);
            if (damage <= 0f)
                return;

            // Position is captured now because the original die call may move or disable the
            // object.
            __state = new DeathState(data, __instance.transform.position, damage);
            return;
        }
    }

    private static void Postfix(HealthHandler __instance, DeathState __state)
    {
        if (__state == null || __state.Data == null || __state.Data.player == null)
            return;
        // The original call may return without killing the character; in that case no explosion is
        // spawned.
        if (!__state.Data.dead && !__instance.isRespawning)
            return;

        StickyExplosion.Spawn(__state.Data.player, __state.Position, __state.Damage);
    }

    private sealed class DeathState
    {
        internal readonly CharacterData Data;
        internal readonly Vector3 Position;
        internal readonly float Damage;
        internal DeathState(CharacterData data, Vector3 position, float damage)
        {
            Data = data;
            Position = position;
            Damage = damage;
        }
    }
}
