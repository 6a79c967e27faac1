/*
 * Builds and caches one hidden UI template per animated card id. GetArt returns a cached template
 * while it still exists; otherwise it rejects ids missing from the timing table and calls
 * LoadFrames to cut an embedded PNG sheet into four sprites. It then builds a centred 350 by 350
 * root whose stretched Image child is driven by a CardArtFlipbook. Every template is parented
 * under one inactive root that persists across scene loads, so stored templates stay inactive in
 * the hierarchy and their flipbooks do not run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Mod-owned animated card artwork embedded in the plugin assembly.</summary>
public static class AnimatedCardArt
{
    /// <summary>Hidden frame-duration seconds for original 2-by-2 card sheets.</summary>
    static readonly Dictionary<string, float[]> timings = new Dictionary<string, float[]>
    {
        { "RedBull", new[] { .35f, .4f, .16f, .16f } },
        { "Duplicate", new[] { .5f, .2f, .3f, .7f } },
        { "Fireball", new[] { .4f, .25f, .16f, .55f } },
        { "Mirror", new[] { .5f, .3f, .35f, .7f } },
        { "StickyBombs", new[] { .7f, .2f, .25f, .65f } },
        { "VeteranSoldier", new[] { .65f, .3f, .45f, .6f } },
        { "FocusedShot", new[] { .3f, .3f, .8f, .5f } },
        { "CoffeeBreak", new[] { .6f, .18f, .8f, .5f } },
        { "SafetyFirst", new[] { .6f, .12f, .18f, .8f } },
        { "Gamble", new[] { .22f, .12f, .35f, .18f } },
        { "Equalizer", new[] { .55f, .3f, .3f, 1f } },
        { "DistortionField", new[] { .4f, .3f, .4f, .9f } },
        { "GottaGoFast", new[] { .12f, .12f, .12f, .12f } },
        { "ReturnToSender", new[] { .5f, .12f, .18f, .8f } },
        { "LastSip", new[] { .65f, .15f, .15f, .85f } },
        { "HeavyLanding", new[] { .45f, .13f, .18f, .8f } },
        { "TopItOff", new[] { .45f, .35f, .35f, .8f } },
        { "LastResort", new[] { .6f, .35f, .16f, 1f } },
    };
    /// <summary>
    /// Created lazily by the first GetArt call and shared by every template.
    /// </summary>
    static GameObject storage;
    /// <summary>
    /// Cache keyed by card id, filled only after a template has been fully built.
    /// </summary>
    static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();

    public static GameObject GetArt(string cardId)
    {
        GameObject existing;
        // Unity's overloaded null check treats a destroyed template as missing, so it is rebuilt
        // instead of returned.
        if (templates.TryGetValue(cardId, out existing) && existing != null) return existing;
        float[] durations;
        if (!timings.TryGetValue(cardId, out durations))
            throw new ArgumentException("Unknown animated card artwork: " + cardId, "cardId");

        // Frames are loaded before any GameObject is created, so a missing or invalid sheet throws
        // without leaving an empty template behind.
        var frames = LoadFrames(cardId);
        if (storage == null)
        {
            storage = new GameObject("Rounds Cards Artwork Templates");
            storage.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(storage);
        }
        var art = new GameObject(cardId + " Card Art", typeof(RectTransform));
        art.transform.SetParent(storage.transform, false);
        var rect = (RectTransform)art.transform;
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
        rect.sizeDelta = new Vector2(350f, 350f);

        // The child's anchors span 0 to 1 and its sizeDelta is zero, so the image fills the 350 by
        // 350 root, and preserveAspect letterboxes non-square frames.
        var child = new GameObject("Animated Artwork", typeof(RectTransform), typeof(Image));
        child.transform.SetParent(art.transform, false);
        var childRect = (RectTransform)child.transform;
        childRect.anchorMin = Vector2.zero;
        childRect.anchorMax = Vector2.one;
        childRect.sizeDelta = Vector2.zero;
        var image = child.GetComponent<Image>();
        // Frame 0 is assigned up front, so the image has a sprite even before the flipbook is
        // enabled.
        image.sprite = frames[0];
        image.preserveAspect = true;
        image.raycastTarget = false;
        child.AddComponent<CardArtFlipbook>().Configure(frames, durations);
        templates[cardId] = art;
        return art;
    }

    static Sprite[] LoadFrames(string cardId)
    {
        string resource = "Rounds_Cards.CardArt." + cardId + "-v1.png";
        byte[] bytes;
        using (var stream = typeof(AnimatedCardArt).Assembly.GetManifestResourceStream(resource))
        {
            if (stream == null) throw new InvalidOperationException("Embedded card artwork is missing: " + resource);
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                bytes = copy.ToArray();
            }
        }
        // The 2 by 2 size is only a placeholder; LoadImage resizes the texture to the PNG, and its
        // third argument marks the texture non-readable afterwards.
        var sheet = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = cardId + " Animation Sheet" };
        sheet.wrapMode = TextureWrapMode.Clamp;
        sheet.filterMode = FilterMode.Bilinear;
        // Odd dimensions are rejected so that each half is a whole pixel count; for example, a 700
        // by 700 sheet gives four 350 by 350 frames.
        if (!ImageConversion.LoadImage(sheet, bytes, true) || sheet.width % 2 != 0 || sheet.height % 2 != 0)
        {
            UnityEngine.Object.Destroy(sheet);
            throw new InvalidOperationException("Invalid 2 by 2 card animation sheet: " + resource);
        }
        // DontUnloadUnusedAsset keeps the sheet and its sprites from being released by an
        // unused-asset sweep while only templates reference them.
        sheet.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var frames = new Sprite[4];
        int width = sheet.width / 2, height = sheet.height / 2;
        for (int i = 0; i < frames.Length; ++i)
        {
            // Texture rects start at the bottom-left, so 1 - i / 2 puts frames 0 and 1 in the top
            // row. Traced: i=0 gives (0,h), i=1 gives (w,h), i=2 gives (0,0) and i=3 gives (w,0),
            // which is reading order.
            var rect = new Rect(i % 2 * width, (1 - i / 2) * height, width, height);
            frames[i] = Sprite.Create(sheet, rect, new Vector2(.5f, .5f), 100f);
            frames[i].name = cardId + " Frame " + i;
            frames[i].hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        return frames;
    }
}
