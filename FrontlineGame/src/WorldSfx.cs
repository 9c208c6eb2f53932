namespace Frontline.Game
{
    /// <summary>
    /// One-shot world sounds; WorldSound indexes its arrays of seven by this value, in this order.
    /// </summary>
    public enum WorldSfx
    {
        TankShot,
        Autocannon,
        Howitzer,
        Impact,
        Explosion,
        AirBurst,
        SamLaunch
    }

    /// <summary>
    /// Ambient loops; WorldSound indexes its arrays of five by this value, in this order.
    /// </summary>
    public enum WorldLoop
    {
        Wind,
        Rumble,
        Jet,
        MusicCalm,
        MusicWar
    }
}
