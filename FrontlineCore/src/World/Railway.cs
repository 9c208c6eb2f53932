namespace Frontline.Core.World;

using Clipper2Lib;

/// A railway between two cities: the rail twin of <see cref="Road"/>.
public sealed class Railway
{
    public int Id;
    public string Name;
    public CityId A, B;
    public Path64 Line;
}
