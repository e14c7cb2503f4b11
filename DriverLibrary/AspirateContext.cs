namespace DriverLibrary
{
    /// <summary>
    /// Where an aspiration stands in its sequence.
    /// </summary>
    public class AspirateContext
    {
        public bool IsLastOperation { get; set; }
    }
}
