namespace Frontline.Core.Save;

using System;

/// The field first appears in save version Version: reading an older save leaves it at its default.
[AttributeUsage(AttributeTargets.Field)]
public sealed class SaveSinceAttribute : Attribute
{
    public int Version { get; }
    public SaveSinceAttribute(int version) => Version = version;
}

/// The field is never written to a save and is rebuilt after loading.
[AttributeUsage(AttributeTargets.Field)]
public sealed class TransientAttribute : Attribute { }
