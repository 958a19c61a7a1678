namespace Dorneno.FileComparers
{
    using System;
    using System.Collections;
    using System.Diagnostics;

    /// <summary>
    /// IComparer implementation for use when sorting file paths on version number.
    /// In this case the file name extension is not relevant: only the version part is used for sorting.
    /// </summary>
    public class SortFilesByVersionNumberPart : IComparer
    {
        #region Private data

        /// <summary>
        /// Stored lowercased and cut at the first '*', so "c:\\js\\lib*" becomes "c:\\js\\lib".
        /// </summary>
        string m_sPathPrefix; // Path part to the left of the version part.
        string m_sExtension; // Version number parts are in the middle of the full path. This is the rest after the right of the version part.

        /// <summary>
        /// Components are left-padded to 5 digits; longer components are not truncated and can then
        /// compare out of numeric order.
        /// </summary>
        const int MAXDIGITSPERVERSIONCOMPONENT = 5;

        #endregion

        #region Construction

        /// <summary>
        /// Neither argument may be null, since ToLower would throw.
        /// </summary>
        public SortFilesByVersionNumberPart(string sPathPrefix, string sExtension)
        {
            m_sPathPrefix = sPathPrefix.ToLower();
            m_sExtension = sExtension.ToLower();

            // Strip trailing wildcard from prefix
            int iWildcard = m_sPathPrefix.IndexOf('*');
            if( iWildcard >= 0 )
            {
                m_sPathPrefix = m_sPathPrefix.Substring(0,iWildcard);
            }

        }
        #endregion

        #region Properties
        protected string PathPrefix
        {
            get
            {
                return m_sPathPrefix;
            }
        }

        protected string Extension
        {
            get
            {
                return m_sExtension;
            }
        }
        #endregion
        
        #region IComparer implementation
        /// <summary>
        /// Implements the IComparer interface to order by ascending VERSION NUMBER.
        /// </summary>
        /// <param name="x">One of (string) objects to be sorted by its version number.</param>
        /// <param name="y">Other of (string) objects to be sorted by its version number.</param>
        /// <returns>0: no difference; negative: x comes before y; positive: x comes after y.</returns>
        public int Compare(Object x, Object y)
        {
            int result = 0;

            try
            {
                if (x is string && y is string)
                {
                    string xPathLower = ((string)x).ToLower();
                    string yPathLower = ((string)y).ToLower();

                    string xVersion = NormalizedVersionString( GetVersion(xPathLower), MAXDIGITSPERVERSIONCOMPONENT );
                    string yVersion = NormalizedVersionString( GetVersion(yPathLower), MAXDIGITSPERVERSIONCOMPONENT );

                    if( xVersion != null && yVersion != null )
                    {
                        // Compare by version strings in the file names only.
                        result = string.Compare( xVersion, yVersion );
                    }
                    else
                    {
                        // Compare by full path strings as a fallback mechanism.
                        result = string.Compare( xPathLower, yPathLower );
                    }
                }
            }
            catch (Exception ex)
            {
                 Trace.Write(ex);
            }

            return result;
        }
        #endregion

        #region helpers

        /// <summary>
        /// Tests whether a file path contains a version number in my file name part.
        /// </summary>
        public bool IsVersionFile( string sPath )
        {
            return ( GetVersion(sPath) != null );
        }


        /// <summary>
        /// Tests whether the versions name part of a full file path has a version
        /// string that identifies it as minified.
        /// </summary>
        public bool IsMinifiedVersion( string sPath )
        {
            return IsMinifiedVersionPart( GetVersion(sPath) );
        }

        /// <summary>
        /// Search a string array of paths to files for items that match my naming patterns and
        /// find the index of the item that has the highest version number.
        /// </summary>
        public int HighestVersionIndex( string[] asFiles, bool bMinified )
        {
            // Walk over all files by descending numeric id part/'version' number and
            // remember the first that is valid for the requested rest part.
            for( int iFile = asFiles.Length-1; iFile >= 0; iFile-- )
            {
                string sVersionPart = GetVersion(asFiles[iFile]);
                if( sVersionPart != null )
                {
                    if( IsMinifiedVersionPart(sVersionPart) == bMinified )
                    {
                        // This is the file we were looking for.
                        return iFile;
                    }
                }

            }

            // Apparently, there were no items in the path array that matched.
            return -1;
        }

        /// <summary>
        /// Find and return the version part of a file path.
        /// Returns null if the version part holds characters other than digits and points,
        /// apart from an optional minification suffix.
        /// </summary>
        private string GetVersion( string sPath )
        {
            // Find the interesting version substring portion.
            string sVersionPart = GetVersionPart(sPath);
            if( sVersionPart != null )
            {
                // Determine maximum relevant string position in the version part.
                // If this is the minified version: ignore the minification characters at the end.
                int iMaxPos = sVersionPart.Length;
                if( IsMinifiedVersionPart(sVersionPart) )
                {
                    // Skips the 4 characters of the ".min" or "-min" suffix when validating.
                    iMaxPos -= 4;
                }

                // Validate the version part.
                for( int iPos = 0; iPos < iMaxPos; iPos++ )
                {
                    // Reject all characters except numbers and points.
                    if( "0123456789.".IndexOf( sVersionPart[iPos] ) < 0 )
                    {
                        return null;
                    }
                }
                // The returned part keeps any ".min" or "-min" suffix, so it also takes part in
                // the comparison.
                return sVersionPart;
            }
            return null;
        }

        private string NormalizedVersionString( string sVersion, int iMaxDigitsPerComponent )
        {
            if( sVersion != null )
            {
                // Process the version components
                string[] versionComponents = sVersion.Split(new char[]{'.'});

                for (int versionComponentIndex = 0; versionComponentIndex < versionComponents.Length; versionComponentIndex++)
                {
                    // Pad the left with zeroes to facilitate string comparison as numeric comparison.
                    if( versionComponents[versionComponentIndex].Length == 0 || Char.IsDigit( versionComponents[versionComponentIndex][0] ) )
                    {
                        versionComponents[versionComponentIndex] = versionComponents[versionComponentIndex].PadLeft( iMaxDigitsPerComponent + ( versionComponents[versionComponentIndex].EndsWith( "-min" ) ? 4 : 0 ), '0' );
                    }
                }
                return String.Join(".", versionComponents);
            }

            return null;
        }

        /// <summary>
        /// Parse the version string part of a full file path.
        /// Return a null string if no version string is present.
        /// </summary>
        /// <param name="sPath">Full path to file.</param>
        /// <returns>version string before optional extension.</returns>
        private string GetVersionPart( string sPath )
        {
            sPath = sPath.ToLower();

            // Strip from left and right what we already have.
            if (sPath.StartsWith( PathPrefix ) && sPath.EndsWith( Extension ))
            {                                
                int iTotalRestLength = PathPrefix.Length + Extension.Length;      
                sPath = sPath.Substring( PathPrefix.Length, sPath.Length - iTotalRestLength );

                // The only remaining characters are interesting, but only if they constitute a file name version part (i.e. filepart.1.2.3 or filepart-1.2.3).

                // Check prefix
                if ( sPath.Length == 0 || sPath.IndexOfAny( new char[]{'.', '-'} ) == 0)
                {                    
                    // An empty middle returns an empty, non-null version, so a file named exactly
                    // prefix plus extension still counts as a version file.
                    return sPath.Length > 0 ? sPath.Substring(1) : sPath;
                }
            }

            return null;
        }

        private bool IsMinifiedVersionPart( string sVersionPart )
        {
            return sVersionPart != null && (sVersionPart.EndsWith( ".min" ) || sVersionPart.EndsWith( "-min" ));
        }
        #endregion
    }
}
