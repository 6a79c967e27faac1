/*
 * Picks cards on fresh games and checks the values they leave on the picking player's gun, ammo,
 * block and stats, mostly straight after the pick. For Coin Flip, a seed is chosen so that the
 * first Random.value falls on the wanted side of 0.5, and the result is then followed through card
 * removal, a second copy and a new game. Snowball System is checked for growth per copy and for
 * being applied again after ModdingUtils removes cards. The last two tests create card art and
 * step frames to check flipbook sprites, meshes built in code and the sticky art sheet.
 */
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

    /// <summary>
    /// The ammo component sits on a child of the gun object, which is why GetComponentInChildren is
    /// used.
    /// </summary>
    private static GunAmmo AmmoOf(Player player) => GunOf(player).GetComponentInChildren<GunAmmo>();

    // Fires one shot of player 0 with a fixed seed and returns the bullet's launch angle in radians.
    private static float ShotAngle(bool focused)
    {
        // Each call starts its own game, so the two shots being compared have the same setup.
        Player shooter = Play.NewGame(2)[0];
        if (focused) Play.Pick(shooter, "Focused Shot");
        // Seeding after the pick means random draws made while picking cannot shift this shot's
        // spread, and both calls draw the same offset.
        UnityEngine.Random.InitState(7);
        shooter.data.input.shootWasPressed = true;
        EngineLoop.RunFrame();
        // Single() expects exactly one bullet in the scene. localForce is its launch vector, and
        // Atan2 of y over x gives its angle from the +x axis.
        Vector3 launch = UnityEngine.Object.FindObjectsOfType<MoveTransform>().Single().localForce;
        return Mathf.Atan2(launch.y, launch.x);
    }

    [Fact]
    public void FocusedShotHalvesTheBulletSpread()
    {
        float wide = ShotAngle(false);
        float narrow = ShotAngle(true);
        // If the unfocused angle were zero, the ratio would tell nothing, so it must differ
        // measurably from zero.
        Assert.True(Math.Abs(wide) > 0.0001f);
        // With the same random draw, halving the spread halves the angle, so narrow / wide comes
        // to 0.5.
        Assert.Equal(0.5f, narrow / wide, 3);
    }

    [Fact]
    public void RedBullMakesThePlayerRunHalfAsFastAgainPerCopy()
    {
        Player player = Play.NewGame(2)[0];
        Play.Pick(player, "Red Bull");
        Play.Pick(player, "Red Bull");
        // Each copy multiplies movement speed by 1.5: 1.5 × 1.5 = 2.25.
        Assert.Equal(2.25f, player.data.stats.movementSpeed, 4);
        player.data.input.direction = new Vector3(1f, 0f, 0f);
        EngineLoop.Run(1f);
        // Starting from x = -10, the player covers 22.5 units in one second, which is 10 × 2.25.
        Assert.Equal(-10f + 22.5f, player.transform.position.x, 2);
    }

    [Fact]
    public void ExtraJumpGivesOneMoreJumpInMidair()
    {
        Player player = Play.NewGame(2)[0];
        Play.Pick(player, "Extra Jump");
        Assert.Equal(2, player.data.jumps);
        foreach (float wait in new[] { 0.1f, 0.3f })            // the second press is in midair
        {
            EngineLoop.Run(wait);
            player.data.input.jumpWasPressed = true;
            EngineLoop.RunFrame();
            // Each press must leave the player rising faster than 14 units per second. The midair
            // press passing this check shows the second jump was granted.
            Assert.True(player.data.playerVel.velocity.y > 14f);
        }
    }

    [Fact]
    public void StatPartsOfOtherCardsApplyToThePickingPlayer()
    {
        List<Player> players = Play.NewGame(2);
        foreach (string title in new[] { "Last Sip", "Gotta Go Fast", "Heavy Landing", "Return to Sender" })
            Play.Pick(players[0], title);
        foreach (string title in new[] { "Fireball", "Distortion Field" })
            Play.Pick(players[1], title);

        // These values come from picking alone, since no frame has run yet.
        Assert.Equal(2, AmmoOf(players[0]).maxAmmo);
        Assert.Equal(0.8f, GunOf(players[0]).projectileSpeed, 4);
        Assert.Equal(0.8f, players[0].data.stats.jump, 4);
        Assert.Equal(5f, players[0].data.block.Cooldown(), 4);

        Gun fire = GunOf(players[1]);
        Assert.Equal(1.5f, fire.damage, 4);
        // Expressed as a quotient: 1.5 / 1.125, which is about 1.333.
        Assert.Equal(1.5f / 1.125f, fire.attackSpeed, 4);
        Assert.Equal(2.5f, AmmoOf(players[1]).ReloadDuration(), 4);
        // This is the same red that ShootingTests expects on Fireball bullets.
        Assert.Equal(new Color(1f, 0.08f, 0.02f, 1f), fire.projectileColor);
        Assert.Equal(1.5f, fire.projectileSpeed, 4);
        Assert.Equal(4.25f, players[1].data.block.Cooldown(), 4);
    }

    /// <summary>
    /// Tries seeds from 1 upward and returns the first one whose first Random.value is below 0.5
    /// exactly when win is true.
    /// </summary>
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
        // Reseeding just before the pick makes the next Random.value the one SeedFor checked.
        UnityEngine.Random.InitState(SeedFor(win));
        Play.Pick(player, "Coin Flip");
    }

    [Fact]
    public void CoinFlipScalesStatsOnceAGameAndLosingTheCardUndoesIt()
    {
        Player player = Play.NewGame(2)[0];
        // 50 damage first, so the player starts the flip at 50 of 100 health.
        player.data.healthHandler.CallTakeDamage(new Vector2(0f, 50f), Vector2.zero);
        PickCoinFlip(player, true);
        // A win doubles max health from 100 to 200, and health keeps its fraction: 50/100 becomes
        // 100/200.
        Assert.Equal(200f, player.data.maxHealth);
        Assert.Equal(100f, player.data.health);                  // the same fraction of max health
        Assert.Equal(2f, GunOf(player).damage, 4);
        // Every stat moves by a factor of two in the player's favour. Spread and reload halve (2 s
        // to 1 s), while ammo goes from 3 to 6, jumps from 1 to 2 and block cooldown from 4 to 2.
        Assert.Equal(Gun.BaseSpread / 2f, GunOf(player).spread, 6);
        Assert.Equal(1f, AmmoOf(player).ReloadDuration(), 4);
        Assert.Equal(6, AmmoOf(player).maxAmmo);
        Assert.Equal(2f, player.data.stats.movementSpeed, 4);
        Assert.Equal(2, player.data.jumps);
        Assert.Equal(2f, player.data.block.Cooldown(), 4);

        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, new[] { 0 });   // losing the card undoes it
        Assert.Equal(100f, player.data.maxHealth);
        // Health goes back to 50, which again keeps the fraction.
        Assert.Equal(50f, player.data.health);
        Assert.Equal(1f, GunOf(player).damage, 4);
        Assert.Equal(3, AmmoOf(player).maxAmmo);
        Assert.Equal(1, player.data.jumps);

        PickCoinFlip(player, false);                              // a later pick reuses the win
        // Although seeded to lose, max health is 200: the earlier win stands for the rest of the
        // game instead of being drawn again.
        Assert.Equal(200f, player.data.maxHealth);
        Play.Pick(player, "Coin Flip");                           // a second copy does not scale again
        Assert.Equal(200f, player.data.maxHealth);

        player = Play.NewGame(2)[0];                              // a new game flips afresh
        PickCoinFlip(player, false);
        // A loss halves max health to 50 and doubles reload to 4 s.
        Assert.Equal(50f, player.data.maxHealth);
        Assert.Equal(4f, AmmoOf(player).ReloadDuration(), 4);

        // Losing other cards (a reset, then the kept cards again) costs no health.
        Play.Pick(player, "Red Bull");
        Play.Pick(player, "Red Bull");
        // Removing both Red Bulls resets the stats and applies Coin Flip again. Max health stays
        // at 50, with no second scaling.
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, new[] { 1, 2 });
        Assert.Equal(50f, player.data.maxHealth);
        Assert.Equal(player.data.maxHealth, player.data.health);
    }

    [Fact]
    public void SnowballSystemGrowsPerCopyAndIsAppliedAfreshAfterAReset()
    {
        Player player = Play.NewGame(2)[0];
        // Damage after one, two and three copies: 1.5, then 3 (×2), then 7.5 (×2.5).
        foreach (float expected in new[] { 1.5f, 3f, 7.5f })
        {
            Play.Pick(player, "Snowball System");
            EngineLoop.RunFrame();
            Assert.Equal(expected, GunOf(player).damage, 4);
        }

        // Two of the three copies go: the stats are reset and the rest applied again.
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, new[] { 1, 2 });
        EngineLoop.RunFrame();
        // With one copy left, damage goes back to the one-copy value of 1.5.
        Assert.Equal(1.5f, GunOf(player).damage, 4);
    }

    [Fact]
    public void AnimatedArtStartsOnFrameZeroAndStepsByItsDurations()
    {
        Play.NewGame(2);
        // Collects the card art templates that hold a CardArtFlipbook, counting inactive children
        // too.
        var art = GameFlow.Cards.Select(card => card.cardArt).Where(a => a.GetComponentInChildren<CardArtFlipbook>(true) != null).ToList();
        Assert.Equal(18, art.Count);
        foreach (GameObject template in art)
        {
            // The id is the template name without " Card Art", and the frame sprites are named
            // after it.
            string id = template.name.Replace(" Card Art", "");
            Image image = UnityEngine.Object.Instantiate(template).GetComponentInChildren<Image>();
            Texture2D sheet = image.sprite.texture;
            // The sheet is a 2 × 2 grid, so each frame is a cell of half the width and half the
            // height.
            float w = sheet.width / 2, h = sheet.height / 2;
            var shown = new List<Sprite> { image.sprite };
            var switches = new List<float>();
            // Runs 400 frames of 0.01 s, four seconds in all, recording each sprite change and
            // when it happened.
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
                // Frame i % 4 sits in column i % 2. Frames 0 and 1 have y = h, the top row since
                // Unity rects count from the bottom, and frames 2 and 3 have y = 0. For example, i
                // = 3 gives (w, 0).
                Assert.Equal(new Rect(i % 2 * w, (1 - i % 4 / 2) * h, w, h), shown[i].rect);
            }
            if (id != "RedBull") continue;
            // Red Bull's durations: .35, .4, .16, .16 (a 1.07 s cycle).
            float[] expected = { 0.35f, 0.75f, 0.91f, 1.07f, 1.42f };
            // Switch times are running sums of the durations, and the fifth wraps round: 1.07 +
            // 0.35 = 1.42. Up to 0.011 s late is allowed because changes are only seen at 0.01 s
            // steps.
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
        // Extra Jump's art is made of five Images, each filled as one quad of four vertices.
        Assert.Equal(5, shapes.Length);
        Assert.All(shapes, shape => Assert.Equal(4, shape.PopulatedMesh.currentVertCount));

        var signal = UnityEngine.Object.Instantiate(GameFlow.FindCard("Signal Interference").cardArt).GetComponent<SignalInterferenceGraphic>();
        Assert.Equal(110 * 4, signal.PopulatedMesh.currentVertCount);  // mast, base and 3 × 2 arcs of 18 segments
        // Each quad takes six indices for its two triangles, so 110 quads need 660.
        Assert.Equal(110 * 6, signal.PopulatedMesh.currentIndexCount);

        GameObject sticky = StickyCardArt.GetArt();
        // GetArt caches its result, so a second call returns the same object.
        Assert.Same(sticky, StickyCardArt.GetArt());
        Sprite sprite = sticky.GetComponentInChildren<Image>(true).sprite;
        byte[] png = new byte[24];
        using (var stream = typeof(StickyCardArt).Assembly.GetManifestResourceStream("Rounds_Cards.StickyArtwork.png"))
            stream.ReadExactly(png);
        // A PNG stores width and height as big-endian 32-bit values at byte offsets 16 and 20.
        // Bytes 18–19 and 22–23 are their lower 16 bits, enough for any size below 65536.
        Assert.Equal(png[18] << 8 | png[19], sprite.texture.width);
        Assert.Equal(png[22] << 8 | png[23], sprite.texture.height);
        // The sprite covers the whole texture, not one cell of a sheet.
        Assert.Equal(new Rect(0f, 0f, sprite.texture.width, sprite.texture.height), sprite.rect);
    }
}
