namespace DriverLibrary
{
    /// <summary>
    /// What a digital input of a card is used for.
    /// </summary>
    public enum HXDIFunc
    {
        None,
        EMERGENCY
    }
}
