// Stand-in for the game's own player types (Player, CharacterData, HealthHandler, movement, input, managers). Not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Sonigon;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;

    // Duplicate's patch skips this for its clones, so they never register.
    private void Start()
    {
        PlayerManager.instance.RegisterPlayer(this);
        SetColors();
    }

    /// <summary>
    /// An empty body in this stub, so registering a player changes none of its colours, unlike the
    /// game's own player, which paints its renderers in its team's colours here.
    /// </summary>
    public void SetColors()
    {
    }

    /// <summary>
    /// Stand-in helper: base values again through Gun, GunAmmo, Block and CharacterStatModifiers
    /// ResetStats (the last also restores max health, health keeping its share of it, jumps). Cards stay held.
    /// </summary>
    public void ResetStats()
    {
        Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
        if (gun != null)
        {
            gun.ResetStats();
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>(true);
            if (ammo != null) ammo.ResetStats();
        }
        if (data.block != null) data.block.ResetStats();
        if (data.stats != null) data.stats.ResetStats();
        Gravity gravity = GetComponent<Gravity>();
        if (gravity != null) gravity.gravityForce = Gravity.BaseForce;
    }
}

public class CharacterData : MonoBehaviour
{
    public const float BaseHealth = 100f;
    public const int BaseJumps = 1;

    public PhotonView view;
    public float maxHealth = BaseHealth;
    public float health = BaseHealth;
    public Player player;
    public int jumps = BaseJumps;
    public int currentJumps = BaseJumps;
    public Action<float, Vector3, Vector3, Transform> TouchGroundAction;   // (airTime, point, normal, ground) on landing
    public HealthHandler healthHandler;
    public bool isGrounded;
    public bool isWallGrab;
    public bool dead;
    public bool isPlaying = true;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public Player master;
    public GeneralInput input;
    public PlayerVelocity playerVel;
    public WeaponHandler weaponHandler;
    public CharacterStatModifiers stats;
    public PlayerMovement movement;
    public PlayerJump jump;
    public Block block;
    public Vector3 aimDirection = new Vector3(1f, 0f, 0f);
    public bool isStunned;
    public bool isSilenced;
    public float sinceGrounded;   // seconds in the air
}

/// <summary>
/// There are no members in this stub, unlike the game's own base class, which declares the damage
/// calls (CallTakeDamage and its kin) that HealthHandler overrides. Here HealthHandler's damage
/// methods belong to HealthHandler alone and cannot be reached through a Damagable reference.
/// </summary>
public abstract class Damagable : MonoBehaviour
{
}

public class HealthHandler : Damagable
{
    public const float RespawnDelay = 0.5f;

    public float regeneration;
    public Action reviveAction;
    public bool isRespawning;
    public SoundEvent soundBounce = new SoundEvent("Bounce");
    public bool DestroyOnDeath;

    private CharacterData data;
    private Coroutine respawn;

    private CharacterData Data
    {
        get { return data != null ? data : (data = GetComponent<CharacterData>()); }
    }

    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        DoDamage(damage, position, Color.red, damagingWeapon, damagingPlayer, false, lethal, false);
    }

    /// <summary>
    /// The amount is damage.magnitude. Health never drops below 0; at 0 and lethal the death goes out
    /// through the PhotonView: RPCA_Die_Phoenix while respawns remain, else RPCA_Die.
    /// </summary>
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon, Player damagingPlayer, bool healthRemoval, bool lethal, bool ignoreBlock)
    {
        CharacterData d = Data;
        if (d == null || d.dead || !d.isPlaying || isRespawning) return;
        if (!healthRemoval && !ignoreBlock && d.block != null && d.block.IsBlocking()) return;
        float amount = damage.magnitude;
        if (amount <= 0f) return;
        d.health = Mathf.Max(0f, d.health - amount);
        Debug.Log("[Game] " + gameObject.name + " took " + Fmt(amount) + " damage"
            + (damagingPlayer != null ? " from Player " + damagingPlayer.playerID : "") + " (" + Fmt(d.health) + "/" + Fmt(d.maxHealth) + ")");
        if (d.health > 0f || !lethal) return;
        string method = d.stats != null && d.stats.remainingRespawns > 0 ? "RPCA_Die_Phoenix" : "RPCA_Die";
        if (d.view != null) d.view.RPC(method, RpcTarget.All, damage);
        else if (method == "RPCA_Die") RPCA_Die(damage);
        else RPCA_Die_Phoenix(damage);
    }

    /// <summary>Final death: out of play (object deactivated, or destroyed with DestroyOnDeath).</summary>
    public void RPCA_Die(Vector2 deathDirection)
    {
        CharacterData d = Data;
        if (d.dead) return;
        d.dead = true;
        d.isPlaying = false;
        d.health = 0f;
        Debug.Log("[Game] " + gameObject.name + " died");
        gameObject.SetActive(false);
        if (DestroyOnDeath) Destroy(gameObject);
    }

    /// <summary>Spends one extra life: dead and respawning for RespawnDelay seconds, then revived.</summary>
    public void RPCA_Die_Phoenix(Vector2 deathDirection)
    {
        CharacterData d = Data;
        if (d.dead || isRespawning) return;
        if (d.stats != null) d.stats.remainingRespawns--;
        d.dead = true;
        d.health = 0f;
        isRespawning = true;
        Debug.Log("[Game] " + gameObject.name + " lost a life (" + (d.stats != null ? d.stats.remainingRespawns : 0) + " left)");
        if (respawn != null) StopCoroutine(respawn);
        respawn = StartCoroutine(RespawnLater());
    }

    private IEnumerator RespawnLater()
    {
        yield return new WaitForSeconds(RespawnDelay);
        respawn = null;
        Revive(false);
    }

    /// <summary>
    /// Back in play at full health, then reviveAction. A full revive (a new round) also refills
    /// remainingRespawns from respawns.
    /// </summary>
    public void Revive(bool isFullRevive = true)
    {
        CharacterData d = Data;
        if (respawn != null)
        {
            StopCoroutine(respawn);
            respawn = null;
        }
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        if (d.dead || isRespawning) Debug.Log("[Game] " + gameObject.name + " revived");
        d.dead = false;
        d.isPlaying = true;
        isRespawning = false;
        d.health = d.maxHealth;
        d.currentJumps = d.jumps;
        if (isFullRevive && d.stats != null) d.stats.remainingRespawns = d.stats.respawns;
        if (d.playerVel != null) d.playerVel.velocity = Vector2.zero;
        reviveAction?.Invoke();
    }

    private static string Fmt(float value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>On the player root (base values) and on card objects (neutral: multipliers 1, additions 0).</summary>
public class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f;            // multiplier
    public float jump = 1f;                     // multiplier
    public float lifeSteal;
    public float secondsToTakeDamageOver;       // kept; the stand-in deals damage at once
    public int respawns;                        // extra lives per round
    public int numberOfJumps;                   // extra jumps (added to data.jumps)
    public int remainingRespawns;
    public GameObject AddObjectToPlayer;

    public void ResetStats()
    {
        movementSpeed = 1f;
        jump = 1f;
        lifeSteal = 0f;
        secondsToTakeDamageOver = 0f;
        respawns = 0;
        numberOfJumps = 0;
        remainingRespawns = 0;
        CharacterData data = GetComponent<CharacterData>();
        if (data == null) return;
        float fraction = data.maxHealth > 0f ? data.health / data.maxHealth : 1f;   // health keeps its share of max health
        data.maxHealth = CharacterData.BaseHealth;
        data.health = data.maxHealth * fraction;
        data.jumps = CharacterData.BaseJumps;
        data.currentJumps = Mathf.Min(data.currentJumps, data.jumps);
    }
}

public class Gravity : MonoBehaviour
{
    public const float BaseForce = 20f;
    public float gravityForce = BaseForce;      // units/s² downward
}

public class Holding : MonoBehaviour
{
    public Component holdable;                  // the held gun
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

public class PlayerAPI : MonoBehaviour
{
}

/// <summary>Nothing reads a device here: whoever drives the player writes these.</summary>
public class GeneralInput : MonoBehaviour
{
    public bool controlledElseWhere;
    public Vector3 direction;
    public bool shootWasPressed;
    public bool shootIsPressed;
    public bool shootWasReleased;
    public bool jumpWasPressed;
    public bool jumpIsPressed;
    public bool shieldWasPressed;
    public Vector3 aimDirection = new Vector3(1f, 0f, 0f);
    public Vector3 lastAimDirection = new Vector3(1f, 0f, 0f);
}

public class PlayerVelocity : MonoBehaviour
{
    public bool simulated = true;
    public float mass = 100f;
    public Vector2 velocity;
}

public class PlayerJump : MonoBehaviour
{
    public float upForce = 15f;                 // jump speed (units/s) × stats.jump
}

/// <summary>
/// The player's own frame: input (move, jump, shoot, block), gravity, collisions with the arena,
/// landing. A dead or out-of-play player does nothing.
/// </summary>
public class PlayerMovement : MonoBehaviour
{
    public const float Radius = 0.5f;
    public float speed = 10f;                   // run speed (units/s) × stats.movementSpeed, on ground and in air

    private CharacterData data;

    private void Awake()
    {
        data = GetComponent<CharacterData>();
    }

    private void Update()
    {
        if (data == null || data.dead || !data.isPlaying) return;
        GeneralInput input = data.input;
        PlayerVelocity body = data.playerVel;
        float dt = Time.deltaTime;
        bool act = input != null && !GameManager.lockInput && !data.isStunned;

        if (input != null && input.aimDirection.sqrMagnitude > 0.0001f)
        {
            data.aimDirection = input.aimDirection;
            input.lastAimDirection = input.aimDirection;
        }
        Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
        if (gun != null) PlaceGun(gun);

        if (body != null && body.simulated)
        {
            Vector2 velocity = body.velocity;
            velocity.x = act ? Mathf.Clamp(input.direction.x, -1f, 1f) * speed * data.stats.movementSpeed : 0f;
            if (act && input.jumpWasPressed && data.currentJumps > 0)
            {
                float up = data.jump != null ? data.jump.upForce : 15f;
                velocity.y = up * data.stats.jump;
                data.currentJumps--;
                data.isGrounded = false;
            }
            Gravity gravity = GetComponent<Gravity>();
            velocity.y -= (gravity != null ? gravity.gravityForce : Gravity.BaseForce) * dt;
            body.velocity = velocity;
            Move(body, dt);
        }

        if (act)
        {
            if ((input.shootWasPressed || input.shootIsPressed) && gun != null && !data.isSilenced) gun.Attack();
            if (input.shieldWasPressed && data.block != null) data.block.TryBlock();
        }
        if (input != null) input.shootWasPressed = input.shootWasReleased = input.jumpWasPressed = input.shieldWasPressed = false;
    }

    private void PlaceGun(Gun gun)
    {
        if (gun.transform == transform) return;
        Vector3 aim = data.aimDirection;
        aim.z = 0f;
        if (aim.sqrMagnitude < 0.0001f) aim = new Vector3(1f, 0f, 0f);
        aim = aim.normalized;
        gun.transform.position = transform.position + aim * 0.5f;
        gun.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg);
    }

    // Moves in steps short enough not to pass through a surface, pushing out of the arena's boxes.
    private void Move(PlayerVelocity body, float dt)
    {
        float radius = Radius * Mathf.Abs(transform.lossyScale.x);
        if (radius <= 0f) radius = Radius;
        Vector2 position = transform.position;
        Vector2 travel = body.velocity * dt;
        int steps = Mathf.Max(1, Mathf.CeilToInt(travel.magnitude / (radius * 0.5f)));
        bool grounded = false, wall = false;
        Vector2 groundPoint = Vector2.zero, groundNormal = Vector2.zero;
        Transform ground = null;
        for (int step = 0; step < steps; step++)
        {
            position += travel / steps;
            foreach (BoxCollider2D box in GameFlow.Surfaces)
            {
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                Vector2 point, normal;
                float depth;
                if (!GameFlow.CircleBox(position, radius, box, out point, out normal, out depth)) continue;
                position += normal * depth;
                float into = Vector2.Dot(body.velocity, normal);
                if (into < 0f) body.velocity -= normal * into;
                if (normal.y > 0.5f)
                {
                    grounded = true;
                    groundPoint = point;
                    groundNormal = normal;
                    ground = box.transform;
                }
                else if (Mathf.Abs(normal.x) > 0.5f) wall = true;
            }
        }
        transform.position = new Vector3(position.x, position.y, transform.position.z);

        bool wasGrounded = data.isGrounded;
        data.isGrounded = grounded;
        data.isWallGrab = wall && !grounded;
        if (grounded)
        {
            float airTime = data.sinceGrounded;
            data.sinceGrounded = 0f;
            data.currentJumps = data.jumps;
            if (!wasGrounded) data.TouchGroundAction?.Invoke(airTime, groundPoint, groundNormal, ground);
        }
        else data.sinceGrounded += dt;
    }
}

public class CanSeeInfo
{
    public bool canSee;
}

/// <summary>
/// In this stub this is a plain class whose static instance is created when the class is first
/// used. The game's own manager is a MonoBehaviour that lives in the scene.
/// </summary>
public class PlayerManager
{
    public static PlayerManager instance = new PlayerManager();

    public List<Player> players = new List<Player>();

    public void RegisterPlayer(Player player)
    {
        players.RemoveAll(p => p == null);
        if (player != null && !players.Contains(player)) players.Add(player);
    }

    /// <summary>canSee: no arena surface (floor, wall) between the point and the target's centre.</summary>
    public CanSeeInfo CanSeePlayer(Vector2 from, Player target)
    {
        var info = new CanSeeInfo();
        if (target == null) return info;
        info.canSee = !GameFlow.Linecast(from, target.transform.position);
        return info;
    }
}

public class PlayerAssigner
{
    public static PlayerAssigner instance = new PlayerAssigner();

    public GameObject playerPrefab;             // an asset, made by GameFlow.NewGame
}

public class GameManager
{
    public static bool lockInput;
}

public static class TimeHandler
{
    public static float deltaTime
    {
        get { return Time.deltaTime; }
    }
}
