/*
 * Loads the shipped JSON through DataService and checks each data set is usable: fifteen rank
 * scores, distinct cold and hot tyre temperatures, a weather factor range with max above min, ten
 * team loadouts with non-empty component ids, and the "Oval Park" track with positive lap count
 * and best and worst times for every tyre. The layout is fetched by the GUID the track data holds,
 * so the two files must agree on it.
 */
using System;
using Xunit;

namespace QuaroLia.Tests
{
	public class DataServiceTests
	{
		[Fact]
		public void ShippedJsonFilesLoad()
		{
			TestData.UseShippedJson();

			var rules = DataService.GetRules();
			Assert.Equal(15, rules.RankScores.Length);
			Assert.NotEqual(rules.ColdTyreTemperature, rules.HotTyreTemperature);

			var weather = DataService.GetWeather();
			Assert.True(weather.MaxWeatherFactor > weather.MinWeatherFactor);

			var teams = DataService.GetTeamLoadouts();
			Assert.Equal(10, teams.Length);
			foreach (var team in teams)
			{
				Assert.NotEqual(Guid.Empty, team.m_driver1Component.Id);
				Assert.NotEqual(Guid.Empty, team.m_gearboxComponent.Id);
			}

			var trackData = DataService.GetTrackData("Oval Park");
			Assert.False(string.IsNullOrEmpty(trackData.trackGuid));
			Assert.True(trackData.lapcount > 0);
			Assert.True(trackData.bestSoftTime > 0 && trackData.bestHardTime > 0 && trackData.bestWetTime > 0);
			Assert.True(trackData.worstSoftTime > 0 && trackData.worstHardTime > 0 && trackData.worstWetTime > 0);
			Assert.NotNull(trackData.weather);

			var layout = DataService.GetTrackLayoutByGUID(trackData.trackGuid);
			// Every span, distance and pit-lane check below runs after this call, so they test the
			// layout as SetupSpans leaves it.
			layout.SetupSpans();
			Assert.NotEmpty(layout.spans);
			Assert.All(layout.spans, span => Assert.True(span.WallLeft.Normal.Length() > 0f));
			Assert.True(layout.TrackDistance > 0f);
			Assert.True(layout.pitLaneStartSpan >= 0);
		}
	}
}
