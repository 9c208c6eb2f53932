namespace Frontline.Core.Save;

using System;

/// Anything that should make a save refused outright.
public sealed class SaveFormatException : Exception
{
    /// <summary>
    /// inner is optional, so a refusal can be raised from a plain check or wrap the parse error
    /// behind it.
    /// </summary>
    public SaveFormatException(string message, Exception inner = null) : base(message, inner) { }
}
