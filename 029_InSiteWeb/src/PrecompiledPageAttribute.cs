/*
 * A repeatable assembly-level entry naming one page type that PrecompiledPageFactory may create;
 * AllowUnencryptedAccess also lets the page be reached through the plain wapllibrary and waplpath
 * query values.
 */
using System;
using System.Runtime.InteropServices;

namespace InSite.Web
{
    [ClassInterface(ClassInterfaceType.None)]
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class PrecompiledPageAttribute : System.Attribute
    {
        private string _pageTypeName;
        private bool _allowUnencryptedAccess;

        public string PageTypeName
        {
            get { return _pageTypeName; }
        }

        public bool AllowUnencryptedAccess
        {
            get { return _allowUnencryptedAccess; }
            set { _allowUnencryptedAccess = value;  }
        }

        public PrecompiledPageAttribute(string pageTypeName)
        {
            _pageTypeName = pageTypeName;
            // This stays off unless it is set as a named argument, so by default only the
            // encrypted "d" form reaches the page.
            _allowUnencryptedAccess = false;
        }
    }
}
