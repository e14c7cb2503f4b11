namespace DriverLibrary
{
    /// <summary>
    /// A switchable tag of a tip whose last status can be read back and set again.
    /// </summary>
    public class HXTag
    {
        /// <summary>Last status set.</summary>
        public bool Status { get; set; }

        /// <summary>
        /// Gives the last status set; 0 ok.
        /// </summary>
        public int GetTagLastStatus(ref bool status)
        {
            status = Status;
            return 0;
        }

        /// <summary>
        /// Sets the status.
        /// </summary>
        public void SetTagStatus(bool status)
        {
            Status = status;
        }
    }
}
