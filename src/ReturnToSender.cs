/*
 * Card that turns nearby enemy bullets back toward their shooters when its holder blocks, at the
 * price of a 25% longer block cooldown. A Harmony postfix on Block.RPCA_DoBlock calls Pulse on the
 * first default block of a living holder. Pulse shows a ring and picks each enemy bullet within
 * Radius. Offline it redirects the bullet directly. Online the client that owns the bullet's view
 * sends Redirect with the view id, defender id and new velocity, and each receiving client applies
 * the same change through ApplyRedirect.
 */
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;

public class ReturnToSender : CustomCard
{
    /// <summary>
    /// Used both for the size of the visual ring and for the squared-distance test in Pulse.
    /// </summary>
    internal const float Radius = 5f;

    protected override string GetTitle()
    {
        return "Return to Sender";
    }

    protected override string GetDescription()
    {
        return "Block to send nearby enemy bullets back.";
    }

    protected override CardInfo.Rarity GetRarity()
    {
        return CardInfo.Rarity.Rare;
    }

    protected override CardThemeColor.CardThemeColorType GetTheme()
    {
        return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    protected override GameObject GetCardArt()
    {
        return AnimatedCardArt.GetArt("ReturnToSender");
    }

    protected override CardInfoStat[] GetStats()
    {
        return new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Range",
                amount = "5"
            },
            new CardInfoStat
            {
                positive = false,
                stat = "Block cooldown",
                amount = "+25%"
            }
        };
    }

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
    {
        // Matches the "+25%" block cooldown shown in the stats.
        block.cdMultiplier = 1.25f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData characterData, HealthHandler healthHandler, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
    }

    internal static void Pulse(Player defender)
    {
        CombatPulseVisual.Spawn(defender.transform.position, Radius, new Color(0.3f, 0.85f, 1f, 0.8f));
        foreach (var bullet in Object.FindObjectsOfType<ProjectileHit>())
        {
            var owner = bullet.ownPlayer;
            // Skips bullets with no owner and bullets from the defender's own team, including the
            // defender's own shots.
            if (owner == null || owner.teamID == defender.teamID)
                continue;
            // The cast drops z so distance is measured in the 2D plane, and squared values avoid a
            // square root. For example, an offset of (3, 4) gives 25, which is not over 25, so the
            // bullet is kept.
            if (((Vector2)(bullet.transform.position - defender.transform.position)).sqrMagnitude > Radius * Radius)
                continue;

            var transform = bullet.GetComponent<MoveTransform>();
            var view = bullet.GetComponent<PhotonView>();
            if (transform == null || !transform.isActiveAndEnabled)
                continue;
            bool local = PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom;
            // Online only the bullet's owner sends the RPC, so each bullet is redirected once
            // rather than once per client.
            if (!local && (view == null || !view.IsMine))
                continue;

            // Aims from the bullet back at its shooter. If the two are within 0.01 units, the
            // bullet's own velocity is reversed instead.
            Vector2 velocity = owner.transform.position - bullet.transform.position;
            if (velocity.sqrMagnitude < 0.0001f)
                velocity = -transform.velocity;
            // Keeps the bullet's speed and changes only its direction. For example, speed 40 with
            // direction (0, 1) gives (0, 40).
            Vector2 redirected = velocity.normalized * transform.velocity.magnitude;
            if (local)
                ApplyRedirect(bullet, defender, redirected);
            else
                NetworkingManager.RPC(typeof(ReturnToSender), nameof(Redirect), view.ViewID, defender.playerID, redirected);
        }
    }

    [UnboundRPC]
    public static void Redirect(int bulletId, int defenderId, Vector2 velocity)
    {
        // The bullet may already be gone when the RPC arrives; then nothing happens.
        var view = PhotonView.Find(bulletId);
        if (view == null)
            return;
        var bullet = view.GetComponent<ProjectileHit>();
        // Finds the defender by playerID; if no player matches or the bullet has no ProjectileHit,
        // nothing is changed.
        foreach (var player in PlayerManager.instance.players)
            if (player != null && player.playerID == defenderId && bullet != null)
            {
                ApplyRedirect(bullet, player, velocity);
                return;
            }
    }

    private static void ApplyRedirect(ProjectileHit bullet, Player defender, Vector2 velocity)
    {
        var transform = bullet.GetComponent<MoveTransform>();
        if (transform == null || !bullet.gameObject.activeInHierarchy)
            return;
        // Updates the hit bookkeeping before the velocity changes: the owner is removed, the
        // defender is added, and sinceReflect is reset to 0.
        bullet.RemoveOwnPlayerFromPlayersHit();
        bullet.AddPlayerToHeld(defender.data.healthHandler);
        bullet.sinceReflect = 0f;
        transform.velocity = velocity;
        // Skipped for zero velocity because Unity cannot build a look rotation from a zero vector.
        if (velocity.sqrMagnitude > 0f)
            bullet.transform.rotation = Quaternion.LookRotation(velocity, Vector3.forward);
        var trail = bullet.GetComponent<RayCastTrail>();
        if (trail != null)
            trail.WasBlocked();
        var attack = bullet.GetComponent<SpawnedAttack>();
        if (attack != null)
            attack.SetColor(new Color(0.3f, 0.85f, 1f, 1f));
    }
}

[HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
internal static class ReturnToSenderBlockPatch
{
    private static void Postfix(Block __instance, bool firstBlock, BlockTrigger.BlockTriggerType triggerType)
    {
        // Only the first block of a default trigger pulses, so other block triggers do nothing.
        if (!firstBlock || triggerType != BlockTrigger.BlockTriggerType.Default)
            return;
        var player = __instance.GetComponent<Player>();
        // A dead holder, or a player without the card, does nothing.
        if (CombatCardEffects.IsAlive(player) && CombatCardEffects.Has<ReturnToSender>(player))
            ReturnToSender.Pulse(player);
    }
}
