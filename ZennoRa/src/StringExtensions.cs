namespace ZennoRa
{
    public static class StringExtensions
    {
        /// <summary>
        /// Approximate width of the text on screen: half the font size for each character.
        /// </summary>
        public static double GetTextLength(this string text, double fontSize = 14)
        {
            return string.IsNullOrEmpty(text) ? 0 : text.Length * fontSize / 2;
        }
    }
}
