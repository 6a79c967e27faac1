/*
 * Adds a Coffee Break card whose CoffeeBreakEffect rewards standing still. On the owning client,
 * Update times grounded stillness, and after 1 s the charge becomes ready and is sent to other
 * clients by player id through SetReady. Every projectile the gun fires consumes the charge, and
 * only a ready charge multiplies damage and force by 1.5 and recolours the shot. Bind and Unbind
 * hook the gun's projectile event and the revive action. Update resets the charge whenever the
 * player is dead, not playing, respawning or no longer carrying the card. The ready state is shown
 * with a copy of the game's Empower visual and sound when one can be found.
 */
using Photon.Pun;
using Sonigon;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

/// <summary>Uncommon card.</summary>
public class CoffeeBreak : CustomCard
{
    protected override string GetTitle() { return "Coffee Break"; }
    protected override string GetDescription()
    {
        return "Stand still for 1 second to charge your next bullet.";
    }
    protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
    protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    protected override GameObject GetCardArt() { return AnimatedCardArt.GetArt("CoffeeBreak"); }

    protected override CardInfoStat[] GetStats()
    {
        return new[]
        {
            new CardInfoStat { positive = true, stat = "Next bullet damage", amount = "+50%" },
            new CardInfoStat { positive = false, stat = "Charge time", amount = "1 second" },
        };
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        var effect = player.GetComponent<CoffeeBreakEffect>();
        // One effect component is reused per player, so every copy of the card shares a single
        // charge.
        if (effect == null) effect = player.gameObject.AddComponent<CoffeeBreakEffect>();
        effect.Bind(player, gun);
    }

    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Reassignment rebinds exactly as a fresh add does.
        OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats);
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        var effect = player.GetComponent<CoffeeBreakEffect>();
        // The component stays on the player after unbinding; Update then returns early because
        // bound is false.
        if (effect != null) effect.Unbind();
    }
}

/// <summary>Authoritative state: owner progress, client-owned visual progress.</summary>
internal sealed class CoffeeBreakCharge
{
    internal float StillTime;
    internal bool Ready;

    /// <returns>True exactly when the charge transitions to ready.</returns>
    internal bool Tick(float delta, bool stationary)
    {
        // Returning false once Ready is set means the transition is reported only once. Any
        // non-stationary tick sets StillTime back to zero, so the second must be continuous: at 60
        // fps about 60 stationary ticks of roughly .0167 s are needed.
        if (Ready) return false;
        StillTime = stationary ? StillTime + delta : 0f;
        if (StillTime < 1f) return false;
        Ready = true;
        return true;
    }

    internal bool Consume()
    {
        // Spending always resets, whether or not the charge was ready, and the return value
        // reports if it was.
        bool wasReady = Ready;
        Reset();
        return wasReady;
    }

    internal void Reset()
    {
        StillTime = 0f;
        Ready = false;
    }
}

/// <summary>Projectile boost plus unmistakable ready state synchronized by owner id.</summary>
public class CoffeeBreakEffect : MonoBehaviour
{
    readonly CoffeeBreakCharge charge = new CoffeeBreakCharge();
    Player owner;
    Gun gun;
    Vector2 stillOrigin;
    GameObject readyVisual;
    ParticleSystem[] particles = new ParticleSystem[0];
    SoundEvent readySound;
    Color shotColor = new Color(1f, .85f, .2f, 1f);
    bool showing;
    bool bound;

    internal void Bind(Player player, Gun weapon)
    {
        // Unbinding first prevents the same handlers from being subscribed twice when Bind runs
        // again.
        Unbind();
        owner = player;
        gun = weapon;
        bound = true;
        stillOrigin = transform.position;
        gun.ShootPojectileAction += OnProjectile;
        owner.data.healthHandler.reviveAction += ResetCharge;
        PrepareVisual();
    }

    internal void Unbind()
    {
        if (gun != null) gun.ShootPojectileAction -= OnProjectile;
        if (bound && owner != null && owner.data != null)
            owner.data.healthHandler.reviveAction -= ResetCharge;
        bound = false;
        ResetCharge();
        if (readyVisual != null) Destroy(readyVisual);
        readyVisual = null;
        readySound = null;
        particles = new ParticleSystem[0];
        gun = null;
    }

    void OnDestroy() { Unbind(); }
    void OnDisable() { ResetCharge(); }

    void ResetCharge()
    {
        charge.Reset();
        stillOrigin = transform.position;
        ShowReady(false);
    }

    void Update()
    {
        if (!bound) return;
        if (owner.data.dead || !owner.data.isPlaying || owner.data.healthHandler.isRespawning || !HasCard())
        {
            ResetCharge(); return;
        }

        // Only the owning client measures the shooting stance; a remote proxy
        // must not advance or reset the real owner.
        bool ownsCurrentState = PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || owner.data.view.IsMine;
        if (ownsCurrentState)
        {
            // The origin moves only when the player is not stationary, so slow creep is measured
            // against a fixed point and cannot escape the 0.03 unit radius unnoticed.
            bool stationary = owner.data.isGrounded &&
                ((Vector2)transform.position - stillOrigin).sqrMagnitude <= .03f * .03f;
            if (!stationary) stillOrigin = transform.position;
            if (charge.Tick(TimeHandler.deltaTime, stationary))
            {
                // Offline, the flag is set directly; in a room, the RPC carries the player id so
                // that other clients' copies of this effect also show ready.
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) SetReady(owner.playerID);
                else NetworkingManager.RPC(typeof(CoffeeBreakEffect), "SetReady", owner.playerID);
            }
        }

        // Non-owning clients never call Tick, so their Ready flag comes only from SetReady and is
        // cleared by firing or by ResetCharge.
        ShowReady(charge.Ready);
    }

    [UnboundRPC]
    public static void SetReady(int playerId)
    {
        foreach (var candidate in PlayerManager.instance.players)
        {
            if (candidate == null || candidate.playerID != playerId) continue;
            var effect = candidate.GetComponent<CoffeeBreakEffect>();
            // The RPC is ignored unless the target's effect is bound, the card is held and the
            // player is alive and playing; the loop stops at the first matching id.
            if (effect != null && effect.bound && effect.HasCard() && candidate.data.isPlaying && !candidate.data.dead)
                effect.charge.Ready = true;
            break;
        }
    }

    bool HasCard()
    {
        foreach (var carried in owner.data.currentCards)
            if (carried != null && carried.GetComponent<CoffeeBreak>() != null) return true;
        return false;
    }

    void OnProjectile(GameObject projectile)
    {
        if (!bound || owner.data.dead || !owner.data.isPlaying || !HasCard()) return;
        var hit = projectile.GetComponent<ProjectileHit>();
        var move = projectile.GetComponent<MoveTransform>();
        var attack = projectile.GetComponent<SpawnedAttack>();
        if (hit == null || move == null || attack == null) return;

        // Firing always spends a ready charge; otherwise restart.
        bool boosted = charge.Consume();
        stillOrigin = transform.position;
        ShowReady(false);
        if (!boosted) return;

        // Example: a hit worth 40 damage becomes 60, and the projectile's local force grows by the
        // same factor.
        hit.damage *= 1.5f;
        move.localForce *= 1.5f;
        attack.SetColor(shotColor);
    }

    // Reuse Rounds' existing Empower artwork and sound for the ready state.
    void PrepareVisual()
    {
        // Instances outside a valid scene are the loaded Empower assets rather than live objects;
        // the first one with a child supplies the colour, the sound and the artwork to copy.
        foreach (Empower empower in
                 Resources.FindObjectsOfTypeAll<Empower>())
        {
            if (empower.gameObject.scene.IsValid()) continue;
            if (empower.transform.childCount == 0) continue;

            shotColor = empower.empowerColor;
            readySound = empower.soundEmpowerSpawn;
            readyVisual = new GameObject("Coffee Break Ready");
            readyVisual.SetActive(false);
            readyVisual.transform.SetParent(transform, false);
            GameObject art = Instantiate(empower.transform.GetChild(0).gameObject, readyVisual.transform);
            art.transform.localPosition = Vector3.zero;
            art.transform.localRotation = Quaternion.identity;
            // Behaviours are disabled before the deferred Destroy, so none of them runs for a
            // frame on the copy; only renderers and particles remain.
            foreach (var behaviour in art.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.enabled = false;
                Destroy(behaviour);
            }
            particles = readyVisual.GetComponentsInChildren<ParticleSystem>(true);
            return;
        }
        // Without Empower, shotColor keeps its default gold and there is neither a visual nor a
        // sound.
        Debug.LogWarning("[Rounds Cards] Coffee Break: Empower artwork unavailable; using gold bullet marking.");
    }

    // Follow the visual muzzle rather than smoothing it with the player body.
    void LateUpdate()
    {
        if (showing) AlignVisual();
    }
    void AlignVisual()
    {
        if (readyVisual == null || gun == null) return;
        readyVisual.transform.position = gun.transform.position;
        readyVisual.transform.rotation = gun.transform.rotation;
    }

    void ShowReady(bool value)
    {
        // Acting only on changes makes the sound play once per transition to ready.
        if (showing == value) return;
        showing = value;
        if (value && readySound != null && SoundManager.Instance != null)
            SoundManager.Instance.PlayAtPosition(readySound, SoundManager.Instance.GetTransform(), transform);
        if (readyVisual == null) return;
        if (value) AlignVisual();
        readyVisual.SetActive(value);
        foreach (var particle in particles)
            if (value) particle.Play();
            else particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
