/*
 * Turns a kill count k into factors: power 1.3^k, an interval that is its reciprocal, and a block
 * cooldown of 0.7^k. For example, 2 kills give 1.69, about 0.59 and 0.49.
 */
using System;

/// <summary>Battle-only kill arithmetic.</summary>
internal sealed class VeteranSoldierBonuses
{
    internal int Kills { get; private set; }
    internal float Power => (float)Math.Pow(1.3, Kills);
    internal float Interval => 1f / Power;
    internal float BlockCooldown => (float)Math.Pow(0.7, Kills);
    internal void EarnKill() { Kills++; }
    internal void Reset() { Kills = 0; }
}
