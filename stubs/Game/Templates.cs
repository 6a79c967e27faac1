// Stand-in for the game's own asset templates (projectile prefab, vanilla cards and effects src borrows). Not the real game.
using Sonigon;
using UnityEngine;

public class Empower : MonoBehaviour
{
    public Color empowerColor = new Color(1f, 0.8f, 0.1f, 1f);
    public SoundEvent soundEmpowerSpawn;
}

public class Thruster : MonoBehaviour
{
}

public class LineEffect : MonoBehaviour
{
    public bool loop;
    public bool useColorOverTime;
    public AnimationCurve radiusOverTime = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public Gradient colorOverTime = new Gradient();
}

public class SpawnObjects : MonoBehaviour
{
    public GameObject[] objectToSpawn = new GameObject[0];
}

/// <summary>
/// The asset templates (EngineLoop.MakeAsset: out of the scene, found by Resources.FindObjectsOfTypeAll):
/// the projectile prefab, the vanilla cards "Explosive bullet", "Demonic pact" and "Static field" (never
/// offered to players), an Empower and a Thruster.
/// </summary>
internal static class GameAssets
{
    private static GameObject projectile;

    internal static GameObject Projectile
    {
        get
        {
            Create();
            return projectile;
        }
    }

    internal static void Create()
    {
        if (projectile != null) return;

        var bullet = new GameObject("Bullet");
        bullet.AddComponent<ProjectileHit>();
        bullet.AddComponent<MoveTransform>();
        bullet.AddComponent<SpawnedAttack>();
        bullet.AddComponent<Photon.Pun.PhotonView>();
        bullet.AddComponent<ProjectileInit>();
        bullet.AddComponent<RayCastTrail>();
        bullet.AddComponent<CircleCollider2D>().radius = 0.15f;
        EngineLoop.MakeAsset(bullet);
        projectile = bullet;

        // Explosive bullet: the Explosion sits in a child of the effect.
        var explosive = new GameObject("Explosive Bullet Explosion");
        explosive.AddComponent<SpawnedAttack>();
        var blast = new GameObject("Explosion");
        blast.transform.SetParent(explosive.transform, false);
        SetExplosion(blast.AddComponent<Explosion>(), 40f, 2.5f);
        EngineLoop.MakeAsset(explosive);
        MakeGunCard("Explosive bullet", explosive);

        // Demonic pact: the Explosion is on the effect root.
        var pact = new GameObject("Demonic Pact Explosion");
        pact.AddComponent<SpawnedAttack>();
        SetExplosion(pact.AddComponent<Explosion>(), 20f, 3f);
        pact.AddComponent<ParticleSystem>();
        EngineLoop.MakeAsset(pact);
        MakeGunCard("Demonic pact", pact);

        // Static field: AddObjectToPlayer → SpawnObjects → [0] holds a LineEffect (and parts src strips).
        var field = new GameObject("Static Field Effect");
        var line = field.AddComponent<LineEffect>();
        line.colorOverTime.SetKeys(
            new[] { new GradientColorKey(new Color(0.6f, 0.9f, 1f, 1f), 0f), new GradientColorKey(new Color(0.6f, 0.9f, 1f, 1f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        field.AddComponent<CircleCollider2D>().radius = 3f;
        field.AddComponent<SpawnedAttack>();
        EngineLoop.MakeAsset(field);
        var spawner = new GameObject("Static Field Spawner");
        spawner.AddComponent<SpawnObjects>().objectToSpawn = new[] { field };
        EngineLoop.MakeAsset(spawner);
        var staticCard = new GameObject("Static field");
        staticCard.AddComponent<CardInfo>().cardName = "Static field";
        staticCard.AddComponent<CharacterStatModifiers>().AddObjectToPlayer = spawner;
        EngineLoop.MakeAsset(staticCard);

        var empower = new GameObject("Empower");
        var empowerPart = empower.AddComponent<Empower>();
        empowerPart.soundEmpowerSpawn = new SoundEvent("Empower Spawn");
        var sparks = new GameObject("Empower Sparks");
        sparks.transform.SetParent(empower.transform, false);
        sparks.AddComponent<ParticleSystem>();
        EngineLoop.MakeAsset(empower);

        var thruster = new GameObject("Thruster");
        thruster.AddComponent<Thruster>();
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        thruster.AddComponent<SpriteRenderer>().sprite = Sprite.Create(texture, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 100f);
        EngineLoop.MakeAsset(thruster);
    }

    private static void SetExplosion(Explosion explosion, float damage, float range)
    {
        explosion.auto = true;
        explosion.damage = damage;
        explosion.range = range;
        explosion.scaleRadius = true;
        explosion.scaleDmg = true;
    }

    private static void MakeGunCard(string name, GameObject effect)
    {
        var card = new GameObject(name);
        card.AddComponent<CardInfo>().cardName = name;
        card.AddComponent<Gun>().objectsToSpawn = new[] { new ObjectsToSpawn { effect = effect } };
        EngineLoop.MakeAsset(card);
    }
}
