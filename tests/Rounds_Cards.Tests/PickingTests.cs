using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Picks that change the picking player's stats, Coin Flip, Snowball System, and the card art.
public class PickingTests
{
    private static Gun GunOf(Player player) => player.data.weaponHandler.gun;

    private static GunAmmo AmmoOf(Player player) => GunOf(player).GetComponentInChildren<GunAmmo>();

    // Fires one shot of player 0 with a fixed seed and returns the bullet's launch angle in radians.
    private static float ShotAngle(bool focused)
    {
        Player shooter = Play.NewGame(2)[0];
        if (focused) Play.Pick(shooter, "Focused Shot");
        UnityEngine.Random.InitState(7);
        shooter.data.input.shootWasPressed = true;
        EngineLoop.RunFrame();
        Vector3 launch = UnityEngine.Object.FindObjectsOfType<MoveTransform>().Single().localForce;
        return Mathf.Atan2(launch.y, launch.x);
    }

    [Fact]
    public void FocusedShotHalvesTheBulletSpread()
    {
        float wide = ShotAngle(false);
        float narrow = ShotAngle(true);
        Assert.True(Math.Abs(wide) > 0.0001f);
        Assert.Equal(0.5f, narrow / wide, 3);
    }

    [Fact]
    public void RedBullMakesThePlayerRunHalfAsFastAgainPerCopy()
    {
        Player player = Play.NewGame(2)[0];
        Play.Pick(player, "Red Bull");
        player.data.input.direction = new Vector3(1f, 0f, 0f);
        EngineLoop.Run(1f);
        Assert.Equal(-10f + 15f, player.transform.position.x, 2);

        Play.Pick(player, "Red Bull");
        Assert.Equal(2.25f, player.data.stats.movementSpeed, 4);
        player.data.input.direction = new Vector3(-1f, 0f, 0f);
        EngineLoop.Run(1f);
        Assert.Equal(5f - 22.5f, player.transform.position.x, 2);
    }

    [Fact]
    public void ExtraJumpGivesOneMoreJumpInMidair()
    {
        List<Player> players = Play.NewGame(2);
        Play.Pick(players[0], "Extra Jump");
        Assert.Equal(2, players[0].data.jumps);
        Func<float, float> jump = wait =>
        {
            EngineLoop.Run(wait);
            foreach (Player player in players) player.data.input.jumpWasPressed = true;
            EngineLoop.RunFrame();
            return players[0].data.playerVel.velocity.y;
        };

        Assert.True(jump(0.1f) > 14f);
        Assert.True(jump(0.3f) > 14f);                           // again in midair
        Assert.True(players[1].data.playerVel.velocity.y < 9f);  // no card: the second press does nothing
        Assert.True(jump(0.3f) < 9f);                            // two jumps before landing, not three
        Assert.True(players[0].transform.position.y > players[1].transform.position.y + 2f);

        EngineLoop.RunUntil(() => players[0].data.isGrounded, 5f);
        Assert.True(jump(0f) > 14f && jump(0.3f) > 14f);          // landing gives both back
    }

    [Fact]
    public void StatPartsOfOtherCardsApplyToThePickingPlayer()
    {
        List<Player> players = Play.NewGame(2);
        foreach (string title in new[] { "Last Sip", "Gotta Go Fast", "Heavy Landing", "Return to Sender" })
            Play.Pick(players[0], title);
        foreach (string title in new[] { "Fireball", "Distortion Field" })
            Play.Pick(players[1], title);

        Assert.Equal(2, AmmoOf(players[0]).maxAmmo);
        Assert.Equal(0.8f, GunOf(players[0]).projectileSpeed, 4);
        Assert.Equal(0.8f, players[0].data.stats.jump, 4);
        Assert.Equal(5f, players[0].data.block.Cooldown(), 4);

        Gun fire = GunOf(players[1]);
        Assert.Equal(1.5f, fire.damage, 4);
        Assert.Equal(1.5f / 1.125f, fire.attackSpeed, 4);
        Assert.Equal(2.5f, AmmoOf(players[1]).ReloadDuration(), 4);
        Assert.Equal(new Color(1f, 0.08f, 0.02f, 1f), fire.projectileColor);
        Assert.Equal(1.5f, fire.projectileSpeed, 4);
        Assert.Equal(4.25f, players[1].data.block.Cooldown(), 4);

        // The game uses them: a shot leaves at 40 × 0.8 u/s, and two shots empty the magazine.
        players[0].data.input.shootWasPressed = true;
        EngineLoop.RunFrame();
        Assert.Equal(32f, UnityEngine.Object.FindObjectsOfType<MoveTransform>().Single().localForce.magnitude, 2);
        EngineLoop.Run(0.5f);
        players[0].data.input.shootWasPressed = true;
        EngineLoop.RunFrame();
        Assert.True(AmmoOf(players[0]).IsReloading);
    }

    private static int SeedFor(bool win)
    {
        for (int seed = 1; ; seed++)
        {
            UnityEngine.Random.InitState(seed);
            if (UnityEngine.Random.value < 0.5f == win) return seed;
        }
    }

    private static void PickCoinFlip(Player player, bool win)
    {
        UnityEngine.Random.InitState(SeedFor(win));
        Play.Pick(player, "Coin Flip");
    }

    [Fact]
    public void CoinFlipScalesStatsOnceAGameAndLosingTheCardUndoesIt()
    {
        List<Player> players = Play.NewGame(2);
        Player player = players[0];
        player.data.healthHandler.CallTakeDamage(new Vector2(0f, 50f), Vector2.zero);
        PickCoinFlip(player, true);
        Assert.Equal(200f, player.data.maxHealth);
        Assert.Equal(100f, player.data.health);                  // the same fraction of max health
        Assert.Equal(2f, GunOf(player).damage, 4);
        Assert.Equal(Gun.BaseSpread / 2f, GunOf(player).spread, 6);
        Assert.Equal(1f, AmmoOf(player).ReloadDuration(), 4);
        Assert.Equal(6, AmmoOf(player).maxAmmo);
        Assert.Equal(2f, player.data.stats.movementSpeed, 4);
        Assert.Equal(2, player.data.jumps);
        Assert.Equal(2f, player.data.block.Cooldown(), 4);

        // Equalizer takes the only card the opponent holds.
        Play.Pick(players[1], "Equalizer");
        Assert.True(EngineLoop.RunUntil(() => player.data.currentCards.Count == 0, 5f));
        EngineLoop.Run(0.5f);
        Assert.Equal(100f, player.data.maxHealth);
        Assert.Equal(50f, player.data.health);
        Assert.Equal(1f, GunOf(player).damage, 4);
        Assert.Equal(3, AmmoOf(player).maxAmmo);
        Assert.Equal(1, player.data.jumps);

        PickCoinFlip(player, false);                              // a later pick reuses the win
        Assert.Equal(200f, player.data.maxHealth);
        Play.Pick(player, "Coin Flip");                           // a second copy does not scale again
        Assert.Equal(200f, player.data.maxHealth);

        players = Play.NewGame(2);                                // a new game flips afresh
        player = players[0];
        PickCoinFlip(player, false);
        Assert.Equal(50f, player.data.maxHealth);
        Assert.Equal(0.5f, GunOf(player).damage, 4);
        Assert.Equal(4f, AmmoOf(player).ReloadDuration(), 4);

        // Losing other cards (a reset, then the kept cards again) costs no health.
        Play.Pick(player, "Red Bull");
        Play.Pick(player, "Red Bull");
        UnityEngine.Random.InitState(4);                          // the Red Bulls go
        Play.Pick(players[1], "Equalizer");
        Assert.True(EngineLoop.RunUntil(() => player.data.currentCards.Count == 1, 5f));
        Assert.Equal("Coin Flip", player.data.currentCards[0].cardName);
        Assert.Equal(50f, player.data.maxHealth);
        Assert.Equal(player.data.maxHealth, player.data.health);
    }

    [Fact]
    public void SnowballSystemGrowsPerCopyAndIsAppliedAfreshAfterAReset()
    {
        List<Player> players = Play.NewGame(2);
        Player player = players[0];
        foreach (float expected in new[] { 1.5f, 3f, 7.5f })
        {
            Play.Pick(player, "Snowball System");
            EngineLoop.RunFrame();
            Assert.Equal(expected, GunOf(player).damage, 4);
        }

        // Equalizer takes two of the three copies: the stats are reset and the rest applied again.
        Play.Pick(players[1], "Equalizer");
        Assert.True(EngineLoop.RunUntil(() => player.data.currentCards.Count == 1, 5f));
        EngineLoop.Run(0.5f);
        Assert.Equal(1.5f, GunOf(player).damage, 4);

        player.data.input.shootWasPressed = true;
        EngineLoop.Run(1f);
        Assert.Equal(100f - 55f * 1.5f, players[1].data.health, 2);
    }

    [Fact]
    public void AnimatedArtStartsOnFrameZeroAndStepsByItsDurations()
    {
        Play.NewGame(2);
        var art = GameFlow.Cards.Select(card => card.cardArt).Where(a => a.GetComponentInChildren<CardArtFlipbook>(true) != null).ToList();
        Assert.Equal(18, art.Count);
        foreach (GameObject template in art)
        {
            string id = template.name.Replace(" Card Art", "");
            Image image = UnityEngine.Object.Instantiate(template).GetComponentInChildren<Image>();
            Texture2D sheet = image.sprite.texture;
            float w = sheet.width / 2, h = sheet.height / 2;
            var shown = new List<Sprite> { image.sprite };
            var switches = new List<float>();
            for (int step = 1; step <= 400; step++)
            {
                EngineLoop.RunFrame(0.01f);
                if (image.sprite == shown[shown.Count - 1]) continue;
                shown.Add(image.sprite);
                switches.Add(step * 0.01f);
            }
            for (int i = 0; i < shown.Count; i++)
            {
                Assert.Equal(id + " Frame " + i % 4, shown[i].name);
                Assert.Same(sheet, shown[i].texture);
                Assert.Equal(new Rect(i % 2 * w, (1 - i % 4 / 2) * h, w, h), shown[i].rect);
            }
            if (id != "RedBull") continue;
            // Red Bull's durations: .35, .4, .16, .16 (a 1.07 s cycle).
            float[] expected = { 0.35f, 0.75f, 0.91f, 1.07f, 1.42f };
            for (int i = 0; i < expected.Length; i++)
                Assert.InRange(switches[i], expected[i] - 0.001f, expected[i] + 0.011f);
        }
    }

    [Fact]
    public void CodeDrawnArtFillsItsMeshesAndStickyArtLoadsItsSheet()
    {
        Play.NewGame(2);
        GameObject jump = UnityEngine.Object.Instantiate(GameFlow.FindCard("Extra Jump").cardArt);
        Image[] shapes = jump.GetComponentsInChildren<Image>();
        Assert.Equal(5, shapes.Length);
        Assert.All(shapes, shape => Assert.Equal(4, shape.PopulatedMesh.currentVertCount));
        Assert.Equal(Color.white, shapes.Single(s => s.name == "Ground").color);

        var signal = UnityEngine.Object.Instantiate(GameFlow.FindCard("Signal Interference").cardArt).GetComponent<SignalInterferenceGraphic>();
        Assert.Equal(110 * 4, signal.PopulatedMesh.currentVertCount);  // mast, base and 3 × 2 arcs of 18 segments
        Assert.Equal(110 * 6, signal.PopulatedMesh.currentIndexCount);

        GameObject sticky = StickyCardArt.GetArt();
        Assert.Same(sticky, StickyCardArt.GetArt());
        Sprite sprite = sticky.GetComponentInChildren<Image>(true).sprite;
        byte[] png = new byte[24];
        using (var stream = typeof(StickyCardArt).Assembly.GetManifestResourceStream("Rounds_Cards.StickyArtwork.png"))
            stream.ReadExactly(png);
        Assert.Equal(png[18] << 8 | png[19], sprite.texture.width);
        Assert.Equal(png[22] << 8 | png[23], sprite.texture.height);
        Assert.Equal(new Rect(0f, 0f, sprite.texture.width, sprite.texture.height), sprite.rect);
    }
}
