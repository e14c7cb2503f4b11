namespace DriverLibrary
{
    /// <summary>
    /// Kinds of tip attributes.
    /// </summary>
    public enum HX_Tip_Attribut
    {
        IsCheckTip
    }
}
