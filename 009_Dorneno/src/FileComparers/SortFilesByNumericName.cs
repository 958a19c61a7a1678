using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dorneno.FileComparers
{
    /// <summary>
    /// IComparer implementation which is case-insensitive.
    /// If the strings otherwise have the same value, they are ordered by embedded numbers.
    /// For example, image_2.jpg comes after image_1.jpg.
    /// </summary>
    public class SortFilesByNumericName : IComparer
    {
        /// <summary>
        /// Matches the first run of digits in a name, for example "12" in "image_12b".
        /// </summary>
        static Regex m_reNumber = new Regex( @"\d+" );

        public int Compare(Object x, Object y)
        {
            int result = 0;

            try
            {
                if (x is string && y is string)
                {
                    // Strip the path off the names
                    string xName = Path.GetFileNameWithoutExtension( (string)x );
                    string yName = Path.GetFileNameWithoutExtension( (string)y );

                    // Look for a numeric character value inside the file names.
                    Match xMatch = m_reNumber.Match( xName );
                    Match yMatch = m_reNumber.Match( yName );
                    // Both names must contain a number; otherwise the whole name is compared as
                    // text.
                    if (xMatch.Success && yMatch.Success)
                    {
                        // We found a number inside both file names.

                        // First use the string part of the file names for comparison.                
                        result = string.Compare( xName.Substring( 0, xMatch.Index ), yName.Substring( 0, yMatch.Index ), true ); // Make case-insensitive
                        if (result == 0)
                        {
                            // Same text part: compare the number values.
                            result = int.Parse( xMatch.Value ) - int.Parse( yMatch.Value );
                        }
                    }
                    else
                    {
                        // No number found: ordinary string comparison.
                        result = string.Compare( xName, yName, true ); // Make case-insensitive
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is treated as equal (0).
                Trace.Write( ex );
            }

            return result;
        }
    }

    /// <summary>
    /// IComparer implementation suitable for sorting file paths by extension name numeric value.
    /// Extension names must look like integer numbers. For example: 001, 1.
    /// </summary>
    public class SortFilesByNumericExtension : IComparer
    {
        /// <summary>
        /// The whole extension must be digits, so "001" matches and "1a" does not.
        /// </summary>
        static Regex m_reNumber = new Regex( @"^\d+$" );

        #region IComparer Members

        int IComparer.Compare( object x, object y )
        {
            int result = 0;

            try
            {
                if (x is string && y is string)
                {
                    string xExt = (string)x;
                    string yExt = (string)y;

                    // Strip the path off the names and get rid of the dot to obtain just the extension name.
                    xExt = Path.GetExtension( xExt ).Substring( 1 );
                    yExt = Path.GetExtension( yExt ).Substring( 1 );

                    // Look for a numeric value in the extension names.
                    Match xMatch = m_reNumber.Match( xExt );
                    Match yMatch = m_reNumber.Match( yExt );
                    if (xMatch.Success && yMatch.Success)
                    {
                        // Both extension names are numbers.
                        result = int.Parse( xMatch.Value ) - int.Parse( yMatch.Value );
                    }
                    else
                    {
                        // No number found: ordinary string comparison.
                        result = string.Compare( xExt, yExt, true ); // Make case-insensitive
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        #endregion
    }

}
