/*
 * Holds two string constants: an element provider name and a help page address.
 */
namespace Forma
{
    public class FormaConstants
    {
        public const string ElementProvider = "Rhino";
        public const string HelpUrl = "https://help.vendor.example/en/articles/8255655";
    }
}
