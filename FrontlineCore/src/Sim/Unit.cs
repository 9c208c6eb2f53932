namespace Frontline.Core.Sim;

using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.World;

public readonly struct UnitId : IEquatable<UnitId>
{
    public readonly int Value;
    public UnitId(int value) => Value = value;
    /// <summary>
    /// -1 marks no unit, since real ids start at 0; ToString prints None for any negative value.
    /// </summary>
    public static readonly UnitId None = new(-1);
    public bool Equals(UnitId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is UnitId u && Equals(u);
    /// <summary>
    /// The raw id is its own hash, so equal ids always hash equally.
    /// </summary>
    public override int GetHashCode() => Value;
    public static bool operator ==(UnitId a, UnitId b) => a.Value == b.Value;
    public static bool operator !=(UnitId a, UnitId b) => a.Value != b.Value;
    public override string ToString() => Value >= 0 ? $"Unit({Value})" : "Unit(None)";
}

/// A division.
public sealed class Unit
{
    public UnitId Id { get; internal set; }
    public CountryId Owner { get; internal set; }
    public string Name { get; internal set; }
    public Point64 Position { get; internal set; }
    /// <summary>
    /// Path is a live read-only view of PathList; movement intent exists only while a waypoint
    /// remains.
    /// </summary>
    public IReadOnlyList<Point64> Path => PathList;          // remaining waypoints
    public IReadOnlyList<Point64> OrderTargets => TargetList;

    public double Strength { get; internal set; }            // current manpower, this division
    public double MaxStrength { get; internal set; }
    public double Organization { get; internal set; }
    public double Supply { get; internal set; }
    public double EntrenchHours { get; internal set; }
    public UnitState State { get; internal set; }
    public bool Destroyed { get; internal set; }
    public TerrainType Terrain { get; internal set; }
    public bool HasMovementIntent => PathList.Count > 0;

    public DivisionTemplate Template { get; internal set; }

    /// Read-only view of the equipment count.
    public IReadOnlyList<double> Equipment => EquipmentHave;

    /// The authoritative equipment count, one slot per equipment kind.
    internal double[] EquipmentHave = new double[14];

    /// Rail-mounted is a movement mode, not a unit type: same Unit, same count.
    public bool RailTransport { get; internal set; }

    internal readonly List<Point64> PathList = new();
    internal readonly List<Point64> TargetList = new();

    /// Set by the engine each tick.
    internal readonly List<Unit> Contacts = new();
    
    // Raw hour-integrated fractions collapsed into integers once per tick.
    internal double CurSoftA, CurSoftB, CurHardA, CurHardB, CurDefense, CurBreakthrough;
    /// <summary>
    /// Unit state below is internal engine bookkeeping and is not part of the public view.
    /// </summary>
    internal Point64 LastCapturePoint;
    // Where this unit withdraws to on retreat.
    internal Point64 RetreatTarget;
    // Unrounded terrain walk position.
    internal Point64 TerrainPosition;
    internal bool TerrainValid;
    internal bool MovedThisTick;
    /// <summary>
    /// The previous tick's movement is kept so a change between ticks can be detected.
    /// </summary>
    internal bool MovedLastTick;
    // Combat cache
    internal double Power;
    internal int FightingContacts;
    /// <summary>
    /// Damage builds up here during a tick, separate from Strength and Organization.
    /// </summary>
    internal double DamageStrength, DamageOrg;
}
