/*
 * Gives a card that, when its holder blocks, drops an interference field at the block's position,
 * and stops enemy players inside a live field from blocking. SignalInterference keeps one
 * SignalInterferenceTrigger per player. The trigger listens to the Block's BlockAction and spawns
 * a SignalInterferenceField whose radius comes from the block cooldown and whose lifetime comes
 * from how many copies the player holds. Every live field sits in one static list. The Harmony
 * patches query that list through SignalInterferenceField.Blocks to skip block calls, force
 * blocking checks to false and cut short the delayed block coroutine. SignalInterferenceVisual
 * draws each field by cloning the Static field card's ring, with a plain line ring as a fallback,
 * and SignalInterferenceArt builds the card art as a procedural mesh.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnboundLib.Cards;
using UnityEngine;
public class SignalInterference : CustomCard {
    protected override string GetTitle() => "Signal Interference";
    protected override string GetDescription() => "Block to leave enemy shields without a signal.";
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    protected override GameObject GetCardArt() => SignalInterferenceArt.GetArt();
    protected override CardInfoStat[] GetStats() => new CardInfoStat[0];
    /// <summary>
    /// Adding and reassigning both go through Bind, which reuses the player's existing trigger, so
    /// several copies still share one subscription. Copies are only counted when a block fires.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats) => Bind(player, block);
    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats) => Bind(player, block);
    /// <summary>
    /// Removing a copy destroys every field this player owns. The trigger stays subscribed, and its
    /// next block spawns nothing once no copy is counted.
    /// </summary>
    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats) => SignalInterferenceField.Clear(player);
    private static void Bind(Player player, Block block) {
        var trigger = player.GetComponent<SignalInterferenceTrigger>();
        // The lookup before AddComponent keeps a single trigger per player object.
        if (trigger == null) { trigger = player.gameObject.AddComponent<SignalInterferenceTrigger>(); }
        trigger.Bind(player, block);
    }
}
/// <summary>
/// Links a player's Block to field spawning. It owns the BlockAction subscription and drops it when
/// disabled or destroyed.
/// </summary>
public sealed class SignalInterferenceTrigger : MonoBehaviour {
    private Player owner;
    private Block block;
    internal void Bind(Player player, Block source) {
        // Unsubscribing first means a rebind, including the one from OnEnable, never adds Spawn
        // twice to the same block's event.
        Unsubscribe();
        owner = player;
        block = source;
        // While the component is inactive, Bind only stores the references, and OnEnable calls
        // Bind again to subscribe.
        if (isActiveAndEnabled) { block.BlockAction += Spawn; }
    }
    private void Spawn(BlockTrigger.BlockTriggerType type) {
        if (!CombatCardEffects.IsAlive(owner) || block == null) { return; }
        // Counts the cards that carry a SignalInterference component. For example, two copies give
        // a field that lasts 4 seconds.
        int copies = owner.data.currentCards.FindAll(card => card != null && card.GetComponent<SignalInterference>() != null).Count;
        // The radius equals the block cooldown at the moment of blocking, so a cooldown of 4 gives
        // a field of radius 4.
        if (copies > 0) { SignalInterferenceField.Spawn(owner, block.transform.position, block.Cooldown(), copies); }
    }
    private void Unsubscribe() { if (block != null) { block.BlockAction -= Spawn; } }
    private void OnEnable() { if (owner != null && block != null) { Bind(owner, block); } }
    /// <summary>
    /// Disabling the trigger also removes this player's fields, not just the event subscription.
    /// </summary>
    private void OnDisable() { Unsubscribe(); if (owner != null) { SignalInterferenceField.Clear(owner); } }
    private void OnDestroy() => Unsubscribe();
}
internal static class SignalInterferenceRules {
    /// <summary>
    /// A negative cooldown clamps to 0, and a zero radius never contains anyone.
    /// </summary>
    internal static float Radius(float cooldown) => Math.Max(0f, cooldown);
    /// <summary>
    /// Each copy adds 2 seconds. Zero or negative copies give 0, so that field is removed on its
    /// first Update.
    /// </summary>
    internal static float Duration(int copies) => 2f * Math.Max(0, copies);
    /// <summary>
    /// Compares squared values to avoid a square root. With radius 3, a target 2.5 units away gives
    /// 6.25 &lt;= 9 and counts as inside unless it is on the owner's team, which also leaves the
    /// owner unaffected.
    /// </summary>
    internal static bool Contains(float radius, float distanceSquared, bool friendly) => !friendly && radius > 0f && distanceSquared <= radius * radius;
}
public sealed class SignalInterferenceField : MonoBehaviour {
    /// <summary>
    /// Holds every field of every player. Blocks walks this list, and Update, OnDisable and Clear
    /// take entries out of it.
    /// </summary>
    private static readonly List<SignalInterferenceField> fields = new List<SignalInterferenceField>();
    private Player owner;
    private float radius;
    private float remaining;
    internal static void Spawn(Player player, Vector3 position, float cooldown, int copies) {
        var gameObject = new GameObject("Signal Interference") { transform = { position = position } };
        var field = gameObject.AddComponent<SignalInterferenceField>();
        field.owner = player; field.radius = SignalInterferenceRules.Radius(cooldown); field.remaining = SignalInterferenceRules.Duration(copies);
        fields.Add(field); SignalInterferenceVisual.Attach(gameObject, field.radius);
    }
    /// <summary>
    /// A field counts only while it has time left and its owner is alive and still holds the card.
    /// </summary>
    private bool Active => remaining > 0f && CombatCardEffects.IsAlive(owner) && CombatCardEffects.Has<SignalInterference>(owner);
    /// <summary>
    /// The time is subtracted before the check, so a zero-length field goes on its first frame. It
    /// leaves the list before Destroy, which is deferred to frame end, so Blocks stops seeing it at
    /// once.
    /// </summary>
    private void Update() { remaining -= TimeHandler.deltaTime; if (!Active) { fields.Remove(this); Destroy(gameObject); } }
    /// <summary>
    /// Also covers fields that are disabled or destroyed by any path other than Update or Clear.
    /// </summary>
    private void OnDisable() => fields.Remove(this);
    /// <summary>
    /// Iterates backwards so RemoveAt never skips the entry that moves into the removed slot.
    /// </summary>
    internal static void Clear(Player player) { for (int index = fields.Count - 1; index >= 0; index--) { if (fields[index].owner == player) { var field = fields[index]; fields.RemoveAt(index); Destroy(field.gameObject); } } }
    internal static bool Blocks(Block block) {
        // The Block must sit on the same object as a Player, otherwise blocking is never
        // prevented.
        if (fields.Count == 0) { return false; } var target = block.GetComponent<Player>(); if (target == null) { return false; }
        // The distance is measured in 2D by casting to Vector2, which drops z. The null test
        // catches destroyed fields, and one matching field is enough.
        foreach (var field in fields) { if (field != null && field.Active && SignalInterferenceRules.Contains(field.radius, ((Vector2)(target.transform.position - field.transform.position)).sqrMagnitude, target.teamID == field.owner.teamID)) { return true; } }
        return false;
    }
}
/// <summary>
/// Patches three Block methods found by name. The prefix returns false, which skips the original,
/// while the blocking player stands inside an enemy field.
/// </summary>
[HarmonyPatch] internal static class SignalInterferenceBlockPatch {
    private static IEnumerable<MethodBase> TargetMethods() { foreach (string name in new[] { "TryBlock", "RPCA_DoBlock", "DoBlock" }) { yield return AccessTools.Method(typeof(Block), name); } }
    private static bool Prefix(Block __instance) => !SignalInterferenceField.Blocks(__instance);
}
[HarmonyPatch] internal static class SignalInterferenceShieldPatch {
    private static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(Block), "IsBlocking"); yield return AccessTools.Method(typeof(Block), "TryBlockMe"); }
    /// <summary>
    /// These targets return bool. Inside a field the prefix forces the result to false and skips
    /// the original, and elsewhere the original runs unchanged.
    /// </summary>
    private static bool Prefix(Block __instance, ref bool __result) { if (!SignalInterferenceField.Blocks(__instance)) { return true; } __result = false; return false; }
}
[HarmonyPatch(typeof(Block), "IDoBlock")] internal static class SignalInterferenceDelayedBlockPatch {
    private static void Postfix(Block __instance, ref IEnumerator __result) => __result = Guard(__instance, __result);
    /// <summary>
    /// Wraps the block coroutine and checks Blocks before each step, so a delayed block stops once
    /// its player enters a field. The finally block disposes the original iterator so its own
    /// cleanup runs when it is stopped early.
    /// </summary>
    private static IEnumerator Guard(Block block, IEnumerator original) { try { while (!SignalInterferenceField.Blocks(block) && original.MoveNext()) { yield return original.Current; } } finally { (original as IDisposable)?.Dispose(); } }
}
internal static class SignalInterferenceVisual {
    internal static readonly Color Blue = new Color(0.1f, 0.5f, 1f, 1f);
    private static GameObject template;
    internal static void Attach(GameObject root, float radius) {
        // The template is built once and shared by every field. It sits under an inactive holder
        // kept by DontDestroyOnLoad, so it survives scene loads and never runs itself.
        if (template == null) {
            // Walks from the card through CharacterStatModifiers.AddObjectToPlayer and
            // SpawnObjects to the first spawned object. Any null along the way leaves the template
            // unset.
            var staticField = VanillaEffectVisuals.FindCard("Static field");
            var stats = staticField != null ? staticField.GetComponent<CharacterStatModifiers>() : null;
            var source = stats != null ? stats.AddObjectToPlayer : null;
            var spawner = source != null ? source.GetComponent<SpawnObjects>() : null;
            if (spawner != null && spawner.objectToSpawn != null && spawner.objectToSpawn.Length > 0) {
                var holder = new GameObject("Signal Interference Visual Template"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
                template = UnityEngine.Object.Instantiate(spawner.objectToSpawn[0], holder.transform);
                // Strips every behaviour except LineEffect, and every collider, so the copy only
                // draws. DestroyImmediate removes them before the template is instantiated later
                // in this same call.
                foreach (var behaviour in template.GetComponentsInChildren<MonoBehaviour>(true)) { if (!(behaviour is LineEffect)) { UnityEngine.Object.DestroyImmediate(behaviour); } }
                foreach (var collider in template.GetComponentsInChildren<Collider2D>(true)) { UnityEngine.Object.DestroyImmediate(collider); }
                // A constant radius curve keeps the ring at a fixed size instead of animating it.
                foreach (var line in template.GetComponentsInChildren<LineEffect>(true)) { line.loop = true; line.useColorOverTime = true; line.radiusOverTime = AnimationCurve.Constant(0f, 1f, 1f); }
                VanillaEffectVisuals.Tint(template, Blue);
            }
        }
        // The clone is scaled by radius / 3, so a radius of 6 gives a local scale of 2.
        if (template != null) { var visual = UnityEngine.Object.Instantiate(template, root.transform); visual.transform.localPosition = Vector3.zero; visual.transform.localScale = Vector3.one * (radius / 3f); visual.SetActive(true); return; }
        // While the template stays unset, this error is logged on every spawned field.
        Debug.LogError("[Lost Cards] Signal Interference: Static field visual unavailable.");
        var ring = root.AddComponent<LineRenderer>(); ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 64; ring.widthMultiplier = 0.08f; ring.startColor = ring.endColor = Blue;
        // Each ring gets its own material, and SignalVisualMaterial destroys that material
        // together with the root.
        var material = new Material(Shader.Find("Sprites/Default")); ring.sharedMaterial = material; root.AddComponent<SignalVisualMaterial>().Material = material;
        // Places 64 points evenly around a circle in local space. Index 16 gives the angle π/2,
        // which lands at (0, radius).
        for (int index = 0; index < 64; index++) { float angle = index * Mathf.PI * 2f / 64f; ring.SetPosition(index, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius); }
    }
}
/// <summary>
/// Owns one fallback ring's material and destroys it when the object goes away.
/// </summary>
public sealed class SignalVisualMaterial : MonoBehaviour { internal Material Material; private void OnDestroy() { if (Material != null) { UnityEngine.Object.Destroy(Material); } } }
internal static class SignalInterferenceArt {
    private static GameObject cached;
    internal static GameObject GetArt() {
        // Every call after the first returns the same template, which lives under an inactive
        // DontDestroyOnLoad holder.
        if (cached != null) { return cached; }
        var holder = new GameObject("Signal Interference Art Template"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
        cached = new GameObject("Signal Interference Art", typeof(RectTransform), typeof(SignalInterferenceGraphic));
        cached.transform.SetParent(holder.transform, false); ((RectTransform)cached.transform).sizeDelta = new Vector2(300f, 300f); cached.GetComponent<SignalInterferenceGraphic>().raycastTarget = false; return cached;
    }
}
public sealed class SignalInterferenceGraphic : UnityEngine.UI.MaskableGraphic {
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh) {
        mesh.Clear();
        Segment(mesh, new Vector2(0f, -95f), new Vector2(0f, 30f), 12f);
        Segment(mesh, new Vector2(-40f, -95f), new Vector2(40f, -95f), 12f);
        // Draws three arcs on each side, centred at (0, 30), with radii 35, 70 and 105. Each arc
        // spans -0.9 to 0.9 radians in 18 steps of 0.1, and side = -1 mirrors x to the left.
        for (int side = -1; side <= 1; side += 2) { for (int radiusIndex = 1; radiusIndex <= 3; radiusIndex++) { for (int index = 0; index < 18; index++) { float start = -0.9f + index * 0.1f; float end = start + 0.1f; float radius = radiusIndex * 35f; Segment(mesh, new Vector2(side * Mathf.Cos(start) * radius, 30f + Mathf.Sin(start) * radius), new Vector2(side * Mathf.Cos(end) * radius, 30f + Mathf.Sin(end) * radius), 5f); } } }
    }
    private static void Segment(UnityEngine.UI.VertexHelper mesh, Vector2 start, Vector2 end, float width) {
        // The normal is perpendicular to the segment and scaled to half its width. The current
        // vertex count is read before adding the four corners so both triangles index this quad.
        var normal = new Vector2(-(end-start).normalized.y, (end-start).normalized.x) * width * 0.5f; int index = mesh.currentVertCount;
        foreach (var point in new[] { start + normal, start - normal, end - normal, end + normal }) { mesh.AddVert(point, SignalInterferenceVisual.Blue, Vector2.zero); }
        mesh.AddTriangle(index, index + 1, index + 2); mesh.AddTriangle(index, index + 2, index + 3);
    }
}
