/*
 * Turns a bullet into a wall mine. On its first hit against something that is neither a player nor
 * another projectile, it passes the hit point and normal to StickyMine.Place and then destroys the
 * bullet. Awake strips spawn entries that contain a Thruster and sets how many explosions the mine
 * gets, based on the owner's TestCard copies.
 */
using System;
using UnityEngine;

/// <summary>Projectile hit effect that may place a thruster wall mine.</summary>
public class StickyProjectile : RayHitEffect
{
    private bool minePlaced;
    private Player owner;
    private int explosionCount = 2;

    private void Awake()
    {
        priority = int.MaxValue - 1;

        var projectileHit = GetComponent<ProjectileHit>();
        owner = projectileHit.ownPlayer;
        if (projectileHit.objectsToSpawn != null)
        {
            // Keeps null entries and entries without a Thruster anywhere in their children,
            // inactive ones included. Every other entry is dropped from the spawn list.
            projectileHit.objectsToSpawn = Array.FindAll(projectileHit.objectsToSpawn,
                entry => entry == null || entry.effect == null || entry.effect.GetComponentInChildren<Thruster>(true) == null);
        }

        if (owner != null)
        {
            int copies = owner.data.currentCards.FindAll(card => card != null && card.GetComponent<TestCard>() != null).Count;
            // Two explosions per copy, with at least two: 0 or 1 copies give 2, and 3 copies give
            // 6.
            explosionCount = 2 * Mathf.Max(1, copies);
        }
    }

    public override HasToReturn DoHitEffect(HitInfo hit)
    {
        if (minePlaced)
        {
            return HasToReturn.doNotReturn;
        }

        // With no owner, or when a player or a projectile is hit, the normal hit carries on and no
        // mine is placed.
        if (owner == null || hit.transform == null ||
            hit.transform.GetComponentInParent<Player>() != null ||
            hit.transform.GetComponentInParent<ProjectileHit>() != null)
        {
            return HasToReturn.canContinue;
        }

        // The flag is set before placing, so any later hit call on this bullet returns at once.
        minePlaced = true;
        StickyMine.Place(owner, hit.transform, hit.point, hit.normal,
            GetComponent<ProjectileHit>().damage, explosionCount);
        // Destroy only takes effect at the end of the frame, so the bullet is deactivated right
        // away.
        gameObject.SetActive(false);
        Destroy(gameObject);
        return HasToReturn.doNotReturn;
    }
}
