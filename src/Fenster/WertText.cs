/*
 * A plain pair of a stored value and its shown text.
 */
namespace PflegeApp.Fenster
{
    public class WertText
    {
        /// <summary>
        /// Both properties start as empty strings, not null.
        /// </summary>
        public string Wert { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
