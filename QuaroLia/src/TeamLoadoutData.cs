/*
 * Holds a team's eight component cards (two drivers, front and rear wing, suspension, brakes,
 * engine and gearbox) as a value type that is loaded from JSON and sent over the network.
 * ToByteArray, Serialize and Deserialize all walk the fields in the same fixed order. Reordering
 * any one of them breaks round-tripping between writer and reader.
 */
using System;
using System.Linq;
using Zalnovia.Core.UDP;

namespace QuaroLia
{
	using Zalnovia.Core;

	[Serializable]
	public struct TeamLoadoutData
	{
		public CardIdentifier m_driver1Component;
		public CardIdentifier m_driver2Component;
		public CardIdentifier m_frontWingComponent;
		public CardIdentifier m_rearWingComponent;
		public CardIdentifier m_suspensionComponent;
		public CardIdentifier m_brakesComponent;
		public CardIdentifier m_engineComponent;
		public CardIdentifier m_gearboxComponent;

		/// <summary>
		/// Returns a copy with each card passed through WithZeroIndexedLevel and leaves this struct
		/// unchanged.
		/// </summary>
		public TeamLoadoutData WithZeroIndexedLevels()
		{
			return new TeamLoadoutData
			{
				m_driver1Component = m_driver1Component.WithZeroIndexedLevel(),
				m_driver2Component = m_driver2Component.WithZeroIndexedLevel(),
				m_frontWingComponent = m_frontWingComponent.WithZeroIndexedLevel(),
				m_rearWingComponent = m_rearWingComponent.WithZeroIndexedLevel(),
				m_suspensionComponent = m_suspensionComponent.WithZeroIndexedLevel(),
				m_brakesComponent = m_brakesComponent.WithZeroIndexedLevel(),
				m_engineComponent = m_engineComponent.WithZeroIndexedLevel(),
				m_gearboxComponent = m_gearboxComponent.WithZeroIndexedLevel()
			};
		}

		public byte[] ToByteArray()
		{
			var components = new[]
			{
				m_driver1Component,
				m_driver2Component,
				m_frontWingComponent,
				m_rearWingComponent,
				m_suspensionComponent,
				m_brakesComponent,
				m_engineComponent,
				m_gearboxComponent
			};

			// Concatenates the cards' bytes in the same order that Serialize writes them.
			return components.SelectMany(c => c.ToByteArray()).ToArray();
		}

		public void Serialize(ByteWriter writer)
		{
			m_driver1Component.Serialize(writer);
			m_driver2Component.Serialize(writer);
			m_frontWingComponent.Serialize(writer);
			m_rearWingComponent.Serialize(writer);
			m_suspensionComponent.Serialize(writer);
			m_brakesComponent.Serialize(writer);
			m_engineComponent.Serialize(writer);
			m_gearboxComponent.Serialize(writer);
		}

		public static TeamLoadoutData Deserialize(ByteArrayReader reader)
		{
			// Object initializer assignments run in written order, so each Deserialize call takes
			// the next card from the reader in field order.
			return new TeamLoadoutData
			{
				m_driver1Component = CardIdentifier.Deserialize(reader),
				m_driver2Component = CardIdentifier.Deserialize(reader),
				m_frontWingComponent = CardIdentifier.Deserialize(reader),
				m_rearWingComponent = CardIdentifier.Deserialize(reader),
				m_suspensionComponent = CardIdentifier.Deserialize(reader),
				m_brakesComponent = CardIdentifier.Deserialize(reader),
				m_engineComponent = CardIdentifier.Deserialize(reader),
				m_gearboxComponent = CardIdentifier.Deserialize(reader)
			};
		}

		/// <summary>
		/// Returned as a constant rather than measured, so it does not follow changes to the fields
		/// or to CardIdentifier's encoding.
		/// </summary>
		public static int GetMessageSizeBytes()
		{
			return 136;
		}
	}
}
