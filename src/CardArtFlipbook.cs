/*
 * Cycles an Image through sprite frames, with one duration per frame, on unscaled time, so pausing
 * or slowing game time does not slow the animation. Configure must supply both arrays before the
 * component is enabled. OnEnable validates them, totals the cycle length and shows frame 0, and
 * Update maps the elapsed time within the cycle to a frame index.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Steps among exactly four configured sprites using variable frame durations.</summary>
public sealed class CardArtFlipbook : MonoBehaviour
{
    [SerializeField] Sprite[] frames = new Sprite[0];
    [SerializeField] float[] durations = new float[0];
    Image image;
    float elapsed;
    float cycleDuration;
    int displayedFrame = -1;

    internal void Configure(Sprite[] sprites, float[] frameDurations)
    {
        frames = sprites;
        durations = frameDurations;
    }

    void OnEnable()
    {
        image = GetComponent<Image>();
        elapsed = 0f;
        displayedFrame = -1;
        cycleDuration = 0f;
        // Empty or mismatched arrays, or any non-positive duration, disable the component, so
        // Update never takes a modulo by a zero-length cycle.
        if (frames.Length == 0 || frames.Length != durations.Length) { enabled = false; return; }
        foreach (var duration in durations)
        {
            if (duration <= 0f) { enabled = false; return; }
            cycleDuration += duration;
        }
        ShowFrame(0);
    }

    void Update()
    {
        // Traced with durations .35, .4, .16, .16 (a 1.07 s cycle): at elapsed .8, subtracting .35
        // leaves .45 and subtracting .4 leaves .05, which is below .16, so frame 2 is shown. The
        // last frame needs no check and takes whatever time remains.
        elapsed = (elapsed + Time.unscaledDeltaTime) % cycleDuration;
        float remaining = elapsed;
        int frame = 0;
        while (frame < durations.Length - 1 && remaining >= durations[frame])
            remaining -= durations[frame++];
        ShowFrame(frame);
    }

    void ShowFrame(int index)
    {
        // The sprite is only reassigned when the frame index changes.
        if (displayedFrame == index) return;
        image.sprite = frames[index];
        displayedFrame = index;
    }
}
