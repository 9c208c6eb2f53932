namespace Frontline.Game.Ui
{
    /// <summary>
    /// Look of a text button: the accent action, a plain one, or a warning/destructive one.
    /// </summary>
    public enum ButtonStyle
    {
        Neutral,
        Primary,
        Warn,
        Danger
    }

    /// <summary>
    /// Surface of a framed panel: a row card, a control face, a sunken value chip, a tooltip or the top bar.
    /// </summary>
    public enum FrameStyle
    {
        Card,
        Control,
        Inset,
        Tooltip,
        TopBar
    }

    /// <summary>
    /// UI sound kinds; UiSound indexes its arrays of nine by this value, in this order.
    /// </summary>
    public enum UiSfx
    {
        Hover,
        Click,
        Toggle,
        Open,
        Close,
        Confirm,
        Error,
        Notify,
        Alert
    }
}
