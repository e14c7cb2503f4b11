namespace DriverLibrary
{
    /// <summary>
    /// Result of a tip's liquid probe.
    /// </summary>
    public enum TipFluidResult
    {
        UnProbe
    }
}
