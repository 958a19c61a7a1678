/*
 * Orders file paths by last write time, oldest first, as a non-generic IComparer for sorting path
 * strings.
 */
namespace Dorneno.FileComparers
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Diagnostics;

    public class SortFilesByAscendingDate : IComparer
    {
        /// <summary>
        /// order by ascending date
        /// </summary>
        public int Compare(Object x, Object y)
        {
            // comparing by ascending last write date
            try
            {
                if (x is string && y is string)
                {
                    DateTime x_LastWriteTime = File.GetLastWriteTime((string)(x));


                    TimeSpan delta = x_LastWriteTime.Subtract(File.GetLastWriteTime((string)(y)));

                    // Rounds to whole seconds, so files written 0.4 s apart compare equal (0),
                    // while 0.6 s apart gives 1.
                    return Convert.ToInt32(delta.TotalSeconds);
                }
            }
            catch (Exception seemsNotToExist)
            {
                Trace.Write(seemsNotToExist);
            }

            // Non-string arguments and any exception compare as equal.
            return 0;
        }
    }
}
