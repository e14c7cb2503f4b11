namespace DriverLibrary
{
    /// <summary>
    /// IO, user variable and alarm calls by the card they go to. Results: 0 done, otherwise the
    /// card's error.
    /// </summary>
    public static class DllHelper
    {
        /// <summary>
        /// Reads the inputs from start to end.
        /// </summary>
        public static int GetOperateInput(CardBase card, int cardNo, float start, float end)
        {
            return card.ReadDIMulti(cardNo, start, end);
        }

        /// <summary>
        /// Writes an output, inverted when reverse is set.
        /// </summary>
        public static int WriteDO(CardBase card, int cardNo, float doNo, bool value, bool reverse, int outputMode)
        {
            return card.WriteDO(cardNo, doNo, value != reverse);
        }

        public static int ReadDO(CardBase card, int cardNo, float doNo)
        {
            return card.ReadDO(cardNo, doNo);
        }

        public static int ReadDI(CardBase card, int cardNo, float diNo)
        {
            return card.ReadDI(cardNo, diNo);
        }

        /// <summary>
        /// Writes a controller user variable.
        /// </summary>
        public static int SetUserVarDefFormat(CardBase card, int cardId, string name, float value)
        {
            return card.WriteUserVar(cardId, name, value);
        }

        public static int ResetAxisError(CardBase card, HXAxis axis)
        {
            return card.ClearAxisAlarm(axis);
        }

        public static int SetServoOn(CardBase card, HXAxis axis, bool servoOn)
        {
            return card.ServoOperation(axis, servoOn);
        }

        public static bool CheckAxisAlarm(HXAxis.StatusInfo status)
        {
            return status.IsAlarm;
        }
    }
}
