using UnityEngine;

namespace Cymerio.Duels {
  /// Geometry destination: receives map shapes to build or draw.
  internal interface IMapSink {
    /// <summary>
    /// Every int mat is a palette slot of the map being drawn.
    /// </summary>
    void Box(Vector3 min, Vector3 max, int mat);                              // unyawed AABB
    void Turned(Vector3 center, float yaw, Vector3 size, int mat);            // box turned yaw degrees about its center
    void Tilt(Vector3 from, Vector3 to, float width, float thick, int mat);   // a ramp as a thin box
    void Gable(float x0, float x1, float z0, float z1, float apexZ, float y0, float y1, int mat); // pitched roof
    void Slope(Vector3 from, Vector3 to, float width);                        // sloped ramp
    void Sign(Vector3 at, float yaw, string text, float size, Color color, Vector2 box); // wall sign
    void Invisible(Vector3 min, Vector3 max); // an invisible box
    /// <summary>
    /// Apothem is the distance from the centre to a flat side, not to a corner.
    /// </summary>
    void Octagon(Vector3 center, float apothem, float y0, float y1, int mat);                                      // a vertical octagonal column
  }
}
