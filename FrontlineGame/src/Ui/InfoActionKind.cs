namespace Frontline.Game.Ui
{
    /// <summary>
    /// The action the info panel offers for the selection: upgrade a city, demolish or repair a bridge.
    /// </summary>
    public enum InfoActionKind
    {
        None,
        Upgrade,
        Demolish,
        Repair
    }
}
