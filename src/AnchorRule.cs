/*
 * Plain holder pairing a regex with a string value and key length.
 */
using System.Text.RegularExpressions;

namespace ValheimCN
{
    internal sealed class AnchorRule
    {
        public Regex Re;
        public string Value;
        public int KeyLen;
        public AnchorRule()
        {
        }
    }
}
