namespace DriverLibrary
{
    /// <summary>
    /// Channel properties written by index.
    /// </summary>
    public enum PropertyIndex
    {
        CalibValue
    }
}
