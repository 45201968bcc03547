/*
 * A livery name and primary, secondary and tertiary colour strings for a car.
 */
namespace QuaroLia
{
    public struct CarLiveryData
    {
        public string Livery;
        public string ColourPrimary;
        public string ColourSecondary;
        public string ColourTertiary;
    }
}
