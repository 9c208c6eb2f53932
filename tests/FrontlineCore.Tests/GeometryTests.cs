using Frontline.Core.Geometry;
using Xunit;

namespace Frontline.Core.Tests;

public class GeometryTests
{
    [Fact]
    public void DeterministicRandom_SameSeedGivesSameSequenceAndRangeStaysInBounds()
    {
        var a = new DeterministicRandom(42);
        var b = new DeterministicRandom(42);
        for (int i = 0; i < 100; i++)
        {
            long x = a.Range(3, 9);
            Assert.Equal(x, b.Range(3, 9));
            Assert.InRange(x, 3, 9);
        }
        Assert.NotEqual(new DeterministicRandom(1).NextULong(), new DeterministicRandom(2).NextULong());
    }
}
