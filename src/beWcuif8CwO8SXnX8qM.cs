namespace beWcuif8CwO8SXnX8qM
{
    /// <summary>
    /// The obfuscator's string table. Its texts are hidden: an entry answers its id as text.
    /// </summary>
    internal static class qDFJfafRNZVqbPx63gX
    {
        internal static object IhVlJicxwu(int id)
        {
            return id.ToString();
        }
    }
}
