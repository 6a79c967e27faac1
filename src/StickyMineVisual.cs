/*
 * Builds one artwork-only copy of a Thruster from the loaded objects and places new instances of
 * it on a surface. Create builds the template on its first call. BuildTemplate first tries
 * Thrusters whose GameObject is in no valid scene, then any Thruster. CopyTemplate keeps the first
 * source that yields at least one renderer. CopyArtwork copies only mesh and sprite renderers and
 * the child transforms, so no Thruster behaviour comes with the art. The template is a shared
 * static, and each Create call returns a new instance.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Creates an active copy of the thruster from the loaded cards resources.</summary>
public static class StickyMineVisual
{
    /// <summary>
    /// Stays null until a build succeeds, so a failed build is tried again on the next Create call.
    /// </summary>
    private static GameObject template;

    public static GameObject Create(Transform wall, Vector3 position, Vector3 normal)
    {
        // When no artwork can be found this returns null, so callers must handle a null result.
        if (template == null && !BuildTemplate())
        {
            return null;
        }

        var copy = GameObject.Instantiate(template);
        copy.name = "Sticky Mine";
        // Lifts the art 0.12 units along the normal so it sits just off the surface; for example,
        // position (0,0,0) with normal (0,1,0) gives (0,0.12,0).
        copy.transform.position = position + normal * 0.12f;
        copy.transform.rotation = Quaternion.LookRotation(normal, Vector3.forward);
        copy.transform.localScale = Vector3.one * 0.6f;
        // worldPositionStays is true, so the pose set above is kept while the copy is attached to
        // the wall and then follows it.
        copy.transform.SetParent(wall, true);
        // The template container is inactive and the instantiated copy is too, so it has to be
        // switched on here.
        copy.SetActive(true);
        return copy;
    }

    private static bool BuildTemplate()
    {
        foreach (Thruster thruster in Resources.FindObjectsOfTypeAll<Thruster>())
        {
            // A scene that is not valid means the object lives outside any loaded scene, such as a
            // prefab, and these sources are tried before live instances.
            if (!thruster.gameObject.scene.IsValid() && CopyTemplate(thruster.transform))
            {
                return true;
            }
        }

        foreach (Thruster thruster in Resources.FindObjectsOfTypeAll<Thruster>())
        {
            if (CopyTemplate(thruster.transform))
            {
                return true;
            }
        }

        Debug.LogWarning("[Rounds Cards] Sticky: no Thruster artwork found.");
        return false;
    }

    private static bool CopyTemplate(Transform source)
    {
        var container = new GameObject("Sticky Mine Artwork");
        // The container is made inactive before anything is copied into it, so the template itself
        // is never shown.
        container.SetActive(false);
        int copied = CopyArtwork(source, container.transform);

        // With no renderer copied there is nothing to see, so the container is thrown away and the
        // caller moves on to the next Thruster.
        if (copied == 0)
        {
            GameObject.Destroy(container);
            return false;
        }

        // Survives scene loads, so the static reference stays valid between rounds.
        GameObject.DontDestroyOnLoad(container);
        template = container;
        return true;
    }

    /// <summary>
    /// Returns how many renderers were copied in the whole subtree. Each child gets a mirrored
    /// transform with the same local position, rotation and scale, even when it has no renderer, so
    /// the layout matches the source.
    /// </summary>
    private static int CopyArtwork(Transform source, Transform target)
    {
        int copied = 0;

        var meshFilter = source.GetComponent<MeshFilter>();
        var meshRenderer = source.GetComponent<MeshRenderer>();
        if (meshFilter != null && meshFilter.sharedMesh != null && meshRenderer != null)
        {
            target.gameObject.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            var renderer = target.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = meshRenderer.sharedMaterials;
            renderer.sortingLayerID = meshRenderer.sortingLayerID;
            renderer.sortingOrder = meshRenderer.sortingOrder;
            copied++;
        }

        var sprite = source.GetComponent<SpriteRenderer>();
        if (sprite != null && sprite.sprite != null)
        {
            var copy = target.gameObject.AddComponent<SpriteRenderer>();
            copy.sprite = sprite.sprite;
            copy.color = sprite.color;
            copy.flipX = sprite.flipX;
            copy.flipY = sprite.flipY;
            copy.sharedMaterials = sprite.sharedMaterials;
            copy.sortingLayerID = sprite.sortingLayerID;
            copy.sortingOrder = sprite.sortingOrder;
            copied++;
        }

        foreach (Transform child in source)
        {
            var childTarget = new GameObject(child.name).transform;
            childTarget.SetParent(target, false);
            childTarget.localPosition = child.localPosition;
            childTarget.localRotation = child.localRotation;
            childTarget.localScale = child.localScale;
            copied += CopyArtwork(child, childTarget);
        }

        return copied;
    }
}
