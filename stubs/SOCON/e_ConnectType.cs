// Stands in for the SOCON pipette SDK (SOCON.API.Utility): how an SDK object reaches its head.
namespace SOCON.API.Utility
{
    /// <summary>
    /// Connection kind; 0 serial, 1 network.
    /// </summary>
    public enum e_ConnectType
    {
        eM0 = 0,
    }
}
