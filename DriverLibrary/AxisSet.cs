using System.Collections.Generic;

namespace DriverLibrary
{
    /// <summary>
    /// The axis names of one arm, in order.
    /// </summary>
    public class AxisSet : List<string>
    {
    }
}
