using System.Linq;

namespace DriverLibrary
{
    /// <summary>
    /// Card calls by the card they go to. Results: 0 done, otherwise the card's error.
    /// </summary>
    public static class GeneralApi
    {
        /// <summary>
        /// Stops every axis of the card.
        /// </summary>
        public static int CARD_EMGStop(CardBase card, int mode)
        {
            return card.StopMoveAll(mode);
        }

        /// <summary>
        /// True when every axis of the card reports it stands still.
        /// </summary>
        public static bool CARD_MotionDoneStatus(CardBase card)
        {
            return card.AxisCollect.All(a => card.GetAxisStatus(a) == 0 && !a.Status.IsMoving);
        }

        /// <summary>
        /// Sets the machine's emergency-stop state.
        /// </summary>
        public static void CARD_SetEMGStatus(CardBase card, bool status)
        {
            DeviceBase.IsEMGStop = status;
        }

        /// <summary>
        /// Jogs the axis in the direction at the speed percentage.
        /// </summary>
        public static int CARD_MoveJog(CardBase card, HXAxis axis, int direction, int speedRatio)
        {
            return card.JogMove(axis, direction, speedRatio);
        }

        /// <summary>
        /// Stops a jog.
        /// </summary>
        public static int CARD_JogMoveStop(CardBase card, HXAxis axis, int mode)
        {
            return card.StopJog(axis, mode);
        }
    }
}
