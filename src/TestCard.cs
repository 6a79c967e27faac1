/*
 * Defines a card that makes its holder's bullets stick to walls and explode, plus the shared
 * helpers around it. OnAddCard subscribes to the gun's projectile event so every fired projectile
 * with a ProjectileHit gains a StickyProjectile. It also preloads the explosion prefab.
 * StickyCardArt builds a card-art template from an embedded PNG, and StickyCardArtMotion bobs that
 * art. StickyExplosion finds the Explosive bullet card's explosion effect once, then clones it
 * into one-off blasts owned by a given player and scaled by damage.
 */
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;

public class TestCard : CustomCard
{
    protected override string GetTitle()
    {
        return "Sticky Bombs";
    }
    protected override string GetDescription()
    {
        return "Bullets stick to walls and explode after a short delay.";
    }
    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Common;
    }
    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.TechWhite;
    }
    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Explosions",
                amount = "+2",
            },
        };
    }
    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("StickyBombs");
    }
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Removing before adding means repeated add or reassign calls leave one subscription of
        // this static handler per gun, whatever the number of copies.
        gun.ShootPojectileAction -= AddStickyProjectile;
        gun.ShootPojectileAction += AddStickyProjectile;
        StickyExplosion.Preload();
    }

    private static void AddStickyProjectile(GameObject projectile)
    {
        // Only projectiles that can hit get the component, and never a second time.
        if (projectile.GetComponent<ProjectileHit>() != null && projectile.GetComponent<StickyProjectile>() == null)
        {
            projectile.AddComponent<StickyProjectile>();
        }
    }
    public override void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        OnAddCard(player, gun, gunAmmo, characterData, healthHandler, gravity, block, characterStats);
    }
    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        gun.ShootPojectileAction -= AddStickyProjectile;
    }
}

public static class StickyCardArt
{
    private static Sprite cachedSprite;
    private static GameObject cachedArt;

    public static GameObject GetArt()
    {
        // The art is built once, and every later call returns the same template object.
        if (cachedArt != null)
        {
            return cachedArt;
        }
        Sprite sprite = GetSprite();
        // The inactive DontDestroyOnLoad holder keeps the template alive across scenes and keeps
        // its motion script from running on the template itself.
        GameObject templateHolder = new GameObject("Sticky Artwork Templates");
        templateHolder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(templateHolder);
        cachedArt = new GameObject("Sticky Card Art", typeof(RectTransform));
        cachedArt.transform.SetParent(templateHolder.transform, false);
        RectTransform root = (RectTransform)cachedArt.transform;
        root.anchorMin = Vector2.one * 0.5f;
        root.anchorMax = Vector2.one * 0.5f;
        root.pivot = Vector2.one * 0.5f;
        root.sizeDelta = new Vector2(350f, 350f);

        GameObject artwork = new GameObject("Artwork", typeof(RectTransform), typeof(Image));
        artwork.transform.SetParent(cachedArt.transform, false);
        RectTransform imageRect = (RectTransform)artwork.transform;
        imageRect.anchorMin = Vector2.zero;
        imageRect.anchorMax = Vector2.one;
        // Zero size with full-range anchors stretches the image over the 350x350 root, and
        // preserveAspect keeps the sprite undistorted inside it.
        imageRect.sizeDelta = Vector2.zero;
        Image image = artwork.GetComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        artwork.AddComponent<StickyCardArtMotion>();
        return cachedArt;
    }

    public static Sprite GetSprite()
    {
        if (cachedSprite != null)
        {
            return cachedSprite;
        }
        System.Reflection.Assembly assembly = typeof(StickyCardArt).Assembly;
        using (System.IO.Stream stream = assembly.GetManifestResourceStream("Rounds_Cards.StickyArtwork.png"))
        {
            if (stream == null)
            {
                // A missing resource throws, so every caller of GetArt or GetSprite fails loudly
                // instead of showing a blank card.
                throw new System.InvalidOperationException("Embedded Sticky artwork is missing.");
            }
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                stream.CopyTo(memoryStream);
                // The 2x2 size is a placeholder that LoadImage replaces with the PNG's size.
                // Passing true makes the texture non-readable after upload.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = "Sticky Artwork";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                if (!ImageConversion.LoadImage(texture, memoryStream.ToArray(), true))
                {
                    // On a failed decode the texture is destroyed before throwing, so nothing is
                    // left behind. Because the sprite was never cached, the next call tries again.
                    UnityEngine.Object.Destroy(texture);
                    throw new System.InvalidOperationException("Could not decode Sticky artwork PNG.");
                }
                // DontUnloadUnusedAsset keeps the cached texture and sprite from being freed by
                // unused-asset unloading while they stay cached.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The pivot is centred at 100 pixels per unit, and the rect covers the whole
                // decoded image.
                cachedSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * 0.5f, 100f);
                cachedSprite.name = "Sticky Artwork";
                cachedSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return cachedSprite;
            }
        }
    }
}

public sealed class StickyCardArtMotion : MonoBehaviour
{
    private RectTransform artwork;
    private float elapsed;

    private void Awake()
    {
        artwork = (RectTransform)transform;
    }

    private void OnEnable()
    {
        elapsed = 0f;
        ApplyPose();
    }

    private void Update()
    {
        // Unscaled time keeps the art moving when game time is slowed or paused. Wrapping at 4
        // seconds, which is one full period, keeps the value small.
        elapsed = (elapsed + Time.unscaledDeltaTime) % 4f;
        ApplyPose();
    }

    private void ApplyPose()
    {
        const float periodsPerSecond = 1f / 4f;
        // One period lasts 4 seconds. At elapsed 1 the oscillation is 1, giving a +6 offset, 3
        // degrees of tilt and a scale of 1.025.
        float oscillation = Mathf.Sin(elapsed * Mathf.PI * 2f * periodsPerSecond);
        artwork.anchoredPosition = new Vector2(0f, oscillation * 6f);
        artwork.localRotation = Quaternion.Euler(0f, 0f, oscillation * 3f);
        artwork.localScale = Vector3.one * (1f + oscillation * 0.025f);
    }
}
public static class StickyExplosion
{
    private static GameObject explosionPrefab;
    private static bool warnedMissingPrefab;

    public static void Preload()
    {
        if (explosionPrefab == null)
        {
            explosionPrefab = FindExplosionPrefab();
        }
        if (explosionPrefab != null)
        {
            // Clearing the flag after a successful lookup lets a later missing prefab be reported
            // again.
            warnedMissingPrefab = false;
        }
    }

    public static void Spawn(Player owner, Vector3 position, float damage)
    {
        if (explosionPrefab == null)
        {
            // The error is logged once until a prefab is found. Each Spawn without a prefab
            // returns and does nothing.
            if (!warnedMissingPrefab)
            {
                UnityEngine.Debug.LogError("[Rounds Cards] Sticky: Explosive bullet explosion prefab not found.");
                warnedMissingPrefab = true;
            }
            return;
        }
        GameObject templateHolder = new GameObject("Sticky Explosion Setup");
        templateHolder.SetActive(false);
        // Instantiating under an inactive holder lets the clone be configured before any of its
        // components become active. It is detached and switched on only afterwards.
        GameObject explosion = UnityEngine.Object.Instantiate(explosionPrefab, templateHolder.transform);
        explosion.SetActive(false);
        explosion.name = "Sticky Bomb Explosion";
        explosion.transform.position = position;

        // Radius scales with the square root of damage / 55, so 55 damage gives scale 1 and 220
        // gives scale 2. Negative damage gives 0.
        float scale = Mathf.Sqrt(Mathf.Max(0f, damage) / 55f);
        explosion.transform.localScale *= scale;
        SetOwner(explosion, owner);

        foreach (Explosion emitter in explosion.GetComponentsInChildren<Explosion>(true))
        {
            SetOwner(emitter.gameObject, owner);
            emitter.damage = damage;
            // Prevent the stock explosion from applying player-scaling a second time.
            emitter.scaleDmg = false;
            emitter.range *= scale;
            emitter.scaleRadius = false;
            // Zero force removes knockback from the blast.
            emitter.force = 0f;
            emitter.auto = true;
        }
        explosion.transform.SetParent(null, true);
        explosion.SetActive(true);
        UnityEngine.Object.Destroy(templateHolder);
        // The blast object is removed 5 seconds after it is activated.
        UnityEngine.Object.Destroy(explosion, 5f);
    }

    private static void SetOwner(GameObject target, Player owner)
    {
        // Reuses an existing SpawnedAttack or adds one, and sets its spawner to the given owner.
        SpawnedAttack attack = target.GetComponent<SpawnedAttack>();
        if (attack == null)
        {
            attack = target.AddComponent<SpawnedAttack>();
        }
        attack.spawner = owner;
    }

    private static GameObject FindExplosionPrefab()
    {
        foreach (CardInfo card in Resources.FindObjectsOfTypeAll<CardInfo>())
        {
            // A card matches by its card name, ignoring case, or by its exact object name.
            if (!string.Equals(card.cardName, "Explosive bullet", System.StringComparison.OrdinalIgnoreCase) && card.gameObject.name != "Explosive bullet")
            {
                continue;
            }

            Gun gun = card.GetComponent<Gun>();
            if (gun == null || gun.objectsToSpawn == null)
            {
                continue;
            }

            foreach (ObjectsToSpawn spawnSet in gun.objectsToSpawn)
            {
                // Returns the first spawn effect that has an Explosion anywhere in its children,
                // including inactive ones. Null is returned when no card qualifies.
                if (spawnSet == null || spawnSet.effect == null || spawnSet.effect.GetComponentInChildren<Explosion>(true) == null)
                {
                    continue;
                }

                UnityEngine.Debug.Log("[Rounds Cards] Sticky: explosion prefab found: " + spawnSet.effect.name);
                return spawnSet.effect;
            }
        }

        return null;
    }
}
