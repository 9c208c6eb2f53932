/*
 * Lists the outcomes Clipper.Triangulate reports; MeshBuilder uses only success with triangles.
 */
namespace Clipper2Lib
{
  public enum TriangulateResult
  {
    success,
    fail,
    noPolygons,
    pathsIntersect
  }
}
