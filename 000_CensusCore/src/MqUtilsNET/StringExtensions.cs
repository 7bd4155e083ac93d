namespace MqUtilsNET
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text between single quotes; quotes inside it are left as they are.
        /// </summary>
        public static string SurroundSingleQuote(this string text)
        {
            return "'" + text + "'";
        }
    }
}
