/*
 * Multiplies a player's gun damage, fire and reload intervals, block cooldown and movement speed
 * by the factors from VeteranSoldierBonuses. Each instance joins a static set and subscribes to
 * kill events in Awake, and leaves both in OnDestroy. The applied factors are remembered so
 * RemoveApplied can divide them back out before a reapply, a rebind, a draft or a component's
 * ResetStats. Because of this, Apply always starts from stats without the bonus. A static flag set
 * by BeginDraft and cleared by BeginBattle blocks kills and reapplying between battles.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib.GameModes;

/// <summary>
/// Applies gun speed plus damage and reversibly adjusts blocking/movement when a kill arrives.
/// Zero kills applies no bonus.
/// </summary>
public sealed class VeteranSoldierEffect : MonoBehaviour
{
    /// <summary>
    /// Static set that lets the draft hook and the reset patch reach every live effect.
    /// </summary>
    private static readonly HashSet<VeteranSoldierEffect> Effects = new HashSet<VeteranSoldierEffect>();
    private static bool drafting;

    private readonly VeteranSoldierBonuses bonuses = new VeteranSoldierBonuses();
    private Player owner;
    private Gun gun;
    private GunAmmo ammo;
    private Block block;
    private CharacterStatModifiers stats;
    private float appliedPower = 1f, appliedInterval = 1f, appliedBlock = 1f;
    private int appliedKills;
    private bool bound;

    private void Awake()
    {
        Effects.Add(this);
        RoundKillCounter.KillRecorded += OnKill;
    }

    internal void Bind(Player player, Gun weapon, GunAmmo ammunition, Block defense, CharacterStatModifiers modifiers)
    {
        RemoveApplied();
        owner = player; gun = weapon; ammo = ammunition; block = defense; stats = modifiers; bound = true;
    }

    private void OnKill(int killerId)
    {
        // A kill counts only when the effect is bound, a battle is running, the killer is the
        // owner and the owner still holds the card.
        if (!bound || drafting || owner == null || owner.playerID != killerId || !CombatCardEffects.Has<VeteranSoldier>(owner)) { return; }
        bonuses.EarnKill(); Apply();
    }

    private void LateUpdate()
    {
        if (!bound) { return; }
        if (!CombatCardEffects.Has<VeteranSoldier>(owner)) { Clear(); return; }
        // Catches up when a kill was counted but Apply returned early because a component was
        // missing.
        if (!drafting && appliedKills != bonuses.Kills) { Apply(); }
    }

    private void Apply()
    {
        // Applies all factors together or none of them.
        if (gun == null || ammo == null || block == null || stats == null) { return; }
        // The old factors are divided out first so they do not compound. After a second kill, 1.3
        // is removed and 1.69 is applied.
        RemoveApplied();
        appliedPower = bonuses.Power;
        appliedInterval = bonuses.Interval;
        appliedBlock = bonuses.BlockCooldown;
        gun.damage *= appliedPower;
        gun.attackSpeed *= appliedInterval;
        gun.defaultCooldown *= appliedInterval;
        ammo.reloadTimeMultiplier *= appliedInterval;
        block.cdMultiplier *= appliedBlock;
        stats.movementSpeed *= appliedPower;
        appliedKills = bonuses.Kills;
    }

    internal void RemoveApplied()
    {
        // A zero count means all factors are 1 and there is nothing to remove.
        if (appliedKills == 0) { return; }
        // Each component is divided only if it still exists.
        if (gun != null) { gun.damage /= appliedPower; gun.attackSpeed /= appliedInterval; gun.defaultCooldown /= appliedInterval; }
        if (ammo != null) { ammo.reloadTimeMultiplier /= appliedInterval; }
        if (block != null) { block.cdMultiplier /= appliedBlock; }
        if (stats != null) { stats.movementSpeed /= appliedPower; }
        appliedKills = 0; appliedPower = appliedInterval = appliedBlock = 1f;
    }

    internal void Clear() { RemoveApplied(); bonuses.Reset(); }

    internal static IEnumerator BeginDraft(IGameModeHandler handler)
    {
        drafting = true;
        // Clear also resets the kill count, so bonuses last only until the next draft.
        foreach (var effect in Effects) { if (effect != null) { effect.Clear(); } }
        yield break;
    }

    internal static IEnumerator BeginBattle(IGameModeHandler handler)
    {
        drafting = false;
        yield break;
    }

    private void OnDestroy() { Clear(); RoundKillCounter.KillRecorded -= OnKill; Effects.Remove(this); }
    /// <summary>
    /// Runs before a bound component resets. Removing the bonus first keeps a later divide from
    /// hitting values the reset already restored. Afterwards, LateUpdate sees appliedKills at 0 and
    /// reapplies unless a draft is running.
    /// </summary>
    internal static void BeforeReset(Component component)
    {
        foreach (var effect in Effects)
        {
            if (effect != null && (component == effect.gun || component == effect.ammo ||
                                   component == effect.block || component == effect.stats))
            {
                effect.RemoveApplied();
            }
        }
    }
}

/// <summary>Removes only our amount before each component's ResetStats.</summary>
[HarmonyPatch]
internal static class VeteranSoldierResetPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Gun), "ResetStats");
        yield return AccessTools.Method(typeof(Block), "ResetStats");
        yield return AccessTools.Method(typeof(CharacterStatModifiers), "ResetStats");
    }
    /// <summary>
    /// A prefix, so it runs before each of the three ResetStats methods.
    /// </summary>
    private static void Prefix(Component __instance) { VeteranSoldierEffect.BeforeReset(__instance); }
}
