namespace DriverLibrary
{
    /// <summary>
    /// A card output that drives a pin of an axis (e.g. the home pin).
    /// </summary>
    public class CardDOBase : HXDO
    {
        /// <summary>The axis pin the output drives.</summary>
        public string Source { get; set; }
    }
}
