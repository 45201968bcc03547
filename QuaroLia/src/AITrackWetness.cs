/*
 * Three wetness levels stored as a byte: Dry, Damp or Wet.
 */
namespace QuaroLia
{
    public enum AITrackWetness : byte
    {
        Dry,
        Damp,
        Wet
    }
}
