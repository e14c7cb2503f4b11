namespace beWcuif8CwO8SXnX8qM
{
    /// <summary>
    /// The obfuscator's string table. Its texts are hidden: an entry answers "Key" + its id.
    /// </summary>
    internal static class qDFJfafRNZVqbPx63gX
    {
        internal static object IhVlJicxwu(int id)
        {
            return "Key" + id;
        }
    }
}
