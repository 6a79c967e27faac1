// Stand-in for the game's own block (shield) types: Block, BlockTrigger. Not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BlockTrigger
{
    public enum BlockTriggerType
    {
        Default,
        Echo
    }
}

/// <summary>
/// On the player root (base values) and on card objects (neutral: cdMultiplier 1, additions 0).
/// TryBlock → RPCA_DoBlock → IDoBlock (one frame later) → DoBlock → BlockAction; additionalBlocks
/// repeat it 0.1 s apart (firstBlock false). IsBlocking/TryBlockMe are true for blockDuration after a block.
/// </summary>
public class Block : MonoBehaviour
{
    public const float BaseCooldown = 4f;
    public const float AdditionalBlockDelay = 0.1f;

    public float cooldown = BaseCooldown;       // seconds; Cooldown() = cooldown × cdMultiplier + cdAdd
    public float cdMultiplier = 1f;
    public float cdAdd;
    public float healing;                       // health restored per block
    public float forceToAdd;                    // push along the aim per block
    public float forceToAddUp;                  // push upward per block
    public int additionalBlocks;
    public float blockDuration = 0.3f;          // seconds a block protects
    public List<GameObject> objectsToSpawn = new List<GameObject>();
    public Action<BlockTrigger.BlockTriggerType> BlockAction;

    // Per-block state (Duplicate does not copy these names).
    public float sinceBlock = float.MaxValue;   // seconds since the last block
    public float counter = float.MaxValue;      // seconds since the cooldown started
    public bool active;                         // a block is on its way (RPCA_DoBlock until DoBlock)

    private CharacterData data;

    private void Awake()
    {
        data = GetComponent<CharacterData>();
    }

    // Coroutines stop with the object, so a block on its way is dropped.
    private void OnDisable()
    {
        active = false;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        sinceBlock += dt;
        counter += dt;
    }

    public float Cooldown()
    {
        return cooldown * cdMultiplier + cdAdd;
    }

    /// <summary>Blocks when the cooldown has passed (the player's shield button).</summary>
    public void TryBlock()
    {
        if (data != null && (data.dead || !data.isPlaying)) return;
        if (active || counter < Cooldown()) return;
        RPCA_DoBlock(true, false, BlockTrigger.BlockTriggerType.Default, Vector3.zero, false);
    }

    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        if (firstBlock && !dontSetCD) counter = 0f;
        if (firstBlock)
            for (int i = 0; i < additionalBlocks; i++)
                StartCoroutine(DelayBlock(AdditionalBlockDelay * (i + 1), triggerType, useBlockPos, onlyBlockEffects));
        StartCoroutine(IDoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects));
    }

    private IEnumerator DelayBlock(float delay, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        yield return new WaitForSeconds(delay);
        RPCA_DoBlock(false, true, triggerType, useBlockPos, onlyBlockEffects);
    }

    public IEnumerator IDoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        active = true;
        try
        {
            yield return null;
            DoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects);
        }
        finally
        {
            active = false;
        }
    }

    public void DoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        sinceBlock = 0f;
        Vector3 position = useBlockPos == Vector3.zero ? transform.position : useBlockPos;
        if (!onlyBlockEffects && data != null)
        {
            if (healing > 0f && !data.dead) data.health = Mathf.Min(data.maxHealth, data.health + healing);
            if (data.playerVel != null && (forceToAdd != 0f || forceToAddUp != 0f))
            {
                Vector3 aim = data.aimDirection;
                data.playerVel.velocity += new Vector2(aim.x, aim.y) * forceToAdd + new Vector2(0f, forceToAddUp);
            }
        }
        if (objectsToSpawn != null)
        {
            foreach (GameObject template in objectsToSpawn)
            {
                if (template == null) continue;
                GameObject spawned = Instantiate(template);
                spawned.transform.position = position;
                SpawnedAttack attack = spawned.GetComponent<SpawnedAttack>();
                if (attack != null && data != null) attack.spawner = data.player;
                Destroy(spawned, ProjectileHit.EffectLifetime);
            }
        }
        BlockAction?.Invoke(triggerType);
    }

    public bool IsBlocking()
    {
        return sinceBlock < blockDuration;
    }

    /// <summary>Whether this player's shield stops what hits it (a bullet, from forward, at hitPos).</summary>
    public bool TryBlockMe(GameObject toBlock, Vector3 forward, Vector3 hitPos)
    {
        return sinceBlock < blockDuration;
    }

    public void ResetStats()
    {
        cooldown = BaseCooldown;
        cdMultiplier = 1f;
        cdAdd = 0f;
        healing = 0f;
        forceToAdd = 0f;
        forceToAddUp = 0f;
        additionalBlocks = 0;
        blockDuration = 0.3f;
        objectsToSpawn = new List<GameObject>();
    }
}
