namespace Frontline.Core.World;

using Clipper2Lib;

/// A crossing of a road or railway over a river; LineId and SegmentIndex name the line and its segment.
public sealed class Bridge
{
    public int Id;
    public Point64 Position;
    public BridgeKind Kind;
    public int LineId;
    public int SegmentIndex;
}
