namespace DriverLibrary
{
    /// <summary>
    /// Plunger speeds and pressure-check thresholds of a tip's dispense (the same set as aspiration).
    /// </summary>
    public class HXDispenseParam : HXAspirateParam
    {
    }
}
