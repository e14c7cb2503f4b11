namespace DriverLibrary
{
    /// <summary>
    /// Checks on motion cards.
    /// </summary>
    public static class CardManager
    {
        /// <summary>
        /// True when the card is connected.
        /// </summary>
        public static bool CheckCompletionConnect(CardBase card)
        {
            return card.Connected;
        }
    }
}
