namespace QuaroLia
{
    /// <summary>
    /// The driver DummyClient sends out in simulated qualifying.
    /// </summary>
    public static class ServerQualifyingStats
    {
        public const byte DriverIndex = 0;
    }
}
