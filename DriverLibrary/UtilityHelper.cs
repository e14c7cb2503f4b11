namespace DriverLibrary
{
    /// <summary>
    /// Small number helpers of the drivers.
    /// </summary>
    public static class UtilityHelper
    {
        /// <summary>
        /// The last decimal digit of a number, e.g. 23 gives 3.
        /// </summary>
        public static int UnitDigit(this int value)
        {
            return value % 10;
        }

        /// <summary>
        /// FNV-1a 32-bit hash of the text's UTF-8 bytes.
        /// </summary>
        public static uint FNV1a_32(this string text)
        {
            uint hash = 2166136261;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text))
                hash = (hash ^ b) * 16777619;
            return hash;
        }

        /// <summary>
        /// The speed for a ratio in percent of the maximum, e.g. 200 at 50 gives 100.
        /// </summary>
        public static float ActualSpeed(float max, int speedRatio)
        {
            return max * speedRatio / 100f;
        }
    }
}
