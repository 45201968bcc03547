/*
 * Extra per-car tick state: 2D velocity, acceleration and momentum, yaw terms, pedal inputs,
 * tyres, driving style, pit flag, rank and track distance.
 */
using UnityEngineNetStandard;

namespace QuaroLia.Messages {
  public struct CarTickAdjunct {
    public HVector2 velocity;
    public HVector2 acceleration;
    public HVector2 momentum;
    public float yaw_momentum;
    public float yaw_acceleration;
    public float badStartFactor;
    public bool pittingThisLap;
    public float accelerator;
    public float brake;
    public ETyreType tyres;
    public EDrivingStyle drivingStyle;
    public int raceRank;
    public float trackDistance;
  }
}
