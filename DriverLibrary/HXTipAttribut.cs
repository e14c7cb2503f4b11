namespace DriverLibrary
{
    /// <summary>
    /// An attribute of a tip: its kind (HX_Tip_Attribut) and the tip id.
    /// </summary>
    public class HXTipAttribut
    {
        public int Device { get; set; }

        public int ID { get; set; }
    }
}
