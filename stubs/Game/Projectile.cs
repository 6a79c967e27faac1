// Stand-in for the game's own projectile and explosion types (MoveTransform, ProjectileHit, Explosion, ...). Not the real game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum HasToReturn
{
    canContinue,
    doNotReturn
}

public class HitInfo
{
    public Transform transform;
    public Vector2 point;
    public Vector2 normal;
}

public abstract class RayHitEffect : MonoBehaviour
{
    public int priority;   // higher runs first

    public abstract HasToReturn DoHitEffect(HitInfo hit);
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public Vector3 localForce;       // launch velocity (world units/s), added to velocity when the projectile starts
    public float gravity = 2f;       // units/s² downward
    public float simulationSpeed = 1f;

    private void Start()
    {
        velocity += localForce;
    }

    // DistortionAuraMovementPatch needs exactly two `ldfld simulationSpeed` here.
    private void Update()
    {
        float dt = Time.deltaTime;
        velocity += new Vector3(0f, -gravity * dt * simulationSpeed, 0f);
        transform.position += velocity * (dt * simulationSpeed);
    }
}

public class RayCastTrail : MonoBehaviour
{
    public void WasBlocked()
    {
    }
}

public class SpawnedAttack : MonoBehaviour
{
    public static readonly Color DefaultColor = new Color(1f, 0.85f, 0.3f, 1f);

    public Player spawner;
    public Color color = DefaultColor;

    public bool IsMine()
    {
        if (spawner == null) return false;
        if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return true;
        return spawner.data != null && spawner.data.view != null && spawner.data.view.IsMine;
    }

    public void SetColor(Color value)
    {
        color = value;
    }
}

/// <summary>
/// Tests, after MoveTransform moved it, the path since the last frame against colliders: players (not
/// those in playersHit, not dead, not IgnoreCollision pairs with this bullet's colliders) and anything else
/// (walls, floor). Other projectiles are not hit. Any hit: RayHitEffects, then a player blocks or takes
/// the damage, then the objectsToSpawn effects go off at the point (an unblocked player hit too).
/// </summary>
public class ProjectileHit : MonoBehaviour
{
    public const float Lifetime = 5f;
    public const float MaxDistance = 200f;
    public const float EffectLifetime = 3f;

    public float damage;
    public Player ownPlayer;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public float sinceReflect = float.MaxValue;
    public int reflects;
    public List<HealthHandler> playersHit = new List<HealthHandler>();

    private Vector3 lastPosition;
    private float age;
    private Collider2D[] ownColliders = new Collider2D[0];

    public void RemoveOwnPlayerFromPlayersHit()
    {
        if (ownPlayer != null && ownPlayer.data != null) playersHit.Remove(ownPlayer.data.healthHandler);
    }

    public void AddPlayerToHeld(HealthHandler health)
    {
        if (health != null && !playersHit.Contains(health)) playersHit.Add(health);
    }

    private void Start()
    {
        lastPosition = transform.position;
        ownColliders = GetComponentsInChildren<Collider2D>();
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        age += dt;
        sinceReflect += dt;
        Vector3 now = transform.position;
        if (age > Lifetime || ((Vector2)now).sqrMagnitude > MaxDistance * MaxDistance)
        {
            Remove();
            return;
        }
        Vector3 from = lastPosition;
        lastPosition = now;
        if ((now - from).sqrMagnitude < 1e-10f) return;
        Collider2D collider;
        Vector2 point, normal;
        if (Physics2D.Linecast(from, now, CanHit, out collider, out point, out normal))
            Hit(collider, point, normal, ((Vector2)(now - from)).normalized);
    }

    private bool CanHit(Collider2D collider)
    {
        if (collider == null || collider.GetComponentInParent<ProjectileHit>() != null) return false;
        foreach (Collider2D own in ownColliders)
            if (own != null && Physics2D.GetIgnoreCollision(own, collider)) return false;
        Player player = collider.GetComponentInParent<Player>();
        if (player == null) return true;
        return player.data != null && !player.data.dead && !playersHit.Contains(player.data.healthHandler);
    }

    private void Hit(Collider2D collider, Vector2 point, Vector2 normal, Vector2 direction)
    {
        // Hit effects first (highest priority first); doNotReturn means an effect took the bullet over:
        // the later effects are skipped, the objectsToSpawn still go off at the point.
        var info = new HitInfo { transform = collider.transform, point = point, normal = normal };
        RayHitEffect[] effects = GetComponents<RayHitEffect>();
        Array.Sort(effects, (a, b) => b.priority.CompareTo(a.priority));
        foreach (RayHitEffect effect in effects)
            if (effect != null && effect.enabled && effect.DoHitEffect(info) == HasToReturn.doNotReturn)
            {
                SpawnEffects(point, normal);
                Remove();
                return;
            }

        Player target = collider.GetComponentInParent<Player>();
        if (target != null)
        {
            HealthHandler health = target.data.healthHandler;
            AddPlayerToHeld(health);
            Block block = target.data.block;
            if (block != null && block.TryBlockMe(gameObject, direction, point))
            {
                RayCastTrail trail = GetComponent<RayCastTrail>();
                if (trail != null) trail.WasBlocked();
                Remove();
                return;
            }
            health.CallTakeDamage(direction * damage, point, gameObject, ownPlayer, true);
            SpawnEffects(point, normal);
            Remove();
            return;
        }

        SpawnEffects(point, normal);
        MoveTransform move = GetComponent<MoveTransform>();
        if (reflects > 0 && move != null)
        {
            reflects--;
            sinceReflect = 0f;
            Vector3 n = new Vector3(normal.x, normal.y, 0f);
            float along = move.velocity.x * n.x + move.velocity.y * n.y;
            move.velocity = move.velocity - n * (2f * along);
            transform.position = new Vector3(point.x, point.y, 0f) + n * 0.05f;
            lastPosition = transform.position;
            return;
        }
        Remove();
    }

    /// <summary>Each objectsToSpawn effect at the point, credited to ownPlayer (an Explosion in it goes off on Start).</summary>
    private void SpawnEffects(Vector2 point, Vector2 normal)
    {
        if (objectsToSpawn == null) return;
        foreach (ObjectsToSpawn entry in objectsToSpawn)
        {
            if (entry == null || entry.effect == null) continue;
            GameObject effect = Instantiate(entry.effect);
            effect.transform.position = new Vector3(point.x + normal.x * 0.05f, point.y + normal.y * 0.05f, 0f);
            SpawnedAttack attack = effect.GetComponent<SpawnedAttack>();
            if (attack == null) attack = effect.AddComponent<SpawnedAttack>();
            attack.spawner = ownPlayer;
            Destroy(effect, EffectLifetime);
        }
    }

    private void Remove()
    {
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}

/// <summary>
/// When auto, explodes on Start: every live player (clones too) within range (× |lossyScale.x| when
/// scaleRadius) → DealDamageAction, then, unless that player is blocking, damage (× scale when scaleDmg)
/// away from the centre, credited to the SpawnedAttack.spawner in its parents. The spawner is hit too.
/// </summary>
public class Explosion : MonoBehaviour
{
    public bool auto = true;
    public float damage = 30f;
    public float range = 2f;
    public float force = 2000f;
    public bool scaleRadius = true;
    public bool scaleDmg = true;
    public bool staticRangeMultiplier;
    public Action<Damagable> DealDamageAction;

    private void Start()
    {
        if (auto) Explode();
    }

    public void Explode()
    {
        SpawnedAttack attack = GetComponentInParent<SpawnedAttack>();
        Player spawner = attack != null ? attack.spawner : null;
        float scale = Math.Abs(transform.lossyScale.x);
        float radius = range * (scaleRadius ? scale : 1f);
        float amount = damage * (scaleDmg ? scale : 1f);
        Vector2 center = transform.position;
        foreach (Player player in FindObjectsOfType<Player>())
        {
            if (player == null || player.data == null || player.data.dead) continue;
            Vector2 delta = (Vector2)player.transform.position - center;
            if (delta.sqrMagnitude > radius * radius) continue;
            HealthHandler health = player.data.healthHandler;
            DealDamageAction?.Invoke(health);
            if (player.data.block != null && player.data.block.IsBlocking()) continue;
            Vector2 direction = delta.sqrMagnitude < 0.0001f ? new Vector2(0f, 1f) : delta.normalized;
            health.CallTakeDamage(direction * amount, center, gameObject, spawner, true);
        }
    }
}
