namespace DriverLibrary
{
    /// <summary>
    /// The side a tip drops to.
    /// </summary>
    public enum enmTipSide
    {
        A,
        B
    }
}
