/*
 * Lets a master page nest inside another master that is given as a compiled type. The static
 * constructor caches reflection handles to four private MasterPage fields, and type initialization
 * fails if any is missing. CreatePrecompiledMaster builds one master for an owner page or master:
 * it checks the owner's markup and content keys, fills the private template and owner fields, and
 * adds the master under the owner. ApplyMasterRecursive repeats this outward along the chain named
 * by each master's PrecompiledMasterClass, carrying a list of applied types to stop cycles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.ComponentModel;


namespace InSite.Web.UI
{
    //
    // Summary:
    //     When placed in a WAPL library, acts as the master class for other libraries.
    public class PrecompiledMasterPage : System.Web.UI.MasterPage, 
         InSite.Web.Wapl.UI.IPrecompiled
    {
        //
        // Fields

        private static FieldInfo contentTemplatesField = null;
        private static FieldInfo ownerControlField = null;
        private static FieldInfo masterPageField = null;
        private static FieldInfo contentTemplateCollectionField = null;

        /// <summary>
        /// The type named by PrecompiledMasterClass, which is the master this master nests inside;
        /// it is null when there is none.
        /// </summary>
        private System.Type _precompiledMasterType;


        //
        // Constructors
        //
        static PrecompiledMasterPage()
        {
            // Cache the underlying _contentTemplates field
            PrecompiledMasterPage.contentTemplatesField = typeof(MasterPage).GetField("_contentTemplates", BindingFlags.Instance | BindingFlags.NonPublic);
            if (PrecompiledMasterPage.contentTemplatesField == null)
            {
                throw new Exception("Could not use reflection to find the _contentTemplatesField field in the MasterPage class");
            }

            // Cache the underlying _ownerControl field
            PrecompiledMasterPage.ownerControlField = typeof(MasterPage).GetField("_ownerControl", BindingFlags.Instance | BindingFlags.NonPublic);
            if (PrecompiledMasterPage.ownerControlField == null)
            {
                throw new Exception("Could not use reflection to find the _ownerControl field in the MasterPage class");
            }

            // Cache the _master field in the MasterPage class
            PrecompiledMasterPage.masterPageField = typeof(MasterPage).GetField("_master", BindingFlags.Instance | BindingFlags.NonPublic);
            if (PrecompiledMasterPage.masterPageField == null)
            {
                throw new Exception("Could not use reflection to find the _master field in the Page class");
            }


            // Cache the underlying _contentTemplateCollection field
            PrecompiledMasterPage.contentTemplateCollectionField = typeof(MasterPage).GetField("_contentTemplateCollection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (PrecompiledMasterPage.contentTemplateCollectionField == null)
            {
                throw new Exception("Could not use reflection to find the _contentTemplateCollection field in the Page class");
            }
        }


        //
        // Methods

        public static PrecompiledMasterPage CreatePrecompiledMaster(TemplateControl owner, HttpContext context, System.Type masterPageClass, IDictionary contentTemplateCollection)
        {
            PrecompiledMasterPage compiledMasterBase = null;
            // Without a master type, content templates would have no target, so their presence is
            // an error; otherwise null is returned and nothing is attached.
            if (masterPageClass == null)
            {
                if (contentTemplateCollection != null && contentTemplateCollection.Count > 0)
                {
                    throw new HttpException("Content controls are allowed only in content page that references a master page.");
                }
                return null;
            }
            // Needs a public parameterless constructor. A type that does not derive from
            // PrecompiledMasterPage yields null through as, and the exception below is thrown.
            compiledMasterBase = (Activator.CreateInstance(masterPageClass) as PrecompiledMasterPage);
            if (compiledMasterBase == null)
            {
                throw new Exception(String.Format("Could not initate {0}", masterPageClass));
            }
            if (owner.HasControls())
            {
                foreach (Control control in owner.Controls)
                {
                    LiteralControl literalControl = control as LiteralControl;
                    // Only literal controls made solely of white space may sit directly under the
                    // owner. A literal "\r\n  " passes because FirstNonWhiteSpaceIndex returns -1,
                    // while any other control or text throws. These controls are then cleared, so
                    // the master becomes the owner's only child.
                    if (literalControl == null || Util.FirstNonWhiteSpaceIndex(literalControl.Text) >= 0)
                    {
                        throw new HttpException("Content controls have to be top-level controls in a content page or a nested master page that references a master page.");
                    }
                }
                owner.Controls.Clear();
            }
            // Checked after clearing, since a read-only collection cannot take the master that is
            // added at the end.
            if (owner.Controls.IsReadOnly)
            {
                throw new HttpException("MasterPage cannot be applied to this page because the control collection is read-only. If the page contains code blocks, make sure they are placed inside content controls (i.e. <asp:Content runat=server />)");
            }
            if (contentTemplateCollection != null)
            {
                foreach (string contentPlaceHolderId in contentTemplateCollection.Keys)
                {
                    // Keys are compared in lower case, so a content key "MainContent" must appear
                    // as "maincontent" in the master's placeholder list.
                    if (!compiledMasterBase.ContentPlaceHolders.Contains(contentPlaceHolderId.ToLower(CultureInfo.InvariantCulture)))
                    {
                        throw new HttpException(string.Format("Cannot find ContentPlaceHolder '{0}' in the master page '{1}', verify content control's ContentPlaceHolderID attribute in the content page.", contentPlaceHolderId, masterPageClass));
                    }
                }
                // Goes through the ContentTemplates setter straight into MasterPage's private
                // _contentTemplates field.
                compiledMasterBase.ContentTemplates = contentTemplateCollection;
            }
            // The owner is set first, then the master is initialized against the owner's page and
            // added as the owner's child.
            compiledMasterBase.OwnerControl = owner;
            compiledMasterBase.InitializeAsUserControl(owner.Page);
            owner.Controls.Add(compiledMasterBase);
            return compiledMasterBase;
        }

        #region IPrecompile Members

        /// <summary>
        /// The getter defers to the base property, while the setter writes MasterPage's private
        /// _contentTemplates field by reflection.
        /// </summary>
        [Browsable(false)]
        protected internal IDictionary ContentTemplates
        {
            get
            {
                return base.ContentTemplates;
            }

            set
            {
                PrecompiledMasterPage.contentTemplatesField.SetValue(this, value);
            }
        }

        /// <summary>
        /// Reads and writes MasterPage's private _ownerControl field; a value that is not a
        /// TemplateControl reads as null.
        /// </summary>
        [Browsable(false)]
        protected internal TemplateControl OwnerControl
        {
            get
            {
                return PrecompiledMasterPage.ownerControlField.GetValue(this) as TemplateControl;
            }
            set
            {
                PrecompiledMasterPage.ownerControlField.SetValue(this, value);
            }
        }


        [Category("Behavior"), DefaultValue("")]
        public string PrecompiledMasterClass {
            get
            {
                if (this._precompiledMasterType == null)
                    return string.Empty;
                return (this._precompiledMasterType.FullName);
            }
            set
            {
                // Resolves the name the same way PrecompiledPage does: Type.GetType first, then
                // this master's own assembly. An unresolved name stores null, and the getter
                // returns an empty string, which ends the chain.
                Type type = Type.GetType(value);
                if (type == null) {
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
                return (this._precompiledMasterType);
            }
            set
            {
                this._precompiledMasterType = value;
            }
        }

        [Browsable(false)]
        public PrecompiledMasterPage PrecompiledMaster {
            get
            {
                // Holds the next outer master, which ApplyMasterRecursive creates and keeps in
                // MasterPage's private _master field.
                return PrecompiledMasterPage.masterPageField.GetValue(this) as PrecompiledMasterPage;
            }
            set
            {
                PrecompiledMasterPage.masterPageField.SetValue(this, value);
            }
        }

        /// <summary>
        /// Re-exposes the base placeholder list so CreatePrecompiledMaster can check content keys
        /// against it.
        /// </summary>
        protected internal IList ContentPlaceHolders {
            get {
                return base.ContentPlaceHolders;
            }
        }

        /// <summary>
        /// Walks outward one master at a time until a master names none. Example: page master A
        /// seeds the list [A]; A names B, so B is created with A's own content templates and the
        /// list becomes [A, B]; if B then names A, A is already listed and the call throws instead
        /// of looping.
        /// </summary>
        internal static void ApplyMasterRecursive(PrecompiledMasterPage precompiledMaster, List<System.Type> appliedMasterTypes)
        {
            if (!String.IsNullOrEmpty(precompiledMaster.PrecompiledMasterClass))
            {
                if (appliedMasterTypes.Contains(precompiledMaster.PrecompiledMasterType))
                {
                    throw new InvalidOperationException(string.Format("Circular MasterPageFile references '{0}' are not allowed.", precompiledMaster.PrecompiledMasterClass));
                }
                // Uses the same path format as the page: the type's full name, '/', then the full
                // name plus ".Master".
                precompiledMaster.MasterPageFile = precompiledMaster.PrecompiledMasterType.ToString() + "/" + precompiledMaster.PrecompiledMasterType.FullName + ".Master";
                precompiledMaster.PrecompiledMaster = PrecompiledMasterPage.CreatePrecompiledMaster(precompiledMaster, precompiledMaster.Context, precompiledMaster.PrecompiledMasterType, (IDictionary)PrecompiledMasterPage.contentTemplateCollectionField.GetValue(precompiledMaster));
                appliedMasterTypes.Add(precompiledMaster.PrecompiledMasterType);
                PrecompiledMasterPage.ApplyMasterRecursive(precompiledMaster.PrecompiledMaster, appliedMasterTypes);
            }
        }


        #endregion
    }
}
