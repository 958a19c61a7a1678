using System;

namespace InSite.Web.UI
{
    internal static class Util
    {
        /// <summary>
        /// Returns the index of the first character that is not white space, or -1 if there is none.
        /// </summary>
        internal static int FirstNonWhiteSpaceIndex(string s)
        {
            // A null string throws here; an empty string returns -1.
            for (int index = 0; index < s.Length; index++)
            {
                if (!char.IsWhiteSpace(s[index]))
                    return index;
            }

            return -1;
        }
    }
}
