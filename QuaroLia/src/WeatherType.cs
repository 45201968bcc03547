/// <summary>
/// Extension checks on WeatherType: HeavyRain and LightRain count as rainy, and every other value
/// counts as dry.
/// </summary>
public static class WeatherTypeExtension
{
  public static bool IsRainy(this WeatherType weatherType)
  {
    return (weatherType == WeatherType.HeavyRain || weatherType == WeatherType.LightRain);
  }

  public static bool IsDry(this WeatherType weatherType)
  {
    return !IsRainy(weatherType);
  }
}
