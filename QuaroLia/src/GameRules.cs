/*
 * Holds the tuning defaults for the race simulation: speed curves, surface and tyre friction, tyre
 * wear, fuel use, aerodynamics, driver and component ranges, reliability, damage, qualifying, race
 * timing and crate unlock times. Every field has an initializer, so a JSON file read by
 * DataService.GetRules only needs to carry the values it changes. The Unity Tooltip, Header and
 * Range attributes shape only how the inspector shows and edits the fields, so values loaded from
 * JSON are not held to those ranges. A few methods turn the stored values into derived numbers for
 * callers: a temperature scale, a score per rank, extra fuel, fuel per lap and tyre range in
 * meters.
 */
using System;
using Zalnovia.Core;
using UnityEngine;
using UnityEngineNetStandard;

namespace QuaroLia
{
	/// <summary>
	/// Central tuning for the race simulation, serialized so it can be edited and loaded from JSON.
	/// </summary>
	[Serializable]
	public class GameRules
	{
		// Basic speed calculation
		public KphValue GearingAccel = new KphValue()
		{
			Kph_400 = 17,
			Kph_300 = 9.4f,
			Kph_200 = 3.8f,
			Kph_100 = 2.1f,
		};

		public KphValue GearingSpeed = new KphValue()
		{
			Kph_400 = 15,
			Kph_300 = 8.4f,
			Kph_200 = 4.4f,
			Kph_100 = 2.4f,
		};

		public KphValue Braking = new KphValue()
		{
			Kph_400 = 4f,
			Kph_300 = 3f,
			Kph_200 = 2f,
			Kph_100 = 1f,
		};

		/// <summary>
		/// The default array has 15 zero entries, so GetScoreForRank reads index 0 to 14 until real
		/// scores are loaded.
		/// </summary>
		[Tooltip("How many points will each race rank grant its player.\n" +
		         "Element 1 = First place\n" +
		         "Element 14 = Last Place")]
		public int[] RankScores = new int[15];

		[Header("Track Wetness")]
		[Tooltip("Wetness Rate for Sunny - negative = getting dry, positive = getting wet")]
		public float SunnyWetnessRate = -1;

		[Tooltip("Wetness Rate for Partly Cloudy - negative = getting dry, positive = getting wet")]
		public float PartlyCloudyWetnessRate = -1;

		[Tooltip("Wetness Rate for Cloudy - negative = getting dry, positive = getting wet")]
		public float CloudyWetnessRate = -0.5f;

		[Tooltip("Wetness Rate for Light Rain - negative = getting dry, positive = getting wet")]
		public float LightRainWetnessRate = 0.5f;

		[Tooltip("Wetness Rate for Heavy Rain - negative = getting dry, positive = getting wet")]
		public float HeavyRainWetnessRate = 1f;

		[Header("AI")]
		[Tooltip("If travelling below this speed, drivers will evaluate less efficient routes to get past other cars")]
		public float AllowInefficientRoutesBelowThisSpeed = 30f; // kph

		/// <summary>
		/// Each TyreValue holds one factor per tyre type. Going from dry to damp to wet track, wet
		/// tyres drop only from 1 to 0.95 to 0.90, while soft tyres drop from 1 to 0.85 to 0.65.
		/// Gravel and grass use the same factor for every tyre type.
		/// </summary>
		[Header("Tyre Friction Modifiers")]
		public TyreValue TyreFrictionTrackDry = new TyreValue()
		{
			Soft = 1f,
			Hard = 0.96f,
			Wet = 1f,
		};

		public TyreValue TyreFrictionTrackDamp = new TyreValue()
		{
			Soft = 0.85f,
			Hard = 0.81f,
			Wet = 0.95f,
		};

		public TyreValue TyreFrictionTrackWet = new TyreValue()
		{
			Soft = 0.65f,
			Hard = 0.61f,
			Wet = 0.90f,
		};

		public TyreValue TyreFrictionGravel = new TyreValue()
		{
			Soft = 0.4f,
			Hard = 0.4f,
			Wet = 0.4f,
		};

		public TyreValue TyreFrictionGrass = new TyreValue()
		{
			Soft = 0.3f,
			Hard = 0.3f,
			Wet = 0.3f,
		};

		public TyreValue WornTyreFrictionScale = new TyreValue()
		{
			Soft = 0.9f,
			Hard = 0.9f,
			Wet = 0.9f,
		};

		/// <summary>
		/// These ranges are in kilometers per tyre type and driving style. GetTyreRangeMeters picks
		/// the table for the style and converts it to meters.
		/// </summary>
		[Header("Tyres Lifetime (Wear)")]
		public TyreValue TyreRangeKM_DrivingConserve = new TyreValue()
		{
			Soft = 11,
			Hard = 21,
			Wet = 14,
		};

		public TyreValue TyreRangeKM_DrivingNeutral = new TyreValue()
		{
			Soft = 10,
			Hard = 20,
			Wet = 13,
		};

		public TyreValue TyreRangeKM_DrivingAttack = new TyreValue()
		{
			Soft = 7,
			Hard = 17,
			Wet = 10,
		};

		/// <summary>
		/// GetFuelUsedPerLap returns one minus each delta, so Low 0.4 gives 0.6, Neutral 0.01 gives
		/// 0.99, and Overtake -0.8 gives 1.8 per lap.
		/// </summary>
		[Header("Fuel Consumption Settings")]
		public float FuelDelta_EngineLow = 0.4f;
		public float FuelDelta_EngineNeutral = 0.01f;
		public float FuelDelta_EngineOvertake = -0.8f;
		/// <summary>
		/// Multiplies the combined offset of driver and boost scales from 1 in GetExtraDriverFuel.
		/// </summary>
		public float FuelStatModifier = 3.0f; // How much effect higher/lower fuel stat will have on fuel use
		
		/// <summary>
		/// Each DrivingStyleValue holds one factor per driving style. Conserve and Neutral share
		/// the grip scale of 1, and only Attack raises it.
		/// </summary>
		public DrivingStyleValue DrivingStylePowerScale = new DrivingStyleValue()
		{
			Conserve = 0.8f,
			Neutral = 1.0f,
			Attack = 1.2f,
		};

		public DrivingStyleValue DrivingStyleOvertakeDistance = new DrivingStyleValue()
		{
			Conserve = 1f,
			Neutral = 1.1f,
			Attack = 1.5f,
		};

		public DrivingStyleValue DrivingStyleGripScale = new DrivingStyleValue()
		{
			Conserve = 1f,
			Neutral = 1f,
			Attack = 1.5f,
		};

		/// <summary>
		/// Both tables fall as the category moves from tight corners to long straights: drag from
		/// 1.4 to 1.0 and downforce from 1.2 to 0.8.
		/// </summary>
		[Header("Aerodynamics")] 
		public AerodynamicsValue Drag = new AerodynamicsValue()
		{
			TightCorners = 1.4f,
			Corners = 1.3f,
			Neutral = 1.2f,
			Straights = 1.1f,
			LongStraights = 1.0f,
		};

		public AerodynamicsValue Downforce = new AerodynamicsValue()
		{
			TightCorners = 1.2f,
			Corners = 1.1f,
			Neutral = 1.0f,
			Straights = 0.9f,
			LongStraights = 0.8f,
		};

		/// <summary>
		/// The default of 1.0 sits at the top of the inspector range.
		/// </summary>
		[Header("Drivers")] [Tooltip("Only break if above this value")] [Range(0f, 1f)]
		public float DefaultBrakingThreshold = 1.0f;

		[Tooltip("Speed at which to take corners\n" +
		         "0 = complete stop\n" +
		         "1 = no speed change)")]
		public float DefaultCorneringSpeedScale = 1f;

		/// <summary>
		/// The driver settings below come in pairs. Blocking, fuel, tyre wear and wet grip use
		/// MinMax01, while smoothness, lap time consistency and overtaking speed delta use
		/// MinMaxFloat.
		/// </summary>
		[Tooltip("Min/Max values for Line transition smoothness.\n" +
		         "Higher number = faster movement between lines\n" +
		         "Lower number = slower and smoother")]
		public MinMaxFloat DriverSmoothnessScale = new MinMaxFloat(0f, 1f);

		[Tooltip("Min/Max values for lap time consistency.\n" +
		         " Min value is lap time range for best drivers \n" +
		         "Max value is lap time range for worst drivers")]
		public MinMaxFloat DriverLapTimeConsistencyRange = new MinMaxFloat(0f, 1f);

		[Tooltip("How much random extra time can be added to a pit stop\n" +
		         "relative to that car's base pit time")]
		public float PitTimeRandomness = 0.1f;

		[Header("Fake qualifying times")]
		public float FakeHotLapMultiplier = 0.87f;
		public float FakeSoftWetLapMultiplier = 1.25f;
		public float FakeHardWetMultiplier = 1.1f;
		public float FakeWetWetMultiplier = 1.05f;

		[Tooltip("Min/Max values for how much slower than the car in front of them the driver needs to go in order to overtake\n" +
		         "5 = only be blocked if I'm driving up to 5kmph faster\n" +
		         "100 = be blocked even if I'm driving 100kmph faster")]
		public MinMaxFloat DriverOvertakingSpeedDelta = new MinMaxFloat(0f, 1f);
		
		[Tooltip("Min/Max values for how agressive the driver is while blocking.\n" +
		         "0.0 = never block\n" +
		         "1.0f = instant blocker")]
		public MinMax01 DriverBlockingAggressiveness = new MinMax01(0f, 1f);

		[Tooltip("Min/Max values for how effective the driver is at using fuel.\n" +
		         "0.0 = uses default values from above\n" +
		         "1.0f = uses half as much fuel")]
		public MinMax01 DriverFuelUseScale = new MinMax01(0, 1.0f);

		[Tooltip("Min/Max values for how much slower the driver wears out their tyres\n" +
		         "0.0 = uses default values from above\n" +
		         "1.0f = tyres wear out half as much")]
		public MinMax01 DriverTyreWearScale = new MinMax01(0, 1f);

		[Tooltip("Min/Max values for how much better the driver's grip is when the track is wet\n" +
		         "0.0 = default values from above\n" +
		         "1.0f = twice as much grip")]
		public MinMax01 DriverWetnessGripScale = new MinMax01(0f, 1f);

		/// <summary>
		/// Unlike the driver ranges above, these component ranges use the parameterless MinMax01
		/// constructor, so their starting values come from MinMax01 itself rather than from this
		/// class.
		/// </summary>
		[Header("Car Components")] 
		[Header("Power")] public MinMax01 ComponentPowerAcceleration = new MinMax01();
		public MinMax01 ComponentPowerTopSpeed = new MinMax01();

		[Header("Aero")]
		[Tooltip("Min/Max values for scaling the speed when at narrow corners.\n" +
		         "0 = Completely stopping\n" +
		         "1 = Default corner speed")]
		public MinMax01 ComponentAeroNarrowCornersSpeed = new MinMax01();
		
		[Tooltip("Min/Max values for scaling the speed when at wide corners.\n" +
		         "0 = Completely stopping\n" +
		         "1 = Default corner speed")]
		public MinMax01 ComponentAeroWideCornersSpeed = new MinMax01();
		
		[Header("Grip")]
		[Tooltip("Min/Max values for grip / tyre friction.\n" +
		         "0 = no friction at all\n" +
		         "1 = perfect grip on the road")]
		public MinMax01 ComponentGripGrip = new MinMax01();
		
		[Tooltip("Min/Max values for braking force.\n" +
		         "0 = brake at default speed from Braking Speed settings\n" +
		         "1 = brake twice as fast")]
		public MinMax01 ComponentGripBraking = new MinMax01();

		/// <summary>
		/// A bad car's breakdown chance per lap is four times a good car's: 0.4 against 0.1.
		/// </summary>
		public CarReliability Reliability = new CarReliability()
		{
			GoodCarBreakdownChancePerLap = 0.1f,
			BadCarBreakdownChancePerLap = 0.4f,
			DegradationFactor = 0.5f,
			TyreBreakdownThreshold = 0.5f,
		};

		[Header("Health and Damage")]
		public CarDamage DamageSetup = new CarDamage()
		{
			Health = 100f,
			MinDamageThreshold = 100f,
			CooldownDuration = 2f,
			ImpactDamageScale = 0.3f,
			AttackModeDamageScale = 1.5f
		};

		/// <summary>
		/// With QualifyingTimeWarp at 10, qualifying runs well above the race's TimeWarp of 1.5.
		/// </summary>
		[Header("Qualification")]
		[Tooltip("How fast will the qualify race go")] 
		public float QualifyingTimeWarp = 10.0f;
		[Tooltip("How long after all drivers qualified should the race begin (in seconds)")]
		public float QualificationEndCountdown = 10.0f;
		[Tooltip("Time interval between each car crossing the finish line during auto qualifying")] 
		public float SlowMoFinishInterval = 1.0f;
		[Tooltip("Weather for qualifying race")] 
		public WeatherType QualificationWeather = WeatherType.PartlyCloudy;
		[Tooltip("Should lap times be affected by driver consistency")] 
		public bool ConsistencyEffectsLapTimes = true;

		/// <summary>
		/// Qualifying lap counts are set separately per tyre type and are all 1 by default.
		/// </summary>
		public int QualifyingLapsSoft = 1;
		public int QualifyingLapsHard = 1;
		public int QualifyingLapsWet = 1;
		
		[Header("Race")]
		[Tooltip("Scale the time of the race - higher is faster")]  
		public float TimeWarp = 1.5f;

		public float TimeToRemoveRetiredCar = 15;
		public float TimeToCrashStuckCar = 15;

		[Tooltip("How many seconds does the pre-race countdown take")]
		public float RaceStartCountdown = 5f;
		
		[Tooltip("The maximum pit stop time - used for showing UI slider")] 
		public float MaxPitStopTime = 6.0f;
		
		[Tooltip("How long (in seconds) to keep the race active after the last player has finished")]  
		public float TimeAtEndOfRace = 8f;

		/// <summary>
		/// Multiplying by 5/18 converts kph to meters per second. For example, 150 kph becomes
		/// about 41.67 m/s, 55 kph about 15.28 m/s, and 100 kph about 27.78 m/s.
		/// </summary>
		[Tooltip("Max speed of cars in the pit lane")]
		public float PitLaneMaxSpeed = 150f*(5f/18f); // In meters per second
		[Tooltip("Max speed of the safety car")]
		public float SafetyCarMaxSpeed = 55f * (5f / 18f); // In meters per second
		[Tooltip("Max speed of other cars when the safety car is out")]
		public float SafetyCarActiveRaceMaxSpeed = 100f*(5f/18f); // In meters per second
		
		/// <summary>
		/// These two limits set the range used by TyreWearAndGripAtTemperature. The default gap of
		/// 10 degrees keeps them apart, which that method requires.
		/// </summary>
		[Header("Tyre Temperature Effects")] 
		[Tooltip("Temperature in Degrees")][Range(0, 50.0f)] 
		public float ColdTyreTemperature = 30.0f;
		[Tooltip("Temperature in Degrees")][Range(0, 50.0f)] 
		public float HotTyreTemperature = 40.0f;

		[Range(0, 2.0f)] 
		public float TyreGripWearScaleAtLowTemperatures = 1.0f;

		/// <summary>
		/// In the inspector the hot scale is kept at 1 or above, while the cold scale can go down
		/// to 0.
		/// </summary>
		[Range(1, 3.0f)] 
		public float TyreGripWearScaleAtHighTemperatures = 2.0f;
		
		/// <summary>
		/// Blends the low and high temperature scales by where the temperature sits between the
		/// cold and hot limits; with the defaults, 35 degrees gives 1.5. The hot limit must differ
		/// from the cold one or the inverse lerp divides by zero.
		/// </summary>
		public float TyreWearAndGripAtTemperature(float temperature)
		{
			var temperatureBlend = HMathf.InverseLerp(ColdTyreTemperature, HotTyreTemperature, temperature);
			// With the defaults, the result runs from 1.0 at the cold limit to 2.0 at the hot
			// limit, in proportion to where the temperature sits between them.
			return HMathf.Lerp(TyreGripWearScaleAtLowTemperatures, TyreGripWearScaleAtHighTemperatures, temperatureBlend);
		}

		/// <summary>
		/// The rank is clamped into the array, so negative ranks score as index 0 and an empty
		/// array throws.
		/// </summary>
		public int GetScoreForRank(int rank)
		{
			// A rank past the end scores as the last element, which is index 14 with the default
			// length.
			return RankScores[HMathf.Clamp(rank, 0, RankScores.Length - 1)];
		}

		/// <summary>
		/// Each scale counts only by its distance from 1: driver 1.1 and boost 0.9 cancel to 0,
		/// while 1.2 and 1.0 give 0.2 times 3 = 0.6.
		/// </summary>
		public float GetExtraDriverFuel(float driverFuelScale, float boostFuelScale)
		{
			// The result is negative when both scales are below 1. For example, 0.9 and 0.9 give
			// (-0.1 - 0.1) * 3 = -0.6.
			return ((driverFuelScale - 1) + (boostFuelScale - 1f)) * FuelStatModifier;
		}
		
		/// <summary>
		/// Any style not listed returns 0.
		/// </summary>
		public float GetFuelUsedPerLap(EDrivingStyle drivingStyle)
		{
			float fuelDelta = 0;

			// Each case takes one minus the matching engine delta. A negative delta, like
			// Overtake's -0.8, pushes the result above 1.
			switch (drivingStyle)
			{
				case EDrivingStyle.Conserve:
					fuelDelta = 1 - FuelDelta_EngineLow;
					break;
				case EDrivingStyle.Neutral:
					fuelDelta = 1 - FuelDelta_EngineNeutral;
					break;
				case EDrivingStyle.Attack:
					fuelDelta = 1 - FuelDelta_EngineOvertake;
					break;
			}

			return fuelDelta;
		}

		/// <summary>
		/// Ranges are stored in km, so the result is converted to meters and then scaled; Neutral
		/// soft tyres at scale 1 give 10,000 m. A style not listed yields 0 m.
		/// </summary>
		public float GetTyreRangeMeters(ETyreType tyreType, EDrivingStyle drivingStyle, float tyreWearScale, float boostTyreWearScale)
		{
			float tyreRange = 0;

			switch (drivingStyle)
			{
				case EDrivingStyle.Conserve:
					tyreRange = TyreRangeKM_DrivingConserve.GetValueForTyreType(tyreType);
					break;
				case EDrivingStyle.Neutral:
					tyreRange = TyreRangeKM_DrivingNeutral.GetValueForTyreType(tyreType);
					break;
				case EDrivingStyle.Attack:
					tyreRange = TyreRangeKM_DrivingAttack.GetValueForTyreType(tyreType);
					break;
			}

			// The two scales multiply together. For example, Attack on hard tyres with a tyre wear
			// scale of 1 and a boost of 1.2 gives 17 * 1000 * 1.2 = 20,400 meters.
			return tyreRange * 1000 * tyreWearScale * boostTyreWearScale;
		}
		
		/// <summary>
		/// Crate unlock times are in hours, while the race and qualifying durations above are in
		/// seconds.
		/// </summary>
		[Header("Crates")]
		[Tooltip("Time to unlock a FTUE crate - in hours")]
		public float HoursToUnlockFTUECrate = 4f;
		[Tooltip("Time to unlock a Free crate - in hours")]
		public float HoursToUnlockFreeCrate = 4f;
		[Tooltip("Time to unlock a Standard crate - in hours")]
		public float HoursToUnlockStandardCrate = 3f;
		[Tooltip("Time to unlock a Gold crate - in hours")]
		public float HoursToUnlockGoldCrate = 8f;
		[Tooltip("Time to unlock an Epic crate - in hours")]
		public float HoursToUnlockEpicCrate = 12f;
	}
}
