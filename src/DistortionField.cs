/*
 * When a player holding cards with a DistortionAura component blocks, a purple ring is spawned at
 * the block position. While the ring lasts, projectiles whose owner is on another team move at a
 * tenth of their speed inside it. DistortionFieldTrigger listens for the block and counts copies,
 * DistortionAuraEffect keeps a static list of live fields and draws them, and DistortionSlowdown
 * holds the size and inside-or-outside math. A Harmony transpiler sends each simulationSpeed read
 * in MoveTransform.Update through ScaleSimulationSpeed. Fields join the static list at Spawn and
 * leave it when they expire, are disabled or are destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Reflection = System.Reflection;
using Emit = System.Reflection.Emit;
using UnityEngine;

public sealed class DistortionFieldTrigger : MonoBehaviour
{
    private Player owner;
    private Block block;
    /// <summary>
    /// Unsubscribing from the previous block first means rebinding never leaves a second handler
    /// behind. While the component is inactive, subscription is left to OnEnable.
    /// </summary>
    internal void Bind(Player player, Block source) { Unsubscribe(); owner = player; block = source; if (isActiveAndEnabled) block.BlockAction += OnBlock; }
    /// <summary>
    /// Removing before adding keeps a single subscription even when Bind already subscribed while
    /// enabled.
    /// </summary>
    private void OnEnable() { if (block != null) { block.BlockAction -= OnBlock; block.BlockAction += OnBlock; } }
    private void Unsubscribe() { if (block != null) block.BlockAction -= OnBlock; }
    private void OnDisable() { Unsubscribe(); }
    private void OnDestroy() { Unsubscribe(); }
    private void OnBlock(BlockTrigger.BlockTriggerType triggerType)
    {
        if (!CombatCardEffects.IsAlive(owner) || block == null) return;
        int copies = 0;
        // Each held card carrying DistortionAura counts separately, so holding three of them gives
        // copies = 3.
        foreach (CardInfo card in owner.data.currentCards) if (card != null && card.GetComponent<DistortionAura>() != null) copies++;
        if (copies > 0) DistortionAuraEffect.Spawn(owner, copies, block.transform.position);
    }
}

public class DistortionAuraEffect : MonoBehaviour
{
    /// <summary>
    /// Shared by every field. ScaleSimulationSpeed scans it on every projectile update.
    /// </summary>
    private static readonly List<DistortionAuraEffect> Active = new List<DistortionAuraEffect>();
    private Player owner;
    private Material ringMaterial;
    private float radius;
    private float remaining;
    private int teamId;

    internal static void Spawn(Player player, int copies, Vector3 position)
    {
        var effect = new GameObject("Distortion Field") { transform = { position = position } }.AddComponent<DistortionAuraEffect>();
        effect.owner = player; effect.teamId = player.teamID;
        // The radius value doubles as the lifetime in seconds, so one copy gives a radius of 4 and
        // lasts 4 seconds.
        effect.radius = DistortionSlowdown.Scale(copies); effect.remaining = effect.radius;
        effect.CreateRing(); Active.Add(effect);
    }

    private void CreateRing()
    {
        // Local-space points keep the ring centred on this GameObject. The 96 points are joined
        // into a closed loop.
        var line = gameObject.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.loop = true; line.positionCount = 96;
        line.widthMultiplier = 0.07f; line.startColor = line.endColor = new Color(0.65f, 0.3f, 1f, 0.55f); line.sortingOrder = 10;
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null) { ringMaterial = new Material(shader); line.sharedMaterial = ringMaterial; }
        // The points form a unit circle scaled by radius, so this must run after Spawn has set
        // radius.
        for (int i = 0; i < line.positionCount; i++) { float a = i * (Mathf.PI * 2f / line.positionCount); line.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius); }
    }

    /// <summary>
    /// A field ends when its timer runs out, when its owner dies, or when the owner no longer holds
    /// a DistortionAura card.
    /// </summary>
    private bool IsActive() { return remaining > 0f && CombatCardEffects.IsAlive(owner) && CombatCardEffects.Has<DistortionAura>(owner); }
    private void Update() { remaining = Math.Max(0f, remaining - TimeHandler.deltaTime); if (!IsActive()) { Active.Remove(this); Destroy(gameObject); } }
    private void OnDisable() { Active.Remove(this); }
    private void OnDestroy() { Active.Remove(this); if (ringMaterial != null) Destroy(ringMaterial); }

    internal static float ScaleSimulationSpeed(float original, MoveTransform projectile)
    {
        // This runs for every MoveTransform update, so it returns early when no field exists.
        if (Active.Count == 0) return original;
        ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
        if (hit == null || hit.ownPlayer == null) return original;
        Vector2 position = projectile.transform.position;
        foreach (DistortionAuraEffect effect in Active)
        {
            if (effect == null || !effect.IsActive()) continue;
            Vector2 delta = position - (Vector2)effect.transform.position;
            // The first active hostile field that covers the projectile gives a flat 0.1 factor.
            // Overlapping fields never stack, because the method returns at that match.
            if (DistortionSlowdown.Multiplier(effect.radius, delta.sqrMagnitude, hit.ownPlayer.teamID == effect.teamId) < 1f) return original * 0.1f;
        }
        return original;
    }
}

internal static class DistortionSlowdown
{
    /// <summary>
    /// Growth is logarithmic: 1 copy gives 4·ln(e) = 4, 2 copies give about 5.25, and 3 copies give
    /// about 6.21. Zero copies give 0.
    /// </summary>
    internal static float Scale(int copies) { return copies > 0 ? (float)(4.0 * Math.Log(copies - 1 + Math.E)) : 0f; }
    /// <summary>
    /// Distances are compared squared, so no square root is needed, and a point exactly on the rim
    /// counts as inside. Friendly projectiles and a zero radius always give 1.
    /// </summary>
    internal static float Multiplier(float radius, float distanceSquared, bool friendly) { return !friendly && radius > 0f && distanceSquared <= radius * radius ? 0.1f : 1f; }
}

[HarmonyPatch(typeof(MoveTransform), "Update")]
internal static class DistortionAuraMovementPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        Reflection.FieldInfo speed = AccessTools.Field(typeof(MoveTransform), "simulationSpeed");
        Reflection.MethodInfo scale = AccessTools.Method(typeof(DistortionAuraEffect), nameof(DistortionAuraEffect.ScaleSimulationSpeed));
        int matches = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            // ldfld leaves simulationSpeed on the stack. Pushing this MoveTransform and calling
            // ScaleSimulationSpeed consumes both values and leaves the scaled float in their place
            // for the original code.
            if (instruction.opcode == Emit.OpCodes.Ldfld && Equals(instruction.operand, speed))
            {
                matches++;
                yield return new CodeInstruction(Emit.OpCodes.Ldarg_0);
                yield return new CodeInstruction(Emit.OpCodes.Call, scale);
            }
        }
        // Exactly two reads are expected. Any other count throws, so the patch fails instead of
        // scaling only some of the reads.
        if (matches != 2) throw new InvalidOperationException("Distortion Field: unexpected MoveTransform.Update simulation-speed reads: " + matches);
    }
}
