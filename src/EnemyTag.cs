/*
 * Bit flags for enemy roles; each value uses its own bit, so they combine.
 */
using System;
[Flags]
public enum EnemyTag
{
    None    = 0,
    Melee   = 1 << 0,
    Ranged  = 1 << 1,
    Tank    = 1 << 2,      
    Support = 1 << 3,      
    Fast    = 1 << 4,
    Swarm   = 1 << 5
}
