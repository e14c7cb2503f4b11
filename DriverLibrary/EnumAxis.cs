namespace DriverLibrary
{
    /// <summary>
    /// Which gantry direction an axis drives.
    /// </summary>
    public enum EnumAxis
    {
        X,
        Y,
        Z
    }
}
