using UnityEngine;

namespace QuaroLia {
  /// <summary> An estimate of a car's profile at certain distance ahead on the track </summary>
  public struct RacingSpan {
    /// <summary>closest span ahead</summary>
    public ServerCar.SpanBlockers Blocked;

    /// <summary> A metric of how long we'll have been travelling when we get to the span, counting brake usage</summary>
    public float Time;

    /// <summary>metric of where our line is relative to the outer and inner line between this span and the next, [0,1]</summary>
    public float Line;

    /// <summary>
    /// Index of the track span that this estimate refers to.
    /// </summary>
    public short TrackSpan;
    /// <summary>
    /// Top speed allowed at this span.
    /// </summary>
    public float MaxSpeed;

    /// <summary> The circularity of the surface at the current span
    /// A value of '1' is a straight line while 0 is a circle.
    /// </summary>
    public float Radius;
  }
}
