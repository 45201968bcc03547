/*
 * Serializable damage tuning for a car: health, minimum damage threshold, cooldown duration, and
 * impact and attack-mode scales.
 */
using System;
namespace QuaroLia
{
    [Serializable]
    public struct CarDamage
    {
        public float Health;
        public float MinDamageThreshold;
        public float CooldownDuration;
        public float ImpactDamageScale;
        public float AttackModeDamageScale;
    }
}
