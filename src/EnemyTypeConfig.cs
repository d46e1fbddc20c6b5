/*
 * Godot resource describing one enemy type: its scene, earliest wave, difficulty cost, stat
 * multipliers and role tags packed into an integer bitmask.
 */
using System;
using System.Collections.Generic;
using Godot;

[GlobalClass]
public partial class EnemyTypeConfig : Resource
{
    [Export] public string Id = "zombie_basic";
    [Export] public PackedScene EnemyScene;

    [Export] public int MinWave = 1;
    [Export] public float DifficultyCost = 1f;
    /// <summary>
    /// The flag names follow EnemyTag's order, so the editor's first checkbox sets bit 0 (Melee).
    /// </summary>
    [Export(PropertyHint.Flags, "Melee,Ranged,Tank,Support,Fast,Swarm")]
    public int TagsMask { get; set; } = 0;
    /// <summary>
    /// True if any bit of the given tag is set in the mask.
    /// </summary>
    public bool HasTag(EnemyTag tag) => (TagsMask & (int)tag) != 0;

    [Export] public float HealthMultiplier = 1f;
    [Export] public float DamageMultiplier = 1f;
    [Export] public float MoveSpeedMultiplier = 1f;

    public string[] Tags
    {
        get
        {
            var list = new List<string>();
            // For example, a TagsMask of 5 gives Melee and Tank, in ascending bit order.
            foreach (EnemyTag t in Enum.GetValues(typeof(EnemyTag)))
            {
                if (t == EnemyTag.None) continue;
                if (HasTag(t)) list.Add(t.ToString());
            }
            return list.ToArray();
        }
    }

    public string Name => Id;
}
