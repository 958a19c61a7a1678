using System;

namespace InSite.Web.Wapl.UI
{
    /// <summary>
    /// A page or master page whose master page is given as a class instead of a .master file.
    /// </summary>
    public interface IPrecompiled
    {
        string PrecompiledMasterClass { get; set; }

        Type PrecompiledMasterType { get; set; }

        InSite.Web.UI.PrecompiledMasterPage PrecompiledMaster { get; set; }
    }
}
