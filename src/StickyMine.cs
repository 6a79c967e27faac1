/*
 * Sticks a mine to a wall that fires its set number of explosions at even steps over three seconds
 * and then removes itself. Place parents it to the wall so it follows that wall.
 */
using UnityEngine;

public class StickyMine : MonoBehaviour
{
    private const float Duration = 3f;
    private Player owner;
    private Vector3 localExplosionPosition;
    private float damage;
    private float elapsed;
    private int explosionCount;
    private int explosionsTriggered;

    public static void Place(Player owner, Transform wall, Vector3 point, Vector3 normal, float damage, int explosionCount)
    {
        GameObject mine = StickyMineVisual.Create(wall, point, normal);
        if (mine == null)
        {
            mine = new GameObject("Sticky Mine");
            mine.transform.position = point;
            mine.transform.SetParent(wall, true);
        }
        StickyMine bomb = mine.AddComponent<StickyMine>();
        bomb.owner = owner;
        bomb.damage = Mathf.Max(0f, damage);
        bomb.explosionCount = Mathf.Max(1, explosionCount);
        // Offsets the point 0.05 along the normal and stores it in local space, so explosions
        // track a moving wall.
        bomb.localExplosionPosition = mine.transform.InverseTransformPoint(point + normal * 0.05f);
    }

    private void LateUpdate()
    {
        // The mine is removed without exploding once its owner is gone or dead.
        if (owner == null || owner.data.dead)
        {
            Destroy(gameObject);
            return;
        }
        elapsed += Time.deltaTime;
        // With a count of 3, explosions fire at 1, 2 and 3 seconds. The while loop fires several
        // at once if a long frame skips past more than one step.
        while (explosionsTriggered < explosionCount && elapsed >= Duration * (explosionsTriggered + 1) / explosionCount)
        {
            explosionsTriggered++;
            StickyExplosion.Spawn(owner, transform.TransformPoint(localExplosionPosition), damage);
        }
        if (elapsed >= Duration)
        {
            Destroy(gameObject);
        }
    }
}
