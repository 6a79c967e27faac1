/*
 * Spawns a temporary 64-point LineRenderer circle that grows from zero to the given radius over
 * 0.3 s while its alpha fades, then destroys itself along with the material it created.
 */
using UnityEngine;

/// <summary>Short expanding ring used by multiple bundled card effects.</summary>
public class CombatPulseVisual : MonoBehaviour
{
    LineRenderer ring;
    Material material;
    Color color;
    float radius, age;

    internal static void Spawn(Vector3 position, float radius, Color color)
    {
        // Awake has already run inside AddComponent, so radius and colour are set before the first
        // Update reads them.
        var visual = new GameObject("Card Shockwave") { transform = { position = position } }
            .AddComponent<CombatPulseVisual>();
        visual.radius = radius;
        visual.color = color;
    }

    void Awake()
    {
        ring = gameObject.AddComponent<LineRenderer>();
        ring.useWorldSpace = false;
        ring.loop = true;
        ring.positionCount = 64;
        ring.widthMultiplier = .12f;
        ring.sortingOrder = 20;
        var shader = Shader.Find("Sprites/Default");
        if (shader != null) { material = new Material(shader); ring.sharedMaterial = material; }
        // This two-second timer removes the object even when no game time passes.
        Destroy(gameObject, 2f);
    }

    void Update()
    {
        age += TimeHandler.deltaTime;
        // Example: at age .15 s, progress is .5, so alpha is halved and the circle is at half of
        // its radius.
        float progress = Mathf.Clamp01(age / .3f);
        var c = color;
        c.a *= 1f - progress;
        ring.startColor = ring.endColor = c;
        for (int i = 0; i < ring.positionCount; ++i)
        {
            float a = i * 2f * Mathf.PI / ring.positionCount;
            ring.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius * progress);
        }
        if (progress >= 1f) Destroy(gameObject);
    }

    void OnDestroy() { if (material != null) Destroy(material); }
}
