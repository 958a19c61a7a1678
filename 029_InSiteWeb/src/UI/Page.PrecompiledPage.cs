/*
 * Gives a page a master page that is chosen as a compiled type instead of a .master file. The
 * static constructor caches reflection handles to Page's private _master and
 * _contentTemplateCollection fields, and type initialization fails if either is absent. In
 * OnPreInit, before the base handling, the type named by PrecompiledMasterClass is built through
 * PrecompiledMasterPage.CreatePrecompiledMaster with the page's content templates and stored in
 * _master. That master's own chain of masters is then applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Web.UI;
using Page = System.Web.UI.Page;

namespace InSite.Web.UI
{
    public class PrecompiledPage : Page, InSite.Web.Wapl.UI.IPrecompiled
    {
        // FieldInfo for the _master private field in the Page class
        private static FieldInfo masterPageField = null;
        // FieldInfo for the _contentTemplateCollection private field in the Page class
        private static FieldInfo contentTemplateCollectionField = null;

        private System.Type _precompiledMasterType;

        static PrecompiledPage()
        {
            // Cache the _master field in the Page class
            PrecompiledPage.masterPageField = typeof(Page).GetField("_master", BindingFlags.Instance | BindingFlags.NonPublic);
            if (PrecompiledPage.masterPageField == null)
            {
                throw new Exception("Could not use reflection to find the _master field in the Page class");
            }


            // Cache the underlying _contentTemplateCollection field
            PrecompiledPage.contentTemplateCollectionField = typeof(Page).GetField("_contentTemplateCollection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (PrecompiledPage.contentTemplateCollectionField == null)
            {
                throw new Exception("Could not use reflection to find the _contentTemplateCollection field in the Page class");
            }
        }

        #region IPrecompiled properties
        [Category("Behavior"), DefaultValue("")]
        public string PrecompiledMasterClass
        {
            get
            {
                if (this._precompiledMasterType == null)
                    return string.Empty;
                return (this._precompiledMasterType.FullName);
            }
            set
            {
                // Type.GetType finds a bare full name only in this library or the core library, so
                // the page's own assembly is tried next. An unresolved name stores null, and the
                // getter then returns an empty string, so no master is applied.
                Type type = Type.GetType(value);
                if (type == null) 
                {
                    Assembly thisAssembly = this.GetType().Assembly;
                    type = thisAssembly.GetType(value);
                }
                this._precompiledMasterType = type;
            }
        }

        public Type PrecompiledMasterType
        {
            get
            {
                return(this._precompiledMasterType);
            }
            set
            {
                this._precompiledMasterType = value;
            }
        }

        [Browsable(false)]
        public PrecompiledMasterPage PrecompiledMaster
        {
            get
            {
                // Reads the framework's private master field; a master that is not a
                // PrecompiledMasterPage reads as null.
                return PrecompiledPage.masterPageField.GetValue(this) as PrecompiledMasterPage;
            }
            set
            {
                PrecompiledPage.masterPageField.SetValue(this, value);
            }
        }

        #endregion

        protected override void OnPreInit(EventArgs e)
        {
            this.ApplyPrecompiledMasterPage();
            base.OnPreInit(e);
        }

        void ApplyPrecompiledMasterPage()
        {
            if (!string.IsNullOrEmpty(this.PrecompiledMasterClass))
            {
                // Type.ToString yields the full name, so a master type Site.Main gives
                // "Site.Main/Site.Main.Master".
                this.MasterPageFile = this.PrecompiledMasterType.ToString() + "/" + this.PrecompiledMasterType.FullName + ".Master";

                this.PrecompiledMaster = PrecompiledMasterPage.CreatePrecompiledMaster(this, this.Context, this.PrecompiledMasterType, (System.Collections.IDictionary)PrecompiledPage.contentTemplateCollectionField.GetValue(this));

                // The list starts with this master type so that ApplyMasterRecursive can reject a
                // chain that loops back to it.
                List<System.Type> appliedMasterTypes = new List<System.Type>();
                appliedMasterTypes.Add(this.PrecompiledMasterType);
                PrecompiledMasterPage.ApplyMasterRecursive(this.PrecompiledMaster, appliedMasterTypes);
            }
        }
    }
}
