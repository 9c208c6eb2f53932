/*
 * Declares internal Bottom, Middle and Top positions, numbered 0 to 2.
 */
namespace Clipper2Lib;

internal enum HorzPosition
{
    Bottom,
    Middle,
    Top
}
