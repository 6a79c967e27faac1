/*
 * Draws an IMGUI overlay for a card-picking prompt and for a queue of short notices, all held in
 * static state so that callers need no instance. Select remembers the cursor state, frees the
 * cursor and stores the non-null cards and a callback. WaitForPlayer shows only a heading, and
 * CloseSelection clears the prompt and restores the cursor. Update closes any prompt after 120 s
 * of real time and shows notices one at a time for 7 s each. OnGUI scales the layout from a 1280
 * by 720 reference and handles clicks, number keys and paging; Choose closes the prompt before
 * running the callback.
 */
using System;
using System.Collections.Generic;
using UnboundLib;
using UnityEngine;

/// <summary>Keyboard/mouse card-selection UI and mod-owned notifications.</summary>
public sealed class CardEventsUi : MonoBehaviour
{
    static CardInfo[] deck;
    static Action<CardInfo> select;
    static string heading;
    static int page;
    static bool ownsCursor;
    static bool previousCursorVisible;
    static CursorLockMode previousCursorLock;
    static readonly Queue<string> notices = new Queue<string>();
    static string notice;
    static float expires;
    static float selectionExpires;
    const int PageSize = 7;
    GUIStyle body;
    GUIStyle button;

    internal static void Select(int player, CardInfo[] cards, Action<CardInfo> callback)
    {
        // The cursor state is saved only on the first claim, so a second Select cannot overwrite
        // the original state with the already freed one.
        if (!ownsCursor)
        {
            previousCursorVisible = Cursor.visible;
            previousCursorLock = Cursor.lockState;
            ownsCursor = true;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Null cards are dropped here so that the on-screen numbering matches the array indices.
        deck = Array.FindAll(cards, c => c != null);
        select = callback;
        heading = "MIRROR — Player " + (player + 1) + ": choose a card to copy";
        selectionExpires = Time.realtimeSinceStartup + 120f;
        page = 0;
    }

    internal static void WaitForPlayer(int player)
    {
        // The cursor is left as it is, so a cursor freed by an earlier Select stays free until
        // CloseSelection.
        deck = null;
        select = null;
        heading = "MIRROR — Waiting for Player " + (player + 1) + " to choose a card";
        selectionExpires = Time.realtimeSinceStartup + 120f;
    }

    internal static void CloseSelection()
    {
        deck = null;
        select = null;
        heading = null;
        if (ownsCursor)
        {
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
            ownsCursor = false;
        }
    }

    internal static void Notify(string message) { notices.Enqueue(message); }

    internal static void Clear()
    {
        CloseSelection();
        notices.Clear();
        notice = null;
    }

    void Update()
    {
        // Real time is used, so time scale does not stretch the 120 s limit; on expiry the prompt
        // closes without invoking the callback.
        if (heading != null && Time.realtimeSinceStartup >= selectionExpires)
            CloseSelection();
        if (notice != null && Time.unscaledTime >= expires) notice = null;
        // Notices are shown first in, first out, each replacing the previous one only after it
        // expires.
        if (notice == null && notices.Count > 0)
        {
            notice = notices.Dequeue();
            expires = Time.unscaledTime + 7f;
        }
    }

    void LateUpdate()
    {
        if (!ownsCursor) return;
        // Pick-phase UI briefly suppresses all input; do not weld the mouse
        // to the screen center for the duration of the mirrored turn.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    static void Choose(CardInfo card)
    {
        // The callback is copied before CloseSelection clears it; because the prompt closes first,
        // a callback that opens a new selection keeps it open.
        Action<CardInfo> callback = select;
        CloseSelection();
        if (callback != null) callback(card);
    }

    void OnGUI()
    {
        if (heading == null && notice == null) return;
        if (body == null)
        {
            body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, richText = false };
            button = new GUIStyle(GUI.skin.button) { fontSize = 18, wordWrap = true, richText = false };
        }
        var oldMatrix = GUI.matrix;
        var oldEnabled = GUI.enabled;
        int oldDepth = GUI.depth;
        GUI.enabled = true;
        // Example: at 1920 by 1080, scale = min(1.5, 1.5) = 1.5 and width = 1280; at 2560 by 1080,
        // scale = 1.5 and width ≈ 1706.7, so the notice box still hugs the real right edge.
        float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
        float width = Screen.width / scale;
        GUI.depth = -200;
        if (notice != null)
        {
            GUI.Box(new Rect(width - 438f, 18f, 420f, 130f), "");
            GUI.Label(new Rect(width - 424f, 28f, 392f, 110f), notice, body);
        }
        if (heading != null)
        {
            float x = (width - 720f) / 2f;
            GUI.Box(new Rect(x, 155f, 720f, 540f), "");
            GUI.Label(new Rect(x + 20f, 170f, 680f, 55f), heading, body);
            if (deck != null)
            {
                int first = page * PageSize;
                var e = Event.current;
                if (e.type == EventType.KeyDown)
                {
                    // Alpha1 to Alpha9 are consecutive KeyCodes, so keys 1 to 7 map to slots 0 to
                    // 6 on the current page; other keys fall outside that range.
                    int slot = (int)e.keyCode - (int)KeyCode.Alpha1;
                    if (slot >= 0 && slot < PageSize && first + slot < deck.Length)
                    {
                        CardInfo card = deck[first + slot];
                        e.Use();
                        Choose(card);
                        // GUI state is restored before the early return, because the matrix and
                        // depth changes would otherwise leak into later GUI code.
                        GUI.matrix = oldMatrix;
                        GUI.enabled = oldEnabled;
                        GUI.depth = oldDepth;
                        return;
                    }
                    if (e.keyCode == KeyCode.LeftArrow && page > 0) { --page; e.Use(); }
                    if (e.keyCode == KeyCode.RightArrow && (page + 1) * PageSize < deck.Length) { ++page; e.Use(); }
                    first = page * PageSize;
                }
                for (int i = first; i < Math.Min(deck.Length, first + PageSize); ++i)
                {
                    var card = deck[i];
                    if (GUI.Button(new Rect(x + 20f, 230f + (i - first) * 54f, 680f, 48f),
                        (i - first + 1) + ". " + card.cardName + "  (" + card.rarity + ")", button))
                    {
                        Choose(card);
                        // Choose leaves deck null, so the loop must stop here rather than index it
                        // again.
                        break;
                    }
                }
                GUI.Label(new Rect(x + 20f, 665f, 680f, 28f), "Click or press 1-7. Arrow keys change pages.", body);
                // Checked again because a button click above may have closed the selection during
                // this same pass.
                if (deck != null)
                {
                    if (page > 0 && GUI.Button(new Rect(x + 20f, 620f, 150f, 40f), "Previous", button)) --page;
                    // Page count is rounded up; for example, 15 cards give (15 + 6) / 7 = 3 pages.
                    GUI.Label(new Rect(x + 270f, 625f, 180f, 40f), "Page " + (page + 1) + " / " +
                        Math.Max(1, (deck.Length + PageSize - 1) / PageSize), body);
                    if ((page + 1) * PageSize < deck.Length && GUI.Button(new Rect(x + 550f, 620f, 150f, 40f), "Next", button)) ++page;
                }
            }
        }
        GUI.matrix = oldMatrix;
        GUI.enabled = oldEnabled;
        GUI.depth = oldDepth;
    }

    /// <summary>
    /// Disabling the component closes any prompt and hands the cursor back; destroying it also
    /// drops pending notices.
    /// </summary>
    void OnDisable() { CloseSelection(); }
    void OnDestroy() { Clear(); }
}
