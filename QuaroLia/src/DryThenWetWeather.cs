/*
 * Starts a session dry and then wet: the first weather factor is the minimum and every later one
 * is the maximum, with frequency 40 and a dry track.
 */
using System;


using QuaroLia;
using QuaroLia.Helpers;

namespace QuaroLia
{
    public class DryThenWetWeather : Weather
	{
		public DryThenWetWeather()
		{ 
		}

		public override void Init(System.Random rnd)
		{
			base.Init(rnd);

			for (int i = 0; i < m_weatherFactors.Length; ++i)
			{
                m_weatherFactors[i] = (i > 0) ? k_maxWeather : k_minWeather;
			}

			m_currentFrequency = 40;

            m_trackWetness = 0.0f;
		}
	}
}
