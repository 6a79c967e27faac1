/*
 * Reroutes the projectile setup calls inside Gun.FireBurst so that bullets from a gun carrying a
 * DuplicateGun are set up for that gun's clone. TargetMethod points Harmony at the burst
 * iterator's MoveNext. Transpiler turns the six expected setup calls into static calls that also
 * receive the Gun. Each helper checks for DuplicateGun: without one, the original call runs; with
 * one, Init marks the clone's owner as the shooter and stops the bullet from touching the clone.
 * Online, SendInit swaps the Photon RPC for InitializeBullet, which other clients run against
 * their own copy of the clone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

[HarmonyPatch]
internal static class DuplicateBurstPatch
{
    /// <summary>
    /// Harmony patches the iterator's MoveNext, because that is where the body of FireBurst runs.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Gun), "FireBurst"));
    }

    /// <summary>
    /// Each matched call keeps its original arguments on the stack. Two inserted instructions push
    /// the Gun, and the call becomes static, taking the original instance, the original arguments
    /// and then the Gun.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original)
    {
        // The iterator's field holding the Gun that FireBurst was started on; ldarg.0 followed by
        // ldfld reads it at run time.
        FieldInfo gunField = AccessTools.Field(original.DeclaringType, "<>4__this");
        int rpcCalls = 0;
        int offlineCalls = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            MethodInfo replacement = null;
            MethodInfo invoked = instruction.operand as MethodInfo;
            if (invoked != null)
            {
                // Only the RPC overload whose second parameter is an RpcTarget matches, so the
                // stack lines up with SendInit's (projectile, method, target, args) parameters.
                if (invoked.DeclaringType == typeof(PhotonView)
                    && invoked.Name == "RPC"
                    && invoked.GetParameters()[1].ParameterType == typeof(RpcTarget))
                {
                    replacement = AccessTools.Method(typeof(DuplicateBurstPatch), nameof(SendInit));
                    rpcCalls++;
                }
                else if (invoked.DeclaringType == typeof(ProjectileInit))
                {
                    if (invoked.Name == "OFFLINE_Init")
                    {
                        replacement = AccessTools.Method(typeof(DuplicateBurstPatch), nameof(OfflineInit));
                    }
                    if (invoked.Name == "OFFLINE_Init_noAmmoUse")
                    {
                        replacement = AccessTools.Method(typeof(DuplicateBurstPatch), nameof(OfflineNoAmmo));
                    }
                    if (invoked.Name == "OFFLINE_Init_SeparateGun")
                    {
                        replacement = AccessTools.Method(typeof(DuplicateBurstPatch), nameof(OfflineSeparate));
                    }
                    if (replacement != null)
                    {
                        offlineCalls++;
                    }
                }
            }

            if (replacement != null)
            {
                // Labels and exception blocks move onto the first inserted instruction, so any
                // jump that targeted the call now lands before the Gun is pushed and still finds
                // it on the stack.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldfld, gunField);
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }

        // This check runs only after the last instruction is yielded. Unless there are exactly
        // three RPC calls and three offline calls, the patch fails instead of applying a partial
        // rewrite.
        if (rpcCalls != 3 || offlineCalls != 3)
        {
            throw new InvalidOperationException("Duplicate: unexpected Gun.FireBurst projectile initialization layout.");
        }
    }

    /// <summary>
    /// Stands in for PhotonView.RPC. Without a DuplicateGun, the original RPC is sent unchanged.
    /// With one, the original RPC is not sent: other clients get InitializeBullet, and the bullet
    /// is set up locally.
    /// </summary>
    private static void SendInit(
        PhotonView projectile,
        string method,
        RpcTarget target,
        object[] args,
        Gun gun)
    {
        DuplicateGun duplicate = gun.GetComponent<DuplicateGun>();
        if (duplicate == null)
        {
            projectile.RPC(method, target, args);
            return;
        }

        // RPCA_Init_SeparateGun carries one extra value before count, so count, damage and seed
        // are read one slot later: count is args[1] normally and args[2] for that method.
        int offset = method == nameof(ProjectileInit.RPCA_Init_SeparateGun) ? 1 : 0;
        // The clone's view id travels along so receivers can find their own copy of the clone.
        // useAmmo is false only for RPCA_Init_noAmmoUse.
        NetworkingManager.RPC(
            typeof(DuplicateBurstPatch),
            nameof(InitializeBullet),
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            projectile.ViewID,
            duplicate.Clone.Data.view.ViewID,
            (int)args[1 + offset],
            (float)args[2 + offset],
            (float)args[3 + offset],
            method != nameof(ProjectileInit.RPCA_Init_noAmmoUse));
        Init(
            gun,
            projectile.gameObject,
            (int)args[1 + offset],
            (float)args[2 + offset],
            (float)args[3 + offset],
            method != nameof(ProjectileInit.RPCA_Init_noAmmoUse));
    }

    [UnboundRPC]
    public static void InitializeBullet(
        int projectileId,
        int cloneId,
        int count,
        float damage,
        float seed,
        bool useAmmo)
    {
        PhotonView projectileView = PhotonView.Find(projectileId);
        PhotonView cloneView = PhotonView.Find(cloneId);
        DuplicateClone clone = cloneView == null ? null : cloneView.GetComponent<DuplicateClone>();
        if (projectileView == null)
        {
            return;
        }
        // A bullet whose clone is missing or dead on this client is deactivated and destroyed
        // instead of being initialized.
        if (clone == null || clone.IsDead)
        {
            projectileView.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(projectileView.gameObject);
            return;
        }
        Init(
            clone.Data.weaponHandler.gun,
            projectileView.gameObject,
            count,
            damage,
            seed,
            useAmmo);
    }

    /// <summary>
    /// Shared by the online and offline paths. The gun must carry a DuplicateGun, because its Clone
    /// is read without a null check.
    /// </summary>
    private static void Init(
        Gun gun,
        GameObject projectile,
        int count,
        float damage,
        float seed,
        bool useAmmo)
    {
        DuplicateClone clone = gun.GetComponent<DuplicateGun>().Clone;
        // Assigned before BulletInit, so the bullet is set up with the clone's owner as the gun's
        // player.
        gun.player = clone.Owner;
        gun.BulletInit(projectile, count, damage, seed, useAmmo);

        ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
        if (hit != null)
        {
            // Adds the clone's HealthHandler to the projectile's private playersHit list, read
            // through reflection. The Contains check keeps it from being listed twice.
            List<HealthHandler> playersHit = AccessTools.Field(typeof(ProjectileHit), "playersHit")
                .GetValue(hit) as List<HealthHandler>;
            if (!playersHit.Contains(clone.Data.healthHandler))
            {
                playersHit.Add(clone.Data.healthHandler);
            }
        }

        // Ignores collision for every projectile and clone collider pair: two projectile colliders
        // and three clone colliders give six calls.
        Collider2D[] projectileColliders = projectile.GetComponentsInChildren<Collider2D>();
        Collider2D[] cloneColliders = clone.GetComponentsInChildren<Collider2D>();
        foreach (Collider2D projectileCollider in projectileColliders)
        {
            foreach (Collider2D cloneCollider in cloneColliders)
            {
                Physics2D.IgnoreCollision(projectileCollider, cloneCollider);
            }
        }
    }

    /// <summary>
    /// Mirrors OFFLINE_Init, with the ProjectileInit instance first and the Gun last, matching the
    /// stack the transpiler builds.
    /// </summary>
    private static void OfflineInit(
        ProjectileInit projectile,
        int sender,
        int count,
        float damage,
        float seed,
        Gun gun)
    {
        if (gun.GetComponent<DuplicateGun>() != null)
        {
            Init(gun, projectile.gameObject, count, damage, seed, true);
        }
        else
        {
            // Without a DuplicateGun, the original method runs through reflection with the same
            // arguments.
            AccessTools.Method(typeof(ProjectileInit), nameof(ProjectileInit.OFFLINE_Init))
                .Invoke(projectile, new object[] { sender, count, damage, seed });
        }
    }

    private static void OfflineNoAmmo(
        ProjectileInit projectile,
        int sender,
        int count,
        float damage,
        float seed,
        Gun gun)
    {
        if (gun.GetComponent<DuplicateGun>() != null)
        {
            Init(gun, projectile.gameObject, count, damage, seed, false);
        }
        else
        {
            AccessTools.Method(typeof(ProjectileInit), nameof(ProjectileInit.OFFLINE_Init_noAmmoUse))
                .Invoke(projectile, new object[] { sender, count, damage, seed });
        }
    }

    /// <summary>
    /// gunId is passed on only along the plain path. The duplicate path uses the Gun read from the
    /// iterator.
    /// </summary>
    private static void OfflineSeparate(
        ProjectileInit projectile,
        int sender,
        int gunId,
        int count,
        float damage,
        float seed,
        Gun gun)
    {
        if (gun.GetComponent<DuplicateGun>() != null)
        {
            Init(gun, projectile.gameObject, count, damage, seed, true);
        }
        else
        {
            AccessTools.Method(typeof(ProjectileInit), nameof(ProjectileInit.OFFLINE_Init_SeparateGun))
                .Invoke(projectile, new object[] { sender, gunId, count, damage, seed });
        }
    }
}
