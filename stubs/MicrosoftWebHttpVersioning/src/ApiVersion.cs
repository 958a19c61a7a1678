// Stand-in for the API-versioning package of ASP.NET Web API (see ABOUT.md).
namespace Microsoft.Web.Http
{
    /// <summary>
    /// An API version (major.minor).
    /// </summary>
    public class ApiVersion
    {
        private readonly int m_iMajor;
        private readonly int m_iMinor;

        public ApiVersion(int majorVersion, int minorVersion)
        {
            m_iMajor = majorVersion;
            m_iMinor = minorVersion;
        }

        public override string ToString()
        {
            return m_iMajor + "." + m_iMinor;
        }
    }
}
