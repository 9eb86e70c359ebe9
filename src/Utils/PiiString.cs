/*
 * Holds a string wrapped in double quotes, giving the quoted form through Pii and the unwrapped
 * text through ToString.
 */
using UnityEngine;

namespace Princess.Utils
{
    public class PiiString
    {
        private string pii;

        public PiiString(string str)
        {
            pii = string.Format("\"{0}\"", str);
        }

        public string Pii
        {
            get
            {
                return pii;
            }
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(pii))
            {
                return pii;
            }
            else
            {
                // Drops the first and last characters, which are the quotes added by the
                // constructor; for example abc is stored as "abc" and comes back as abc.
                return pii.Substring(1, pii.Length - 2);
            }
        }
    }
}
