/*
 * Helpers that find a loaded CardInfo by name and recolor the effects under a GameObject. Tint
 * sets particle systems, line and trail renderers, sprites and LineEffects to one color. Gradient
 * builds a gradient of a single color but keeps the original's alpha keys, so fades survive while
 * the hue is replaced.
 */
using System;
using UnityEngine;

/// <summary>Finds cards already loaded by Rounds and recolors their live effect prefabs.</summary>
internal static class VanillaEffectVisuals
{
    /// <summary>
    /// Matches the display name or the object name without regard to case. Returns the first match,
    /// or null if none is found.
    /// </summary>
    internal static CardInfo FindCard(string name)
    {
        foreach (var card in Resources.FindObjectsOfTypeAll<CardInfo>())
        {
            if (string.Equals(card.cardName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(card.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return card;
            }
        }

        return null;
    }

    internal static Gradient Gradient(Color color, Gradient original)
    {
        var result = new Gradient();
        // Both color keys are the same color, so the hue stays constant along the gradient.
        result.SetKeys(new[]
        {
            new GradientColorKey(color, 0f),
            new GradientColorKey(color, 1f)
        }, original.alphaKeys);
        return result;
    }

    internal static void Tint(GameObject root, Color color)
    {
        foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Particle module accessors write straight through to the system, so setting a
            // property here is enough.
            var main = system.main;
            main.startColor = color;

            var colorOverLifetime = system.colorOverLifetime;
            if (colorOverLifetime.enabled)
            {
                // Only enabled modules are recolored. A null gradient, as when the module holds a
                // plain color, is replaced by a new default gradient to supply the alpha keys.
                colorOverLifetime.color = Gradient(color, colorOverLifetime.color.gradient ?? new Gradient());
            }

            var trails = system.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Gradient(color, trails.colorOverLifetime.gradient ?? new Gradient());
                trails.colorOverTrail = Gradient(color, trails.colorOverTrail.gradient ?? new Gradient());
            }
        }

        foreach (var line in root.GetComponentsInChildren<LineRenderer>(true))
        {
            line.colorGradient = Gradient(color, line.colorGradient);
        }

        foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
        {
            trail.colorGradient = Gradient(color, trail.colorGradient);
        }

        foreach (var sprite in root.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // Each sprite keeps its own alpha.
            sprite.color = new Color(color.r, color.g, color.b, sprite.color.a);
        }

        foreach (var line in root.GetComponentsInChildren<LineEffect>(true))
        {
            line.colorOverTime = Gradient(color, line.colorOverTime);
        }
    }
}
