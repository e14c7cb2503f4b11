namespace DriverLibrary
{
    /// <summary>
    /// Saved state of a tip.
    /// </summary>
    public enum SaveState
    {
        ok
    }
}
