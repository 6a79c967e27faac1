/*
 * Creates a timed burning patch on the ground that sets fire to enemies inside a circle, with a
 * rising particle effect. Spawn builds the GameObject, copies in the settings, hooks Clear to the
 * owner's revive action and configures the particles with a material the area owns. Each frame,
 * Update counts down the remaining time. The area removes itself when time runs out, the owner
 * dies or the owner no longer holds a Fireball card. Only an area created with authority applies
 * burns, and it checks them against the burned set supplied by the caller. OnDestroy undoes the
 * revive subscription and destroys the material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class FireballArea : MonoBehaviour
{
    private Player owner;
    private float radius;
    private float damage;
    private bool authority;
    /// <summary>
    /// Caller-owned set: a target added here is skipped by this area and by anything else holding
    /// the same set, so each player is burned at most once through it.
    /// </summary>
    private HashSet<Player> burned;
    private Material material;
    /// <summary>
    /// Seconds left, reduced by TimeHandler.deltaTime in every Update.
    /// </summary>
    private float remaining = Fireball.BurnDuration;

    internal static void Spawn(Player owner, Vector3 position, float radius, float damage, bool authority, HashSet<Player> burned)
    {
        GameObject areaObject = new GameObject("Fireball Burning Area");
        areaObject.transform.position = position;
        FireballArea area = areaObject.AddComponent<FireballArea>();
        area.owner = owner;
        area.radius = radius;
        area.damage = damage;
        area.authority = authority;
        area.burned = burned;
        // Reviving the owner ends the area early; OnDestroy removes this handler again so the
        // owner keeps no reference to a destroyed area.
        owner.data.healthHandler.reviveAction += area.Clear;

        ParticleSystem particles = areaObject.AddComponent<ParticleSystem>();
        // A newly added system may already be playing; stopping and clearing it first means the
        // settings below apply from the first particle that Play emits.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = particles.main;
        main.startLifetime = 0.45f;
        main.startSpeed = 0f;
        main.startSize = 0.25f;
        main.startColor = Fireball.FireColor;
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 45f;

        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = 1.5f;

        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = true;
        // Each particle shrinks linearly from full size to zero over its lifetime while rising at
        // 1.5 units per second.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

        // One material per area, owned by it and destroyed in OnDestroy.
        area.material = new Material(Shader.Find("Sprites/Default"));
        particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = area.material;
        particles.Play();
    }

    private void Update()
    {
        remaining -= TimeHandler.deltaTime;
        // Checked before the authority test, so every copy of the area, with or without authority,
        // removes itself under the same conditions.
        if (remaining <= 0f || !CombatCardEffects.IsAlive(owner) || !CombatCardEffects.Has<Fireball>(owner))
        {
            Clear();
            return;
        }
        // Copies without authority only show the effect and expire; damage comes from the
        // authoritative copy alone.
        if (!authority)
        {
            return;
        }

        foreach (Collider2D hit in Physics2D.OverlapCircleAll(transform.position, radius))
        {
            Player target = hit.GetComponentInParent<Player>();
            // A target must be alive, on another team, not blocking, not yet in the burned set and
            // in line of sight from the area's centre.
            if (CombatCardEffects.IsAlive(target) && target.teamID != owner.teamID && !target.data.block.IsBlocking() && !burned.Contains(target) && PlayerManager.instance.CanSeePlayer(transform.position, target).canSee)
            {
                burned.Add(target);
                Vector2 direction = target.transform.position - transform.position;
                // A target exactly at the centre gives a zero vector, which has no direction; up
                // is used instead.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    direction = Vector2.up;
                }
                target.gameObject.AddComponent<FireballBurn>().Initialize(target, owner, damage, direction.normalized);
            }
        }
    }

    private void Clear()
    {
        // Disabling stops any further Update before Destroy takes effect at the end of the frame.
        enabled = false;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (owner != null)
        {
            owner.data.healthHandler.reviveAction -= Clear;
        }
        if (material != null)
        {
            Destroy(material);
        }
    }
}
