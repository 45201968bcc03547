/*
 * Byte enums for weather type, driver feedback prompts and their actions, when a prompt may
 * reappear, and the surface under a wheel.
 */
using UnityEngine;

public enum WeatherType : byte {
  None,
  Sunny,
  PartlyCloudy,
  Cloudy,
  LightRain,
  HeavyRain
}

namespace QuaroLia {
  public enum EFeedbackId: byte {
    LowFuel,
    RainWarning,
    TooMuchFuel,
    SafetyCarOut,
    LowTyres,
    Breakdown,
    OutOfFuel
  }

  public enum EFeedbackActionId: byte {
    SlowDown,
    SpeedUp,
    PitStop,
    PitStopWet,
    None
  }

  public enum EFeedbackReappearanceType: byte {
    Always,
    OnlyIfDismissed,
    OnlyIfConfirmed,
    Never
  }

  public enum WheelSurface: byte {
    TrackDry,
    TrackDamp,
    TrackWet,
    Gravel,
    Grass
  }
}
