/*
 * An empty user control base class; SqlPersonalizationProvider checks for it by type when saving
 * shared dynamic web part entries.
 */
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace InSite.Web.UI
{
    public class PrecompiledUserControl : UserControl
    {
        public PrecompiledUserControl()
        {
        }
    }
}
