namespace mlk6V0My5dP7y7U6vpo
{
    /// <summary>
    /// The obfuscator's module start-up. The obfuscated build had run-time work here; this build
    /// has none.
    /// </summary>
    internal static class ap9A8MfzjhjSB2M7ebq
    {
        internal static void JE5xT3ezel5EV()
        {
        }
    }
}
