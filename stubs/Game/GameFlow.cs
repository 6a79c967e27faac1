// Stand-in for the game's own flow (game start, picks, battle) and arena, shared by the example and the tests. Not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

/// <summary>
/// An offline game: an arena (floor with its top at y = 0, walls with inner faces at x = ±30),
/// players from PlayerAssigner.instance.playerPrefab (teams by index), and the phases with their
/// game-mode hooks, each waited for by running frames.
/// </summary>
public static class GameFlow
{
    public const float ArenaHalfWidth = 30f;
    public const float SpawnX = 10f;
    public const float HookTimeout = 600f;       // seconds of game time a waited hook may take

    public static List<CardInfo> Cards = new List<CardInfo>();   // the cards the game offers (BuildCard adds)
    public static string Phase { get; private set; } = "pick";
    public static bool Busy { get; private set; }

    internal static readonly List<BoxCollider2D> Surfaces = new List<BoxCollider2D>();
    private static int gameNumber;

    /// <summary>
    /// A new game with playerCount players at x = -10 … +10 on the floor; their Start registers them,
    /// then the game-start hooks and the pick start (pick-start hooks) run to their end.
    /// </summary>
    public static void NewGame(int playerCount)
    {
        gameNumber++;
        Busy = false;
        GameManager.lockInput = false;
        EngineLoop.ClearScene();
        PlayerManager.instance.players.Clear();
        MakeArena();
        GameAssets.Create();
        if (PlayerAssigner.instance.playerPrefab == null) PlayerAssigner.instance.playerPrefab = MakePlayerPrefab();

        for (int i = 0; i < playerCount; i++)
        {
            float x = playerCount == 1 ? -SpawnX : -SpawnX + 2f * SpawnX * i / (playerCount - 1);
            GameObject copy = UnityEngine.Object.Instantiate(PlayerAssigner.instance.playerPrefab);
            copy.name = "Player " + i;
            copy.transform.position = new Vector3(x, PlayerMovement.Radius, 0f);
            Player player = copy.GetComponent<Player>();
            player.playerID = i;
            player.teamID = i;
            GeneralInput input = copy.GetComponent<GeneralInput>();
            Vector3 aim = new Vector3(x > 0f ? -1f : 1f, 0f, 0f);
            input.aimDirection = input.lastAimDirection = aim;
            copy.GetComponent<CharacterData>().aimDirection = aim;
            copy.SetActive(true);
        }
        EngineLoop.RunFrame();
        RunHooks(GameModeHooks.GameStart);
        StartPick();
    }

    /// <summary>By cardName, ignoring case; null if none.</summary>
    public static CardInfo FindCard(string title)
    {
        return Cards.Find(card => card != null && string.Equals(card.cardName, title, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The pick path: the card's ApplyCardStats.Apply.</summary>
    public static void Pick(Player player, CardInfo card)
    {
        if (player == null || card == null) throw new ArgumentNullException(player == null ? nameof(player) : nameof(card));
        ApplyCardStats apply = card.GetComponent<ApplyCardStats>();
        if (apply == null) throw new ArgumentException("Card " + card.cardName + " has no ApplyCardStats.");
        Debug.Log("[Game] Player " + player.playerID + " picked " + card.cardName);
        apply.Apply(player);
    }

    /// <summary>Pick start: waits for a battle start still under way, then runs the pick-start hooks.</summary>
    public static void StartPick()
    {
        if (Busy) EngineLoop.RunUntil(() => !Busy, HookTimeout);
        Phase = "pick";
        RunHooks(GameModeHooks.PickStart);
    }

    /// <summary>
    /// Starts the pick end (its hooks may take many frames), then a new round (every player revived in
    /// full, magazines refilled) and the battle-start hooks; Phase is "battle" after them. Returns at once;
    /// Busy until done.
    /// </summary>
    public static void StartBattle()
    {
        if (Busy) return;
        Busy = true;
        Unbound.Instance.StartCoroutine(Battle(gameNumber));
    }

    private static IEnumerator Battle(int game)
    {
        try
        {
            yield return GameModeManager.TriggerHook(GameModeHooks.PickEnd);
            if (game != gameNumber) yield break;
            foreach (Player player in PlayerManager.instance.players.ToArray())
            {
                if (player == null || player.data == null) continue;
                player.data.healthHandler.Revive(true);
                Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
                GunAmmo ammo = gun != null ? gun.GetComponentInChildren<GunAmmo>() : null;
                if (ammo != null) ammo.ReloadAmmo();
            }
            yield return GameModeManager.TriggerHook(GameModeHooks.BattleStart);
            if (game != gameNumber) yield break;
            Phase = "battle";
        }
        finally
        {
            if (game == gameNumber) Busy = false;
        }
    }

    private static void RunHooks(string key)
    {
        bool done = false;
        Unbound.Instance.StartCoroutine(Then(GameModeManager.TriggerHook(key), () => done = true));
        if (!done && !EngineLoop.RunUntil(() => done, HookTimeout))
            Debug.LogError("[Game] " + key + " hooks did not finish within " + HookTimeout + " s.");
    }

    private static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }

    // ---- Arena ----

    private static void MakeArena()
    {
        Surfaces.Clear();
        MakeSurface("Floor", new Vector2(0f, -5f), new Vector2(2f * ArenaHalfWidth + 20f, 10f));
        MakeSurface("Left Wall", new Vector2(-ArenaHalfWidth - 2.5f, 20f), new Vector2(5f, 60f));
        MakeSurface("Right Wall", new Vector2(ArenaHalfWidth + 2.5f, 20f), new Vector2(5f, 60f));
    }

    private static void MakeSurface(string name, Vector2 center, Vector2 size)
    {
        var surface = new GameObject(name);
        surface.transform.position = new Vector3(center.x, center.y, 0f);
        BoxCollider2D box = surface.AddComponent<BoxCollider2D>();
        box.size = size;
        Surfaces.Add(box);
    }

    private static void Bounds(BoxCollider2D box, out Vector2 min, out Vector2 max)
    {
        Vector3 scale = box.transform.lossyScale;
        Vector2 center = (Vector2)box.transform.position + new Vector2(box.offset.x * scale.x, box.offset.y * scale.y);
        Vector2 half = new Vector2(Mathf.Abs(box.size.x * scale.x), Mathf.Abs(box.size.y * scale.y)) * 0.5f;
        min = center - half;
        max = center + half;
    }

    /// <summary>A circle overlapping a box: the push out (normal × depth) and the touching point.</summary>
    internal static bool CircleBox(Vector2 center, float radius, BoxCollider2D box, out Vector2 point, out Vector2 normal, out float depth)
    {
        Vector2 min, max;
        Bounds(box, out min, out max);
        point = new Vector2(Mathf.Clamp(center.x, min.x, max.x), Mathf.Clamp(center.y, min.y, max.y));
        Vector2 delta = center - point;
        float distance = delta.magnitude;
        normal = Vector2.zero;
        depth = 0f;
        if (distance >= radius) return false;
        if (distance > 1e-5f)
        {
            normal = delta / distance;
            depth = radius - distance;
            return true;
        }
        // Centre inside: out through the nearest side.
        float left = center.x - min.x, right = max.x - center.x, bottom = center.y - min.y, top = max.y - center.y;
        float least = Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
        if (least == top) { normal = new Vector2(0f, 1f); point = new Vector2(center.x, max.y); }
        else if (least == bottom) { normal = new Vector2(0f, -1f); point = new Vector2(center.x, min.y); }
        else if (least == left) { normal = new Vector2(-1f, 0f); point = new Vector2(min.x, center.y); }
        else { normal = new Vector2(1f, 0f); point = new Vector2(max.x, center.y); }
        depth = least + radius;
        return true;
    }

    /// <summary>Stand-in helper: whether an arena surface lies on the segment.</summary>
    internal static bool Linecast(Vector2 from, Vector2 to)
    {
        Vector2 d = to - from;
        foreach (BoxCollider2D box in Surfaces)
        {
            if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
            Vector2 min, max;
            Bounds(box, out min, out max);
            float enter = 0f, exit = 1f;
            if (Slab(from.x, d.x, min.x, max.x, ref enter, ref exit) && Slab(from.y, d.y, min.y, max.y, ref enter, ref exit)) return true;
        }
        return false;
    }

    private static bool Slab(float start, float delta, float min, float max, ref float enter, ref float exit)
    {
        if (Mathf.Abs(delta) < 1e-9f) return start >= min && start <= max;
        float t1 = (min - start) / delta, t2 = (max - start) / delta;
        if (t1 > t2)
        {
            float swap = t1; t1 = t2; t2 = swap;
        }
        if (t1 > enter) enter = t1;
        if (t2 < exit) exit = t2;
        return enter <= exit;
    }

    // ---- Player prefab ----

    // An asset: the player root with its parts (all CharacterData references wired) and a "Gun" child.
    private static GameObject MakePlayerPrefab()
    {
        var root = new GameObject("Player");
        root.SetActive(false);
        Player player = root.AddComponent<Player>();
        CharacterData data = root.AddComponent<CharacterData>();
        HealthHandler health = root.AddComponent<HealthHandler>();
        Block block = root.AddComponent<Block>();
        CharacterStatModifiers stats = root.AddComponent<CharacterStatModifiers>();
        root.AddComponent<Gravity>();
        Holding holding = root.AddComponent<Holding>();
        PhotonView view = root.AddComponent<PhotonView>();
        GeneralInput input = root.AddComponent<GeneralInput>();
        PlayerVelocity velocity = root.AddComponent<PlayerVelocity>();
        PlayerMovement movement = root.AddComponent<PlayerMovement>();
        PlayerJump jump = root.AddComponent<PlayerJump>();
        WeaponHandler weapons = root.AddComponent<WeaponHandler>();
        root.AddComponent<CircleCollider2D>().radius = PlayerMovement.Radius;

        var gunObject = new GameObject("Gun");
        gunObject.transform.SetParent(root.transform, false);
        Gun gun = gunObject.AddComponent<Gun>();
        gunObject.AddComponent<GunAmmo>();
        gun.player = player;
        gun.spread = Gun.BaseSpread;

        player.data = data;
        data.view = view;
        data.player = player;
        data.healthHandler = health;
        data.input = input;
        data.playerVel = velocity;
        data.weaponHandler = weapons;
        data.stats = stats;
        data.movement = movement;
        data.jump = jump;
        data.block = block;
        weapons.gun = gun;
        holding.holdable = gun;

        EngineLoop.MakeAsset(root);
        return root;
    }
}
