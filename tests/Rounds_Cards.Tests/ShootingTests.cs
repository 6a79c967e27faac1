/*
 * Plays seeded battles in which Player 0 holds the cards under test and fires by setting
 * shootWasPressed for one frame. Results are read from bullet components, spawned explosions and
 * the damage lines the game writes to Debug.Lines. Shoot compares the set of ProjectileHit objects
 * before and after a frame to find the new bullet. Damage parses the log only after a given line
 * count, so a test records Debug.Lines.Count before firing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sonigon;
using UnityEngine;
using Xunit;

// Shooting through the game's own path: input → Gun.Attack → bullets → hits, explosions and the cards that change them.
public class ShootingTests
{
    static List<Player> Battle(int count, params string[] cardsOfPlayer0)
    {
        // Seeding before the game starts makes spread and card randomness repeat on every run.
        UnityEngine.Random.InitState(7);
        List<Player> players = Play.NewGame(count);
        foreach (string title in cardsOfPlayer0) Play.Pick(players[0], title);
        GameFlow.StartBattle();
        // Waits up to a minute of game time for the battle start to finish, then one more frame so
        // players can act.
        EngineLoop.RunUntil(() => !GameFlow.Busy, 60f);
        EngineLoop.RunFrame();
        return players;
    }

    static void Aim(Player player, float x, float y)
    {
        player.data.input.aimDirection = new Vector3(x, y, 0f).normalized;
    }

    // Presses fire for one frame; the bullet it fires.
    static ProjectileHit Shoot(Player player, float dt = 1f / 60f)
    {
        // Bullets already in flight are left out. Single then requires exactly one new bullet
        // owned by this player and fails on none or several.
        var before = new HashSet<ProjectileHit>(Object.FindObjectsOfType<ProjectileHit>());
        player.data.input.shootWasPressed = true;
        EngineLoop.RunFrame(dt);
        return Object.FindObjectsOfType<ProjectileHit>().Single(hit => !before.Contains(hit) && hit.ownPlayer == player);
    }

    // The damage the game logged for a player since the given log line, in order.
    static List<float> Damage(Player player, string from, int since)
    {
        // Matches lines of the form "[Info] [Game] <name> took <amount> damage from Player <from>
        // …" and parses the amount with the invariant culture, so the decimal point is always read
        // as a point.
        string prefix = "[Info] [Game] " + player.name + " took ";
        return Debug.Lines.Skip(since).Where(l => l.StartsWith(prefix) && l.Contains(" damage from Player " + from + " "))
            .Select(l => float.Parse(l.Substring(prefix.Length).Split(' ')[0], CultureInfo.InvariantCulture)).ToList();
    }

    [Fact]
    public void GottaGoFastTriplesItsBulletsSpeedEverySecondAtAnyFrameRate()
    {
        // The tripling must hold at 60 frames a second and at four frames a second alike, which
        // ties it to elapsed time and not to the frame count.
        foreach (float dt in new[] { 1f / 60f, 0.25f })
        {
            List<Player> players = Battle(2, "Gotta Go Fast");
            Aim(players[0], 0.2f, 1f);
            Aim(players[1], -0.2f, 1f);
            // Player 1, without the card, fires in the same frame as a comparison.
            players[1].data.input.shootWasPressed = true;
            MoveTransform mine = Shoot(players[0], dt).GetComponent<MoveTransform>();
            MoveTransform theirs = Object.FindObjectsOfType<ProjectileHit>().Single(h => h.ownPlayer == players[1]).GetComponent<MoveTransform>();
            EngineLoop.RunFrame(dt);
            float start = mine.velocity.x, other = theirs.velocity.x;
            EngineLoop.Run(1f, dt);
            // One second later Player 0's bullet moves three times as fast along x, while Player
            // 1's bullet is unchanged.
            Assert.Equal(3f, mine.velocity.x / start, 3);
            Assert.Equal(other, theirs.velocity.x, 4);
        }
    }

    [Fact]
    public void CoffeeBreakChargesTheNextBulletAfterASecondStandingStill()
    {
        List<Player> players = Battle(2, "Coffee Break");
        Player me = players[0];
        // The ready marker is searched for among inactive children too, because it starts hidden.
        Transform ready = me.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Coffee Break Ready");
        Empower empower = Resources.FindObjectsOfTypeAll<Empower>().Single();
        EngineLoop.Run(0.8f);
        // One frame of movement after 0.8 s restarts the stillness timer. After 0.8 s more it is
        // not yet ready, and 0.3 s later (1.1 s still) it is, with exactly one Empower Spawn
        // sound.
        me.data.input.direction = new Vector3(1f, 0f, 0f);
        EngineLoop.RunFrame();
        me.data.input.direction = Vector3.zero;
        EngineLoop.Run(0.8f);
        Assert.False(ready.gameObject.activeSelf);
        int sounds = SoundManager.Played.Count;
        EngineLoop.Run(0.3f);
        Assert.True(ready.gameObject.activeSelf);
        Assert.StartsWith("[sound] Empower Spawn", SoundManager.Played.Skip(sounds).Single());

        int log = Debug.Lines.Count;
        ProjectileHit charged = Shoot(me);
        Assert.Equal(empower.empowerColor, charged.GetComponent<SpawnedAttack>().color);
        Assert.Equal(60f, charged.GetComponent<MoveTransform>().localForce.magnitude, 3);
        Assert.False(ready.gameObject.activeSelf);
        EngineLoop.Run(0.5f);
        Shoot(me);
        EngineLoop.Run(0.6f);
        // The charged shot deals 82.5 = 55 × 1.5, and the next, normal shot deals 55.
        Assert.Equal(new[] { 82.5f, 55f }, Damage(players[1], "0", log));
    }

    [Fact]
    public void LastSipDoublesTheBulletThatEmptiesTheMagazineAgainAfterEachReload()
    {
        List<Player> players = Battle(2, "Last Sip");
        Player me = players[0];
        // The first two shots are aimed away from Player 1, so only the bullets' own damage values
        // are read. The second shot empties the magazine, giving 110 = 55 × 2.
        Aim(me, -1f, 0f);
        float first = Shoot(me).damage;
        EngineLoop.Run(0.4f);
        float last = Shoot(me).damage;
        Assert.Equal(new[] { 55f, 110f }, new[] { first, last });
        // 2.1 s covers the reload, after which the new last round is doubled again and now hits
        // Player 1.
        EngineLoop.Run(2.1f);
        Aim(me, 1f, 0f);
        int log = Debug.Lines.Count;
        Shoot(me);
        EngineLoop.Run(0.4f);
        Shoot(me);
        EngineLoop.Run(0.6f);
        Assert.Equal(new[] { 55f, 110f }, Damage(players[1], "0", log));
    }

    static readonly Color Red = new Color(1f, 0.08f, 0.02f, 1f);

    [Fact]
    public void FireballBurnsEnemiesInItsRedSplashAndOnceEachInItsBurningArea()
    {
        List<Player> players = Battle(3, "Fireball");
        Player me = players[0], near = players[1], late = players[2];
        // Player 1 stands near the impact point. Player 2 only steps into the burning area a
        // second later, so the area is checked on its own.
        near.transform.position = new Vector3(-3f, 0.5f, 0f);
        Aim(me, 1f, -0.1f);
        int log = Debug.Lines.Count;
        Assert.Equal(Red, Shoot(me).GetComponent<SpawnedAttack>().color);
        EngineLoop.RunUntil(() => Object.FindObjectsOfType<FireballSplashBurn>().Length > 0, 1f);
        FireballSplashBurn splash = Object.FindObjectsOfType<FireballSplashBurn>().Single();
        Assert.Equal(Red, splash.GetComponent<ParticleSystem>().main.startColor.color);
        EngineLoop.RunFrame();
        Assert.Single(Object.FindObjectsOfType<FireballArea>());
        EngineLoop.Run(1f);
        late.transform.position = new Vector3(-5f, 0.5f, 0f);
        EngineLoop.Run(4f);

        List<float> splashed = Damage(near, "0", log), entered = Damage(late, "0", log);
        // The splash deals 20 once, then six burn ticks of 20 / 6 ≈ 3.33 each. Player 2, entering
        // late, takes the same six ticks only once.
        Assert.Equal(20f, splashed[0]);
        Assert.Equal(Enumerable.Repeat(20f / 6f, 6), splashed.Skip(1), new Near());
        Assert.Equal(Enumerable.Repeat(20f / 6f, 6), entered, new Near());
        // The shooter takes no damage from its own fire.
        Assert.Empty(Damage(me, "0", log));
        Assert.Empty(Object.FindObjectsOfType<FireballArea>());
    }

    [Fact]
    public void FireballBurnEndsWhenTheShooterDropsTheCardOrTheVictimRevives()
    {
        List<Player> players = Battle(2, "Fireball");
        Player me = players[0], victim = players[1];
        victim.transform.position = new Vector3(-3f, 0.5f, 0f);
        Aim(me, 1f, -0.1f);
        int log = Debug.Lines.Count;
        Shoot(me);
        EngineLoop.Run(1.2f);
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(me, new[] { 0 });
        EngineLoop.Run(3f);
        // Removing the card 1.2 s in stops the burn, so only three damage lines are logged in all.
        Assert.Equal(3, Damage(victim, "0", log).Count);
        Assert.Null(victim.GetComponent<FireballBurn>());

        Play.Pick(me, "Fireball");
        EngineLoop.Run(1f);
        Shoot(me);
        EngineLoop.Run(1.2f);
        Assert.NotNull(victim.GetComponent<FireballBurn>());
        // A new battle removes the burn, and nothing more is logged against the victim.
        GameFlow.StartBattle();
        EngineLoop.RunUntil(() => !GameFlow.Busy, 60f);
        log = Debug.Lines.Count;
        EngineLoop.Run(3f);
        Assert.Empty(Damage(victim, "0", log));
        Assert.Null(victim.GetComponent<FireballBurn>());
    }

    [Fact]
    public void StickyBombsLeaveAThrusterMineOnWallsThatExplodesTwicePerCopy()
    {
        List<Player> players = Battle(2, "Sticky Bombs", "Sticky Bombs");
        Player me = players[0], them = players[1];
        them.transform.position = new Vector3(-3f, 0.5f, 0f);
        int log = Debug.Lines.Count;
        Shoot(me);
        EngineLoop.Run(0.4f);
        // A direct hit on a player deals 55 and leaves no mine.
        Assert.Equal(new[] { 55f }, Damage(them, "0", log));
        Assert.Empty(Object.FindObjectsOfType<StickyMine>());

        Aim(me, 1f, -0.1f);
        Shoot(me);
        EngineLoop.Run(0.2f);
        StickyMine mine = Object.FindObjectsOfType<StickyMine>().Single();
        // The mine is parented to the Floor it stuck to and reuses the Thruster sprite.
        Assert.Equal("Floor", mine.transform.parent.name);
        Sprite thruster = Resources.FindObjectsOfTypeAll<Thruster>().Single().GetComponent<SpriteRenderer>().sprite;
        Assert.Same(thruster, mine.GetComponentInChildren<SpriteRenderer>().sprite);
        var explosions = new HashSet<Explosion>();
        for (int frame = 0; frame < 200; frame++)
        {
            EngineLoop.RunFrame();
            explosions.UnionWith(Object.FindObjectsOfType<Explosion>());
        }
        // Two copies with two blasts each give four explosions, each with damage 55 and range 2.5,
        // and two of them hit Player 1.
        Assert.Equal(4, explosions.Count);
        Assert.All(explosions, e => Assert.Equal((55f, 2.5f), (e.damage, e.range)));
        Assert.Equal(new[] { 55f, 55f }, Damage(them, "0", log));
        // Unity's overloaded == treats a destroyed object as null.
        Assert.True(mine == null);
    }

    [Fact]
    public void AMineTakingTheWallHitStillSetsOffTheBulletsSpawnsAndScalesWithItsDamage()
    {
        List<Player> players = Battle(2, "Sticky Bombs", "Fireball");
        Player me = players[0], them = players[1];
        them.transform.position = new Vector3(-3f, 0.5f, 0f);
        Aim(me, 1f, -0.1f);
        int log = Debug.Lines.Count;
        Shoot(me);
        var explosions = new HashSet<Explosion>();
        for (int frame = 0; frame < 120; frame++)
        {
            EngineLoop.RunFrame();
            // Only explosions that have a parent transform are kept, and exactly one such blast is
            // expected.
            explosions.UnionWith(Object.FindObjectsOfType<Explosion>().Where(e => e.transform.parent != null));
        }
        Assert.Single(Object.FindObjectsOfType<StickyMine>());
        List<float> taken = Damage(them, "0", log);
        // First comes the Fireball splash of 20, last the mine blast of 82.5 = 55 × 1.5.
        Assert.Equal((20f, 82.5f), (taken.First(), taken.Last()));
        Explosion blast = explosions.Single();
        Assert.Equal(82.5f, blast.damage);
        // The range grows with the square root of the damage ratio: 82.5 / 55 = 1.5, so the range
        // is 2.5 × √1.5.
        Assert.Equal(2.5f * Mathf.Sqrt(1.5f), blast.range, 4);
    }

    [Fact]
    public void SafetyFirstHalvesSelfDamagePerCopyOnly()
    {
        List<Player> players = Battle(2, "Sticky Bombs", "Safety First", "Safety First");
        Player me = players[0];
        Aim(me, 1f, -1f);
        int log = Debug.Lines.Count;
        Shoot(me);
        EngineLoop.Run(3.2f);
        players[1].data.input.shootWasPressed = true;
        EngineLoop.Run(0.6f);
        // Two copies halve self-damage twice: 55 / 4 = 13.75 per blast.
        Assert.Equal(new[] { 13.75f, 13.75f }, Damage(me, "0", log));
        // Player 1's bullet still deals the full 55, so the reduction applies to self-damage only.
        Assert.Equal(new[] { 55f }, Damage(me, "1", log));
    }

    /// <summary>
    /// Treats floats within 0.01 as equal. GetHashCode returns a constant, so hashing never
    /// separates values this comparer counts as equal.
    /// </summary>
    sealed class Near : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.01f;
        public int GetHashCode(float value) => 0;
    }
}
