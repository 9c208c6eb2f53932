namespace Frontline.Core.Save;

/// JSON header, decoded on its own — every slot row needs one without
/// deserialising the viewport.
public sealed class SaveMeta
{
    public string Name = "";
    public string CountryName = "";
    public int PlayerCountry;
    public string GameDate = "";
    public long Tick;
    public double PlayHours;
    // Written back as the lobby's own names rather than inventing a third
    // scale; a save that predates them reads as the lobby's defaults.
    public int Difficulty = 1;       // 0 Recruit · 1 Colonel · 2 Marshal
    /// <summary>
    /// A seed of 1 is used when a save gives none.
    /// </summary>
    public ulong Seed = 1;
    public long SavedAtUtcTicks;
    /// <summary>
    /// CameraHeight starts at 1000 so a missing value still gives a usable view.
    /// </summary>
    public float CameraX, CameraY, CameraHeight = 1000f, Yaw;
}
