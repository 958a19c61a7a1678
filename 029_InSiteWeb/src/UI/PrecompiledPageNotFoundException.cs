using System;

namespace InSite.Web.UI {
    /// <summary>
    /// An exception that is thrown when a precompiled page with
    /// the specified pageClassName does not exist in the specified assembly.
    /// </summary>
    public class PrecompiledPageNotFoundException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="PrecompiledPageNotFoundException"/> class.
        /// </summary>
        /// <param name="assemblyName">Name of the assembly.</param>
        /// <param name="pageClassName">Name of the page class.</param>
        public PrecompiledPageNotFoundException(string assemblyName, string pageClassName)
            : base(string.Format("Could not find page with the class name {0} in assembly {1}", pageClassName, assemblyName)) {
        }
    }
}
