// The example host: does the host's part for the plug-in (the loader and the game stand-in) and no more.
// It loads the plug-in through the loader, starts an offline game with two players and reads commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static List<string> screen = new List<string>();

    private static void Main()
    {
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Rounds_Cards.dll"));
        EngineLoop.RunFrame();
        GameFlow.NewGame(2);
        Console.WriteLine("Cards offered:");
        foreach (CardInfo card in GameFlow.Cards)
            Console.WriteLine("  " + card.cardName + " (" + card.rarity + ")");
        Console.WriteLine("Commands: pick P Title, draft, battle, shoot P, aim P X Y, block P, jump P, move P -1|0|1, at P X Y, press KEY, wait SECONDS, show");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            Console.WriteLine("> " + line);
            try
            {
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (FormatException)
            {
                Console.WriteLine("Wrong arguments: " + line);
            }
            PrintScreen();
        }
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "pick":
                Player picker = PlayerArg(words);
                if (picker == null) return;
                string title = string.Join(" ", words, 2, Math.Max(0, words.Length - 2));
                CardInfo card = GameFlow.FindCard(title);
                if (card == null) { Console.WriteLine("No card titled \"" + title + "\"."); return; }
                GameFlow.Pick(picker, card);
                EngineLoop.RunFrame();
                return;
            case "draft":
                GameFlow.StartPick();
                return;
            case "battle":
                GameFlow.StartBattle();
                // Runs until the battle starts, or while the picker waits for a player.
                Frames(GameFlow.HookTimeout, () => !GameFlow.Busy || Waiting());
                return;
            case "wait":
                Frames(Number(words, 1), () => false);
                return;
            case "show":
                Show();
                return;
            case "press":
                string name = words.Length > 1 ? words[1] : "";
                KeyCode key;
                if (name == "Left") key = KeyCode.LeftArrow;
                else if (name == "Right") key = KeyCode.RightArrow;
                else if (name.Length == 1 && name[0] >= '1' && name[0] <= '7') key = KeyCode.Alpha1 + (name[0] - '1');
                else { Console.WriteLine("Press 1-7, Left or Right."); return; }
                GUI.PressKey(key);
                EngineLoop.RunFrame();
                // After a choice the pick end runs on until the battle starts or a picker waits again; then one
                // frame more, so that the notices it sent show.
                if (GameFlow.Busy && !Waiting())
                {
                    Frames(GameFlow.HookTimeout, () => !GameFlow.Busy || Waiting());
                    EngineLoop.RunFrame();
                }
                return;
        }
        Player player = words.Length > 1 ? PlayerArg(words) : null;
        GeneralInput input = player != null ? player.data.input : null;
        switch (words[0])
        {
            case "shoot": if (input == null) return; input.shootWasPressed = true; break;
            case "block": if (input == null) return; input.shieldWasPressed = true; break;
            case "jump": if (input == null) return; input.jumpWasPressed = true; break;
            case "move": if (input == null) return; input.direction = new Vector3(Number(words, 2), 0f, 0f); break;
            case "aim": if (input == null) return; input.aimDirection = new Vector3(Number(words, 2), Number(words, 3), 0f).normalized; break;
            case "at": if (input == null) return; player.transform.position = new Vector3(Number(words, 2), Number(words, 3), 0f); break;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                return;
        }
        EngineLoop.RunFrame();
    }

    private static Player PlayerArg(string[] words)
    {
        int index;
        List<Player> players = PlayerManager.instance.players;
        if (words.Length < 2 || !int.TryParse(words[1], out index) || index < 0 || index >= players.Count)
        {
            Console.WriteLine("No such player; players are numbered 0 to " + (players.Count - 1) + ".");
            return null;
        }
        return players[index];
    }

    private static float Number(string[] words, int index)
    {
        if (index >= words.Length) throw new FormatException();
        return float.Parse(words[index], CultureInfo.InvariantCulture);
    }

    private static void Show()
    {
        Console.WriteLine("Phase: " + GameFlow.Phase);
        foreach (Player player in PlayerManager.instance.players)
        {
            CharacterData data = player.data;
            List<string> names = data.currentCards.ConvertAll(c => c.cardName);
            Console.WriteLine("Player " + player.playerID + " (team " + player.teamID + ") at " + player.transform.position
                + (data.dead ? " dead" : "") + ": health " + Fmt(data.health) + "/" + Fmt(data.maxHealth)
                + "; cards: " + (names.Count == 0 ? "none" : string.Join(", ", names)));
            Gun gun = data.weaponHandler.gun;
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>(true);
            Console.WriteLine("  damage " + Fmt(gun.damage * gun.bulletDamageMultiplier) + ", attack speed " + Fmt(gun.attackSpeed * gun.defaultCooldown)
                + ", reload time " + Fmt(ammo.ReloadDuration()) + " s, spread " + Fmt(gun.spread * gun.multiplySpread)
                + ", projectile speed " + Fmt(gun.projectileSpeed) + ", max ammo " + ammo.maxAmmo
                + ", movement speed " + Fmt(data.stats.movementSpeed) + ", jump " + Fmt(data.stats.jump) + ", jumps " + data.jumps
                + ", block cooldown " + Fmt(data.block.Cooldown()) + " s");
        }
        foreach (ProjectileHit bullet in UnityEngine.Object.FindObjectsOfType<ProjectileHit>())
            Console.WriteLine("Bullet of Player " + bullet.ownPlayer.playerID + " at " + bullet.transform.position + ": speed "
                + Fmt(bullet.GetComponent<MoveTransform>().velocity.magnitude) + ", damage " + Fmt(bullet.damage));
    }

    private static string Fmt(float value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    // Whether the screen shows buttons, as the picker does while it waits for a player.
    private static bool Waiting()
    {
        foreach (string text in GUI.Texts)
            if (GUI.ButtonRect(text) != null) return true;
        return false;
    }

    // Runs frames until done() or seconds of game time passed, printing each new screen text.
    private static void Frames(float seconds, Func<bool> done)
    {
        EngineLoop.RunUntil(() => { PrintScreen(); return done(); }, seconds);
    }

    private static void PrintScreen()
    {
        if (string.Join("\n", GUI.Texts) == string.Join("\n", screen))
            return;
        screen = new List<string>(GUI.Texts);
        Console.WriteLine(screen.Count == 0 ? "[screen] (clear)" : "[screen] " + string.Join(" | ", screen));
    }
}
