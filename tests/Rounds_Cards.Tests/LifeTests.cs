using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Damage, deaths, extra lives, movement and landing, and the cards built on them.
public class LifeTests
{
    static void Battle()
    {
        GameFlow.StartBattle();
        EngineLoop.RunUntil(() => !GameFlow.Busy, 60f);
        EngineLoop.RunFrame();
    }

    static void Place(Player player, float x, float y = 0.5f)
    {
        player.transform.position = new Vector3(x, y, 0f);
    }

    // Presses fire for one frame, then lets the bullet fly.
    static void Shoot(Player player, float seconds = 0.6f)
    {
        player.data.input.shootWasPressed = true;
        EngineLoop.Run(seconds);
    }

    static int Explosions()
    {
        return Object.FindObjectsOfType<Explosion>().Length;
    }

    [Fact]
    public void LastResortExplodesOnEveryDeathOfItsHolderScaledByGunDamage()
    {
        List<Player> p = Play.NewGame(3);
        Play.Pick(p[1], "Last Resort");
        p[1].data.stats.respawns = 1;
        Battle();
        Gun gun = p[1].data.weaponHandler.gun;
        gun.damage = 1.2f;
        gun.bulletDamageMultiplier = 1.5f;              // a 180 blast, range 2.5 × √(180/55) ≈ 4.5
        Place(p[1], 0f);
        Place(p[2], 3f);
        p[2].data.maxHealth = p[2].data.health = 400f;

        Shoot(p[0]);
        Shoot(p[0]);                                    // 110: p1 loses its extra life where it stands
        Assert.Equal(220f, p[2].data.health, 3);
        Assert.Equal(100f, p[0].data.health);           // 10 away: out of range

        EngineLoop.Run(0.5f);                           // revived
        Shoot(p[0]);
        EngineLoop.Run(2f);                             // reload
        Shoot(p[0]);                                    // the final death
        Assert.Equal(40f, p[2].data.health, 3);

        int blasts = Explosions();
        Shoot(p[0]);                                    // p2, without the card, dies: no blast
        Assert.True(p[2].data.dead);
        Assert.Equal(blasts, Explosions());
    }

    [Fact]
    public void HeavyLandingShockwaveHitsEnemiesNearAfterABigFallOnly()
    {
        List<Player> p = Play.NewGame(3);
        Play.Pick(p[0], "Heavy Landing");
        Battle();
        Place(p[0], 25f);
        Place(p[1], 26f);
        Place(p[2], 23.3f);
        p[1].data.maxHealth = p[1].data.health = 500f;
        EngineLoop.Run(0.1f);

        p[0].data.input.jumpWasPressed = true;          // a hop: 12 u/s up, 3.6 high
        EngineLoop.RunFrame();
        Assert.False(p[0].data.isGrounded);
        Assert.True(EngineLoop.RunUntil(() => p[0].data.isGrounded, 3f));
        Assert.Equal(500f, p[1].data.health);

        Place(p[0], 29.5f, 10f);                        // a fall along the wall, pressed against it
        p[0].data.input.direction = new Vector3(1f, 0f, 0f);
        EngineLoop.Run(0.1f);
        Assert.True(p[0].data.isWallGrab);
        Assert.True(EngineLoop.RunUntil(() => p[0].data.isGrounded, 3f));
        Assert.Equal(300f, p[1].data.health, 3);        // twice the holder's max health, once
        Assert.Equal(100f, p[2].data.health);           // 6.2 away
        Assert.Equal(100f, p[0].data.health);
    }

    [Fact]
    public void VeteranSoldierKillsCompoundUntilTheNextDraft()
    {
        List<Player> p = Play.NewGame(2);
        Battle();
        Place(p[1], -8f);
        Shoot(p[1]);
        Shoot(p[1]);                                    // Player 0 dies (out of play) and takes the card dead
        Assert.True(p[0].data.dead);
        GameFlow.StartPick();
        Play.Pick(p[0], "Veteran Soldier");
        p[1].data.stats.respawns = 2;
        Battle();
        Gun gun = p[0].data.weaponHandler.gun;
        GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();

        Shoot(p[0]);
        Shoot(p[0]);                                    // a kill (an extra life)
        Assert.Equal(1.3f, gun.damage, 4);
        Shoot(p[0]);
        EngineLoop.Run(2f);                             // reload
        Shoot(p[0]);                                    // a second kill
        Assert.Equal(1.69f, gun.damage, 4);
        Assert.Equal(1.69f, p[0].data.stats.movementSpeed, 4);
        Assert.Equal(1f / 1.69f, gun.attackSpeed, 4);
        Assert.Equal(1f / 1.69f, gun.defaultCooldown, 4);
        Assert.Equal(2f / 1.69f, ammo.ReloadDuration(), 4);
        Assert.Equal(4f * 0.49f, p[0].data.block.Cooldown(), 4);

        GameFlow.StartPick();
        Assert.Equal(1f, gun.damage, 4);
        Assert.Equal(1f, p[0].data.stats.movementSpeed, 4);
        Assert.Equal(4f, p[0].data.block.Cooldown(), 4);
    }

    [Fact]
    public void VeteranSoldierBonusSurvivesAStatResetUnstackedAndGoesWithTheCard()
    {
        List<Player> p = Play.NewGame(2);
        Play.Pick(p[0], "Veteran Soldier");
        Play.Pick(p[0], "Extra Jump");
        Battle();
        Gun gun = p[0].data.weaponHandler.gun;
        Shoot(p[0]);
        Shoot(p[0]);
        Assert.Equal(1.3f, gun.damage, 4);

        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(p[0], new[] { 1 });   // stats reset, Veteran Soldier reapplied
        EngineLoop.RunFrame();
        Assert.Equal(1.3f, gun.damage, 4);
        Assert.Equal(1.3f, p[0].data.stats.movementSpeed, 4);
        Assert.Equal(4f * 0.7f, p[0].data.block.Cooldown(), 4);

        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(p[0], new[] { 0 });
        EngineLoop.RunFrame();
        Assert.Equal(1f, gun.damage, 4);
        Assert.Equal(4f, p[0].data.block.Cooldown(), 4);
    }

    [Fact]
    public void KillsAreCreditedForBulletsAndBlastsButNeverForSelfDamage()
    {
        // A blast: Player 0 loses an extra life next to Player 1, and its Last Resort kills Player 1.
        List<Player> p = Play.NewGame(2);
        Play.Pick(p[0], "Veteran Soldier");
        Play.Pick(p[0], "Last Resort");
        p[0].data.stats.respawns = 1;
        Battle();
        Place(p[1], -8f);
        Shoot(p[1]);
        Shoot(p[1]);
        Assert.True(p[1].data.dead);
        Assert.Equal(1.3f, p[0].data.weaponHandler.gun.damage, 4);

        // Self-damage: Player 1 hits Player 0, then Player 0's own sticky bomb finishes it.
        p = Play.NewGame(2);
        Play.Pick(p[0], "Sticky Bombs");
        Play.Pick(p[0], "Veteran Soldier");
        Play.Pick(p[1], "Veteran Soldier");
        Battle();
        Shoot(p[1]);
        Assert.Equal(45f, p[0].data.health, 3);
        Place(p[0], 28.5f);
        p[0].data.input.aimDirection = new Vector3(1f, 0f, 0f);
        Shoot(p[0], 2f);
        Assert.True(p[0].data.dead);
        Assert.Equal(1f, p[1].data.weaponHandler.gun.damage, 4);
        Assert.Equal(1f, p[0].data.weaponHandler.gun.damage, 4);
    }
}
