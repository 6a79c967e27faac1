using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Return to Sender, Distortion Field, Signal Interference and Duplicate: cards that act when their holder blocks.
public class BlockingTests
{
    // A game with `count` players, player 0 holding the cards, in battle.
    private static List<Player> Battle(int count, params string[] cards)
    {
        UnityEngine.Random.InitState(7);
        var players = new List<Player>(Play.NewGame(count));
        foreach (string card in cards) Play.Pick(players[0], card);
        GameFlow.StartBattle();
        EngineLoop.RunUntil(() => !GameFlow.Busy, 60f);
        EngineLoop.RunFrame();
        return players;
    }

    private static void Block(Player player)
    {
        player.data.input.shieldWasPressed = true;
        EngineLoop.RunFrame();
    }

    private static void Shoot(Player player)
    {
        player.data.input.shootWasPressed = true;
        EngineLoop.RunFrame();
    }

    private static ProjectileHit[] Bullets(Player owner)
    {
        return Object.FindObjectsOfType<ProjectileHit>().Where(b => b.ownPlayer == owner).ToArray();
    }

    private static float Distance(Component a, Component b)
    {
        return ((Vector2)(a.transform.position - b.transform.position)).magnitude;
    }

    // Units the bullet moves in the next frame, per second.
    private static float Speed(ProjectileHit bullet)
    {
        Vector2 before = bullet.transform.position;
        EngineLoop.RunFrame();
        return ((Vector2)bullet.transform.position - before).magnitude * 60f;
    }

    [Fact]
    public void ReturnToSenderOwnBlockSendsEnemyBulletsWithinFiveUnitsBackAtTheirShooter()
    {
        var p = Battle(2, "Return to Sender");
        // Two shots 0.3 s apart: when the first is 4 units from the defender the second is some 16 away.
        p[1].data.input.shootIsPressed = true;
        Assert.True(EngineLoop.RunUntil(() => Bullets(p[1]).Length == 2, 1f));
        p[1].data.input.shootIsPressed = false;
        ProjectileHit near = Bullets(p[1])[0], far = Bullets(p[1])[1];
        Assert.True(EngineLoop.RunUntil(() => Distance(near, p[0]) < 4f, 1f));
        Block(p[0]);
        Vector3 velocity = near.GetComponent<MoveTransform>().velocity;
        Assert.True(velocity.x > 39.9f && Math.Abs(velocity.magnitude - 40f) < 0.1f);
        Assert.True(far.GetComponent<MoveTransform>().velocity.x < 0f);
        EngineLoop.Run(1f);
        // The returned bullet hit its shooter; the far one came on after the block and hit the defender.
        Assert.Equal(45f, p[1].data.health, 3);
        Assert.Equal(45f, p[0].data.health, 3);

        // A block that a card triggers sends nothing back.
        Shoot(p[1]);
        ProjectileHit next = Bullets(p[1]).Single();
        Assert.True(EngineLoop.RunUntil(() => Distance(next, p[0]) < 4f, 1f));
        p[0].data.block.RPCA_DoBlock(true, false, BlockTrigger.BlockTriggerType.Echo, Vector3.zero, false);
        Assert.True(next.GetComponent<MoveTransform>().velocity.x < 0f);
    }

    [Fact]
    public void DistortionFieldSlowsEnemyBulletsTenfoldButNotTheHoldersOwn()
    {
        var p = Battle(2, "Distortion Field");
        Block(p[0]);
        EngineLoop.RunFrame();
        var field = Object.FindObjectsOfType<DistortionAuraEffect>().Single();
        Assert.Equal(-10f, field.transform.position.x, 3);
        // The holder's bullet (projectile speed x1.5) is not slowed in the field.
        Shoot(p[0]);
        EngineLoop.RunFrame();
        ProjectileHit own = Bullets(p[0]).Single();
        Assert.True(Distance(own, field) < 3f);
        Assert.Equal(60f, Speed(own), 0);
        // An enemy bullet: a tenth of its speed inside.
        Shoot(p[1]);
        ProjectileHit enemy = Bullets(p[1]).Single();
        Assert.True(EngineLoop.RunUntil(() => Distance(enemy, field) < 3.5f, 1f));
        Assert.Equal(4f, Speed(enemy), 0);
    }

    [Fact]
    public void DistortionFieldOfTwoCopiesIsWiderLastsItsRadiusAndEndsWithTheCardsOrTheHolder()
    {
        var p = Battle(2, "Distortion Field", "Distortion Field");
        Block(p[0]);
        EngineLoop.RunFrame();
        var field = Object.FindObjectsOfType<DistortionAuraEffect>().Single();
        float made = Time.time;
        float radius = 4f * (float)Math.Log(1 + Math.E);
        // 5 units away is inside a 4 ln(1 + e) field (about 5.25).
        Shoot(p[1]);
        ProjectileHit enemy = Bullets(p[1]).Single();
        Assert.True(EngineLoop.RunUntil(() => Distance(enemy, field) < 5f, 1f));
        Assert.Equal(4f, Speed(enemy), 0);
        // It lasts as many seconds as its radius.
        EngineLoop.Run(made + radius - 0.05f - Time.time);
        Assert.True(field != null);
        EngineLoop.Run(0.1f);
        Assert.True(field == null);

        // Losing one copy keeps the field; losing both ends it.
        Block(p[0]);
        EngineLoop.RunFrame();
        field = Object.FindObjectsOfType<DistortionAuraEffect>().Single();
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(p[0], new[] { 0 });
        EngineLoop.RunFrame();
        Assert.True(field != null);
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(p[0], new[] { 0 });
        EngineLoop.Run(0.05f);
        Assert.True(field == null);

        // The holder's death ends it.
        Play.Pick(p[0], "Distortion Field");
        EngineLoop.Run(4.3f);
        Block(p[0]);
        EngineLoop.RunFrame();
        field = Object.FindObjectsOfType<DistortionAuraEffect>().Single();
        EngineLoop.Run(0.3f);
        p[0].data.healthHandler.CallTakeDamage(new Vector2(200f, 0f), p[0].transform.position, null, p[1]);
        EngineLoop.Run(0.05f);
        Assert.True(p[0].data.dead);
        Assert.True(field == null);
        // Back in the next round, the card works again.
        GameFlow.StartBattle();
        EngineLoop.Run(4.3f);
        Block(p[0]);
        EngineLoop.RunFrame();
        Assert.Single(Object.FindObjectsOfType<DistortionAuraEffect>());
    }

    [Fact]
    public void SignalInterferenceFieldStopsEnemyBlocksForTwoSecondsButNotTeammates()
    {
        var p = Battle(4, "Signal Interference");
        // Teams: 0 and 2 against 1 and 3 (set here: the game gives each player a team of its own).
        p[2].teamID = 0;
        p[3].teamID = 1;
        p[1].transform.position = new Vector3(-7f, 0.5f, 0f);
        p[2].transform.position = new Vector3(-12f, 0.5f, 0f);
        p[3].transform.position = new Vector3(-13.5f, 0.5f, 0f);
        int enemyBlocks = 0, mateBlocks = 0;
        p[3].data.block.BlockAction += type => enemyBlocks++;
        p[2].data.block.BlockAction += type => mateBlocks++;
        // Player 1 blocks first; the holder's field (radius = block cooldown 4) then cancels that block.
        Block(p[1]);
        Block(p[0]);
        Assert.True(p[1].data.block.IsBlocking());
        EngineLoop.RunFrame();
        float made = Time.time;
        Assert.False(p[1].data.block.IsBlocking());
        Shoot(p[0]);
        EngineLoop.Run(0.15f);
        Assert.Equal(45f, p[1].data.health, 3);
        // An enemy inside can't start a block; a teammate can.
        Block(p[3]);
        Block(p[2]);
        EngineLoop.RunFrame();
        Assert.Equal(0, enemyBlocks);
        Assert.Equal(1, mateBlocks);
        // Outside the radius the enemy blocks.
        p[3].transform.position = new Vector3(-14.5f, 0.5f, 0f);
        Block(p[3]);
        EngineLoop.RunFrame();
        Assert.Equal(1, enemyBlocks);
        // Two seconds per copy.
        EngineLoop.Run(made + 1.95f - Time.time);
        Assert.Single(Object.FindObjectsOfType<SignalInterferenceField>());
        EngineLoop.Run(0.15f);
        Assert.Empty(Object.FindObjectsOfType<SignalInterferenceField>());
    }

    [Fact]
    public void DuplicateBlockSpawnsACopyThatHuntsTheNearestEnemyWithTheOwnersBullets()
    {
        var p = Battle(2, "Red Bull", "Duplicate");
        Block(p[0]);
        EngineLoop.RunFrame();
        DuplicateClone clone = Object.FindObjectsOfType<DuplicateClone>().Single();
        Player copy = clone.GetComponent<Player>();
        CharacterData data = copy.data;
        Assert.DoesNotContain(copy, PlayerManager.instance.players);
        Assert.Equal(1f, data.health);
        Assert.Equal(1.5f, data.stats.movementSpeed, 3);
        // It walks toward, aims at and shoots the enemy; the bullets are the owner's and pass the copy.
        float startX = copy.transform.position.x;
        Assert.True(EngineLoop.RunUntil(() => Bullets(p[0]).Length > 0, 1f));
        Assert.True(EngineLoop.RunUntil(() => p[1].data.health < 100f, 1f));
        Assert.True(copy.transform.position.x > startX + 5f);
        Assert.True(data.aimDirection.x > 0.99f);
        Assert.Equal(45f, p[1].data.health, 3);
        Assert.False(data.dead);
        // It jumps at an enemy above it.
        p[1].transform.position = copy.transform.position + new Vector3(8f, 6f, 0f);
        Assert.True(EngineLoop.RunUntil(() => data.playerVel.velocity.y > 5f, 0.3f));
        // It blocks when an enemy is near.
        p[1].transform.position = new Vector3(copy.transform.position.x + 4f, 0.5f, 0f);
        Assert.True(EngineLoop.RunUntil(() => data.block.IsBlocking(), 0.1f));
    }

    [Fact]
    public void DuplicateCopiesAreCappedByCardsSpendCopiedLivesAndGoWithTheOwnerOrTheCard()
    {
        var p = Battle(2, "Duplicate");
        p[0].data.stats.remainingRespawns = 1;
        Block(p[0]);
        EngineLoop.RunFrame();
        DuplicateClone clone = Object.FindObjectsOfType<DuplicateClone>().Single();
        CharacterData data = clone.GetComponent<CharacterData>();
        // One extra life copied from the owner: the first hit costs it, the second kills the copy.
        data.healthHandler.CallTakeDamage(new Vector2(-10f, 0f), clone.transform.position, null, p[1]);
        Assert.True(data.dead);
        EngineLoop.Run(1.1f);
        Assert.False(data.dead);
        Assert.Equal(1f, data.health);
        data.healthHandler.CallTakeDamage(new Vector2(-10f, 0f), clone.transform.position, null, p[1]);
        EngineLoop.RunFrame();
        Assert.True(clone == null);

        // At most one copy per Duplicate card.
        EngineLoop.Run(3f);
        Block(p[0]);
        EngineLoop.RunFrame();
        Assert.Single(Object.FindObjectsOfType<DuplicateClone>());
        EngineLoop.Run(4f);
        Block(p[0]);
        EngineLoop.RunFrame();
        DuplicateClone older = Object.FindObjectsOfType<DuplicateClone>().Single();
        Play.Pick(p[0], "Duplicate");
        EngineLoop.Run(4f);
        Block(p[0]);
        EngineLoop.RunFrame();
        Assert.Equal(2, Object.FindObjectsOfType<DuplicateClone>().Length);

        // Losing one of two cards removes the newest copy, losing the last removes the other; so does the owner's death.
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(p[0], new[] { 1 });
        EngineLoop.RunFrame();
        Assert.Same(older, Object.FindObjectsOfType<DuplicateClone>().Single());
        ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(p[0], new[] { 0 });
        EngineLoop.RunFrame();
        Assert.Empty(Object.FindObjectsOfType<DuplicateClone>());
        Play.Pick(p[0], "Duplicate");
        EngineLoop.Run(4f);
        Block(p[0]);
        EngineLoop.RunFrame();
        Assert.Single(Object.FindObjectsOfType<DuplicateClone>());
        EngineLoop.Run(0.3f);
        p[0].data.healthHandler.CallTakeDamage(new Vector2(200f, 0f), p[0].transform.position, null, p[1]);
        EngineLoop.RunFrame();
        Assert.Empty(Object.FindObjectsOfType<DuplicateClone>());
    }
}
