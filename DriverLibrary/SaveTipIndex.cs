namespace DriverLibrary
{
    /// <summary>
    /// Columns of a tip's saved info.
    /// </summary>
    public enum SaveTipIndex
    {
        state_pos,
        vol_pos,
        head_height
    }
}
