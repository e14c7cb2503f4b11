namespace DriverLibrary
{
    /// <summary>
    /// Plunger speeds and pressure-check thresholds of a tip's aspiration.
    /// </summary>
    public class HXAspirateParam
    {
        public float MaxSpeed { get; set; }

        public float StartSpeed { get; set; }

        public float StopSpeed { get; set; }

        public float Acc { get; set; }

        public bool IsCheck { get; set; }

        public float EmptyThreshhold { get; set; }

        public float BlockThreshhold { get; set; }

        public float FoamThreshhold { get; set; }
    }
}
