/*
 * A card that makes each block spawn a one-health, AI-driven copy of the player, which fights the
 * nearest enemy. DuplicateEffect listens for the owner's blocks and limits live clones to the
 * number of Duplicate cards held. On the controlling client it allocates a Photon view ID, sends
 * Spawn to the other clients and runs Spawn locally, so every client builds the clone with the
 * same ID. DuplicateClone builds a player prefab, copies the owner's stats through DuplicateStats,
 * drives the clone's input each frame and handles its extra lives. Harmony patches keep clones out
 * of Player.Start and player registration, and send their deaths into the clone's own logic.
 * Clones are despawned when the owner dies or revives, drops below the card count, or when the
 * effect is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;

public class Duplicate : CustomCard
{
    protected override string GetTitle() { return "Duplicate"; }
    protected override string GetDescription() { return "Block to spawn a fragile copy of yourself."; }
    protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
    protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    protected override GameObject GetCardArt() { return AnimatedCardArt.GetArt("Duplicate"); }
    protected override CardInfoStat[] GetStats() { return new CardInfoStat[0]; }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // A clone is never given the effect, so clones cannot spawn clones.
        if (player.GetComponent<DuplicateClone>() != null) return;
        DuplicateEffect effect = player.GetComponent<DuplicateEffect>();
        if (effect == null) effect = player.gameObject.AddComponent<DuplicateEffect>();
        // A second copy of the card only rebinds the existing effect. Extra copies count through
        // Capacity, not through extra components.
        effect.Bind(player, block);
    }

    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats) { OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats); }
    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The effect's Update removes the newest clones beyond the Duplicate cards still held.
    }
}

public sealed class DuplicateEffect : MonoBehaviour
{
    private readonly List<DuplicateClone> clones = new List<DuplicateClone>();
    private Player owner;
    private Block block;

    internal void Bind(Player player, Block source)
    {
        // Unsubscribing first keeps repeated Bind calls, from reassignment or OnEnable, from
        // doubling the handlers.
        Unsubscribe();
        owner = player;
        block = source;
        block.BlockAction += OnBlock;
        // Any revive of the owner despawns all current clones.
        owner.data.healthHandler.reviveAction += Clear;
    }

    private void Unsubscribe()
    {
        if (block != null) block.BlockAction -= OnBlock;
        if (owner != null) owner.data.healthHandler.reviveAction -= Clear;
    }

    private int Capacity()
	{
        int copies = 0;
        // Capacity equals the number of held Duplicate cards, so two cards allow two clones alive
        // at once.
        if (owner != null) foreach (CardInfo card in owner.data.currentCards) if (card != null && card.GetComponent<Duplicate>() != null) copies++;
        return copies;
    }

	private void OnBlock(BlockTrigger.BlockTriggerType trigger)
	{
		if (!CombatCardEffects.IsAlive(owner) || block == null) return;
        // In an online room only the owner's client decides on a spawn. Offline, or outside a
        // room, it runs locally.
        if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && !owner.data.view.IsMine) return;
        Prune();
        // The capacity check comes before allocation, so no view ID is used up when the limit is
        // already reached.
        if (clones.Count >= Capacity()) return;
        int viewId = PhotonNetwork.AllocateViewID(false);
		if (viewId == 0) { Debug.LogError("[Lost Cards] Duplicate: no Photon view ID available."); return; }
        // The other clients get the RPC, and the sender then calls Spawn itself. Each client
        // checks capacity again on its own.
        if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom)
            NetworkingManager.RPC(typeof(DuplicateEffect), nameof(Spawn), new RaiseEventOptions { Receivers = ReceiverGroup.Others }, owner.playerID, viewId, block.transform.position);
        Spawn(owner.playerID, viewId, block.transform.position);
    }

    [UnboundRPC]
    public static void Spawn(int ownerId, int viewId, Vector3 position)
    {
        // If a view already holds this ID, the clone exists on this client, so a repeated message
        // is ignored.
        if (PhotonView.Find(viewId) != null) return;
        Player player = PlayerManager.instance.players.Find(candidate => candidate != null && candidate.playerID == ownerId);
        if (!CombatCardEffects.IsAlive(player)) return;
        DuplicateEffect effect = player.GetComponent<DuplicateEffect>();
        if (effect == null) return;
        effect.Prune();
        if (effect.clones.Count >= effect.Capacity()) return;
        DuplicateClone clone = DuplicateClone.Spawn(player, viewId, position);
        // A failed spawn returns null and is never tracked.
        if (clone != null) effect.clones.Add(clone);
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, so despawned clones drop out here along with
    /// dead ones.
    /// </summary>
    private void Prune() { clones.RemoveAll(clone => clone == null || clone.IsDead); }

    private void Update()
	{
        if (!CombatCardEffects.IsAlive(owner)) { Clear(); return; }
        Prune();
        int capacity = Capacity();
        // The newest clones are trimmed first when the card count falls. For example, 3 clones
        // with 1 card left removes the last two that were added.
        while (clones.Count > capacity)
        {
            DuplicateClone clone = clones[clones.Count - 1];
            clones.RemoveAt(clones.Count - 1);
            clone.Despawn();
        }
    }

    internal void Clear()
    {
        foreach (DuplicateClone clone in clones) if (clone != null) clone.Despawn();
        clones.Clear();
    }

    private void OnEnable()
    {
        // This subscribes again after a disable, but only when Bind ran before.
        if (owner != null && block != null) Bind(owner, block);
    }
    private void OnDisable() { Unsubscribe(); Clear(); }
    private void OnDestroy() { Unsubscribe(); Clear(); }
}

/// <summary>
/// Update runs after scripts that keep the default execution order of 0.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class DuplicateClone : MonoBehaviour
{
    internal Player Owner;
    internal CharacterData Data;
    private float jumpTimer;
    private float chargeTimer;
    private bool ready;

    internal bool IsDead
    {
        // A clone that is dead but reviving counts as alive, so Prune keeps it during its revive.
        get { return Data == null || (Data.dead && !Data.healthHandler.isRespawning); }
    }

    internal static DuplicateClone Spawn(Player owner, int viewId, Vector3 position)
    {
        // An inactive parent keeps the prefab's Awake from running until the fields below are set.
        // The copy is also deactivated, so it stays inactive after being detached until the
        // explicit SetActive(true).
        GameObject holder = new GameObject("Duplicate Setup");
        holder.SetActive(false);
        GameObject copy = null;
        try
        {
            copy = UnityEngine.Object.Instantiate(PlayerAssigner.instance.playerPrefab, holder.transform);
            copy.SetActive(false);
            copy.name = "Duplicate of " + owner.playerID;
            DuplicateClone clone = copy.AddComponent<DuplicateClone>();
            clone.Owner = owner;
            clone.Data = copy.GetComponent<CharacterData>();
            Player player = copy.GetComponent<Player>();
            player.playerID = owner.playerID;
            player.teamID = owner.teamID;
            // Every client assigns the same view ID, which is what links the copies across the
            // network.
            copy.GetComponent<PhotonView>().ViewID = viewId;
            copy.transform.position = position + Vector3.up * 0.5f;
            // The copy is detached while keeping its world position, because the holder is
            // destroyed in finally.
            copy.transform.SetParent(null, true);
            copy.SetActive(true);
            clone.Configure();
            return clone;
        }
        catch (Exception exception)
        {
            // A partly built copy is destroyed on failure. The holder is destroyed on every path.
            if (copy != null) UnityEngine.Object.Destroy(copy);
            Debug.LogError("[Lost Cards] Duplicate spawn failed: " + exception);
            return null;
        }
        finally { UnityEngine.Object.Destroy(holder); }
    }

    private void Configure()
    {
        Data.master = Owner;
        // The clone's input is marked as controlled elsewhere and its PlayerAPI is disabled, so
        // Update below alone drives it.
        Data.input.controlledElseWhere = true;
        PlayerAPI api = GetComponent<PlayerAPI>();
        if (api != null) api.enabled = false;
        // An empty card list means the clone holds no cards at all.
        Data.currentCards = new List<CardInfo>();
        Data.isPlaying = true;
        Data.dead = false;
        Data.health = Data.maxHealth = 1f;
        Data.healthHandler.DestroyOnDeath = true;
        // These PlayerVelocity fields are not public, so they are set by reflection. mass is
        // copied from the owner.
        AccessTools.Field(typeof(PlayerVelocity), "simulated").SetValue(Data.playerVel, true);
        FieldInfo mass = AccessTools.Field(typeof(PlayerVelocity), "mass");
        mass.SetValue(Data.playerVel, mass.GetValue(Owner.data.playerVel));
        transform.localScale = Owner.transform.localScale;
        DuplicateStats.Copy(Owner, Data.player);
        Gun gun = Data.weaponHandler.gun;
        // Shots are credited to the owner. Start sets this again once the clone's start-up has
        // run.
        gun.player = Owner;
        // The marker links the gun back to its clone.
        gun.gameObject.AddComponent<DuplicateGun>().Clone = this;
        GetComponent<Player>().SetColors();
        ready = true;
    }

    private void Start() { if (ready) Data.weaponHandler.gun.player = Owner; }

    private void Update()
    {
        if (!ready) return;
        if (!CombatCardEffects.IsAlive(Owner)) { Despawn(); return; }
        if (Data.dead || !Data.isPlaying) return;
        // Health is capped at 1 every frame, so copied stats or healing cannot raise it.
        Data.health = Mathf.Min(Data.health, 1f);
        Data.maxHealth = 1f;
        // Only the controlling client writes input. The other clients keep their copy without
        // driving it.
        if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && !Data.view.IsMine) return;
        GeneralInput input = Data.input;
        // Input is cleared every frame, so no press stays held while the clone is idle or locked.
        input.direction = Vector3.zero;
        input.shootWasPressed = input.shootIsPressed = input.shootWasReleased = false;
        input.jumpWasPressed = input.jumpIsPressed = input.shieldWasPressed = false;
        if (GameManager.lockInput || Data.isStunned) return;
        Player target = null;
        float best = float.MaxValue;
        foreach (Player player in PlayerManager.instance.players)
        {
            // The target is the nearest living player who is neither the owner nor a teammate,
            // judged by squared distance.
            if (!CombatCardEffects.IsAlive(player) || player == Owner || player.teamID == Owner.teamID) continue;
            float distance = (player.transform.position - transform.position).sqrMagnitude;
            if (distance < best) { target = player; best = distance; }
        }
        if (target == null) return;
        Vector3 delta = target.transform.position - transform.position;
        bool canSee = PlayerManager.instance.CanSeePlayer(transform.position, target).canSee;
        input.aimDirection = delta.normalized;
        input.lastAimDirection = input.aimDirection;
        Data.aimDirection = input.aimDirection;
        // Movement is horizontal only and stops within 2 units: delta.x = -5 gives -1, while
        // delta.x = 1.5 gives 0.
        input.direction = new Vector3(Mathf.Abs(delta.x) > 2f ? Mathf.Sign(delta.x) : 0f, 0f, 0f);
        if (canSee && !Data.isSilenced)
        {
            input.shootWasPressed = input.shootIsPressed = true;
            if (Data.weaponHandler.gun.useCharge)
            {
                chargeTimer += TimeHandler.deltaTime;
                // A charge gun is held for 0.75 seconds and then released, and the timer resets.
                if (chargeTimer >= 0.75f) { input.shootWasPressed = input.shootIsPressed = false; input.shootWasReleased = true; chargeTimer = 0f; }
            }
        }
        else chargeTimer = 0f;
        jumpTimer -= TimeHandler.deltaTime;
        // The clone jumps at most every 0.5 seconds, only when grounded or wall-grabbing, and only
        // if the target is more than 1 unit above or out of sight.
        if (jumpTimer <= 0f && (Data.isGrounded || Data.isWallGrab) && (delta.y > 1f || !canSee)) { input.jumpWasPressed = input.jumpIsPressed = true; jumpTimer = 0.5f; }
        // The clone blocks only when the target is visible and closer than 6 units, since 36 is
        // the squared distance.
        input.shieldWasPressed = !Data.isSilenced && canSee && best < 36f;
    }

    internal void Despawn()
    {
        // The clone is marked dead before deactivation, so IsDead holds and Prune drops it.
        if (Data != null) { Data.dead = true; Data.isPlaying = false; }
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    internal void LoseLife()
    {
        // A second death during a revive is ignored. The clone spends one respawn, or despawns
        // when none are left.
        if (Data.dead || Data.healthHandler.isRespawning) return;
        if (Data.stats.remainingRespawns <= 0) { Despawn(); return; }
        Data.stats.remainingRespawns--;
        StartCoroutine(Revive());
    }

    /// <summary>
    /// The clone stays dead for one second with its colliders off. Only the colliders it turned off
    /// are turned back on, and health returns to 1.
    /// </summary>
    private IEnumerator Revive()
    {
        Data.dead = true;
        Data.healthHandler.isRespawning = true;
        Collider2D[] colliders = GetComponentsInChildren<Collider2D>();
        List<Collider2D> enabledColliders = new List<Collider2D>();
        foreach (Collider2D collider in colliders)
            if (collider.enabled) { enabledColliders.Add(collider); collider.enabled = false; }
        float remaining = 1f;
        while (remaining > 0f)
        {
            remaining -= TimeHandler.deltaTime;
            yield return null;
        }
        foreach (Collider2D collider in enabledColliders)
            if (collider != null) collider.enabled = true;
        Data.health = Data.maxHealth = 1f;
        Data.dead = false;
        Data.healthHandler.isRespawning = false;
    }
}

public sealed class DuplicateGun : MonoBehaviour { internal DuplicateClone Clone; }

internal static class DuplicateStats
{
    /// <summary>
    /// DeclaredOnly means fields inherited from base classes are not copied.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Only public, writable fields of type float, int, bool or Color are copied. The excluded
    /// names are skipped, so per-moment state such as timers and counters stays at the clone's own
    /// values.
    /// </summary>
    private static void Scalars(Component source, Component destination, params string[] excluded)
    {
        var skip = new HashSet<string>(excluded);
        // Fields are read from the source's runtime type, so the destination must be of that type
        // as well.
        foreach (FieldInfo field in source.GetType().GetFields(Fields))
        {
            Type type = field.FieldType;
            if (field.IsInitOnly || skip.Contains(field.Name)) continue;
            if (type == typeof(float) || type == typeof(int) || type == typeof(bool) || type == typeof(Color))
                field.SetValue(destination, field.GetValue(source));
        }
    }

    internal static void Copy(Player source, Player clone)
    {
        CharacterData sourceData = source.data;
        CharacterData cloneData = clone.data;
        Scalars(sourceData.stats, cloneData.stats, "health", "sinceDealtDamage");
        Scalars(sourceData.movement, cloneData.movement);
        Scalars(sourceData.jump, cloneData.jump);
        Scalars(source.GetComponent<Gravity>(), clone.GetComponent<Gravity>());
        Scalars(sourceData.block, cloneData.block, "sinceBlock", "counter", "blockedThisFrame", "blockedLastFrame", "active", "delayOtherActions", "lastStatusBlock");
        // The clone gets its own list, although the listed GameObjects are shared with the owner.
        cloneData.block.objectsToSpawn = sourceData.block.objectsToSpawn == null ? new List<GameObject>() : new List<GameObject>(sourceData.block.objectsToSpawn);
        cloneData.jumps = sourceData.jumps;
        // The clone starts with all of its jumps available.
        cloneData.currentJumps = sourceData.jumps;
        Gun sourceGun = sourceData.weaponHandler.gun;
        Gun cloneGun = cloneData.weaponHandler.gun;
        Scalars(sourceGun, cloneGun, "isReloading", "currentCharge", "attackID", "gunID", "spreadOfLastBullet");
        // Each array entry becomes a new object, so changes to the clone's entries leave the
        // owner's entries alone.
        if (sourceGun.projectiles != null) cloneGun.projectiles = CopyEntries(sourceGun.projectiles);
        if (sourceGun.objectsToSpawn != null) cloneGun.objectsToSpawn = CopyEntries(sourceGun.objectsToSpawn);
        GunAmmo sourceAmmo = sourceGun.GetComponentInChildren<GunAmmo>();
        GunAmmo cloneAmmo = cloneGun.GetComponentInChildren<GunAmmo>();
        Scalars(sourceAmmo, cloneAmmo, "currentAmmo", "reloadCounter", "freeReloadCounter", "currentRegCounter", "soundReloadInProgressPlaying");
        // The clone starts with a full magazine, whatever the owner has left.
        AccessTools.Field(typeof(GunAmmo), "currentAmmo").SetValue(cloneAmmo, sourceAmmo.maxAmmo);
        // Only handlers whose Target is null, such as static methods, are copied. Handlers bound
        // to an instance are left out.
        if (sourceGun.ShootPojectileAction != null)
            foreach (Action<GameObject> action in sourceGun.ShootPojectileAction.GetInvocationList())
                if (action.Target == null) cloneGun.ShootPojectileAction += action;
    }

    /// <summary>
    /// Each non-null entry gets a fresh T with its public declared fields copied one level deep.
    /// Null entries stay null.
    /// </summary>
    private static T[] CopyEntries<T>(T[] entries) where T : class, new()
    {
        T[] result = new T[entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i] == null) { result[i] = null; continue; }
            result[i] = new T();
            foreach (FieldInfo field in typeof(T).GetFields(Fields))
                if (!field.IsInitOnly) field.SetValue(result[i], field.GetValue(entries[i]));
        }
        return result;
    }
}

/// <summary>
/// Player.Start is skipped for clones.
/// </summary>
[HarmonyPatch(typeof(Player), "Start")]
internal static class DuplicatePlayerStartPatch { private static bool Prefix(Player __instance) { return __instance.GetComponent<DuplicateClone>() == null; } }
/// <summary>
/// PlayerManager.RegisterPlayer is skipped for clones.
/// </summary>
[HarmonyPatch(typeof(PlayerManager), "RegisterPlayer")]
internal static class DuplicateRegisterPatch { private static bool Prefix(Player __0) { return __0.GetComponent<DuplicateClone>() == null; } }
/// <summary>
/// A phoenix death of a clone runs LoseLife in place of the original method.
/// </summary>
[HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
internal static class DuplicatePhoenixPatch { private static bool Prefix(HealthHandler __instance) { DuplicateClone clone = __instance.GetComponent<DuplicateClone>(); if (clone == null) return true; clone.LoseLife(); return false; } }
[HarmonyPatch(typeof(HealthHandler), "DoDamage")]
internal static class DuplicateHealthPatch
{
    /// <summary>
    /// __0 and __6 are the first and seventh arguments of DoDamage. __0 is passed on to the death
    /// RPC.
    /// </summary>
    private static void Postfix(HealthHandler __instance, Vector2 __0, bool __6)
    {
        DuplicateClone clone = __instance.GetComponent<DuplicateClone>();
        // Dead or reviving clones are left alone, so one death is not reported twice.
        if (clone == null || clone.Data.dead || __instance.isRespawning) return;
        clone.Data.maxHealth = 1f;
        clone.Data.health = Mathf.Min(clone.Data.health, 1f);
        // A death is raised only when __6 is true and health is exactly zero.
        if (__6 && clone.Data.health == 0f)
        {
            // Only the controlling client sends the death. While respawns remain it uses the
            // phoenix path, which leads to LoseLife, and otherwise a normal death.
            if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || clone.Data.view.IsMine)
                clone.Data.view.RPC(clone.Data.stats.remainingRespawns > 0 ? "RPCA_Die_Phoenix" : "RPCA_Die", RpcTarget.All, __0);
        }
    }
}
