using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace InSite.Web.UI.WebControls.WebParts
{
    /// <summary>
    /// Rewrites WebPart type names held in shared personalization when a layout is loaded and
    /// saved, through reflection on hidden framework types.
    /// </summary>
    public class SqlPersonalizationProvider : System.Web.UI.WebControls.WebParts.SqlPersonalizationProvider
    {
        // Type of the BlobPersonalizationState class, reflected only because it's hidden in .NET
        Type blobPersonalizationStateType;
        // FieldInfo for the _extractedState field in the BlobPersonalizationState class
        FieldInfo extractedStateFieldInfo;
        // PropertyInfo for the SharedState property in the BlobPersonalizationState class
        PropertyInfo sharedStatePropertyInfo;
        // Type of the PersonalizationInfo nested class in the BlobPersonalizationState class,
        // which stores information for each WebPart's personalized properties
        Type personalizationInfoType;
        // FieldInfo for the _controlType field in the PersonalizationInfo nested class
        FieldInfo controlTypeFieldInfo;
        // FieldInfo for the _customProperties field in the PersonalizationInfo nested class
        FieldInfo customPropertiesFieldInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlPersonalizationProvider"/> class.
        /// </summary>
        public SqlPersonalizationProvider()
        {
            // Assign all Reflected objects
            blobPersonalizationStateType = this.GetType().BaseType.Assembly.GetType("System.Web.UI.WebControls.WebParts.BlobPersonalizationState");
            // All lookups assume the framework's private members exist; a missing one yields null
            // and later a NullReferenceException, since nothing is checked.
            extractedStateFieldInfo = blobPersonalizationStateType.GetField("_extractedState", BindingFlags.Instance | BindingFlags.NonPublic);
            sharedStatePropertyInfo = blobPersonalizationStateType.GetProperty("SharedState", BindingFlags.Instance | BindingFlags.NonPublic);
            personalizationInfoType = blobPersonalizationStateType.GetNestedType("PersonalizationInfo", BindingFlags.NonPublic);
            controlTypeFieldInfo = personalizationInfoType.GetField("_controlType");
            customPropertiesFieldInfo = personalizationInfoType.GetField("_customProperties");
        }

        /// <summary>
        /// Performs a wrapper around the internal LoadPersonalizationState(PersonalizationState, boolean) implementation. Overridden.
        /// </summary>
        /// <param name="webPartManager">The <see cref="T:System.Web.UI.WebControls.WebParts.WebPartManager" /> to associate with a <see cref="T:System.Web.UI.WebControls.WebParts.PersonalizationState" /> object.</param>
        /// <param name="ignoreCurrentUser">Specifies whether to obtain the <see cref="T:System.Web.UI.WebControls.WebParts.PersonalizationState" /> object for the current user or for all users.</param>
        /// <returns>
        /// A <see cref="T:System.Web.UI.WebControls.WebParts.PersonalizationState" /> object for the <see cref="T:System.Web.UI.WebControls.WebParts.WebPartManager" /> with either shared or user-specific state based on the <paramref name="ignoreCurrentUser" /> value.
        /// </returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// The <paramref name="webPartManager" /> is null.
        /// </exception>
        /// <exception cref="T:System.InvalidOperationException">
        /// The AnonymousIdentificationModule is disabled, so the provider cannot load personalization state for a user.-or-The <paramref name="webPartManager" /> is not defined.
        /// </exception>
        public override PersonalizationState LoadPersonalizationState(WebPartManager webPartManager, bool ignoreCurrentUser)
        {
            // Load the PersonalizationState from the base SqlPersonalizationState object
            PersonalizationState state = base.LoadPersonalizationState(webPartManager, ignoreCurrentUser);

            // Reflect the BlobPersonalizationState.SharedState private property to get the shared state IDictionary for this state
            IDictionary sharedState = (IDictionary)sharedStatePropertyInfo.GetValue(state, null);

            // Enumerate each DictionaryEntry representing a WebPart PersonalizationInfo in the sharedState
            foreach (DictionaryEntry sharedStateEntry in sharedState ?? new Hashtable())
            {
                // Get the Type of the WebPart represented by this sharedStateEntry
                Type controlType = (Type)controlTypeFieldInfo.GetValue(sharedStateEntry.Value);

                // If this sharedStateEntry does not represent the WebPartManager dynamic WebPart personalization, we can't fix it anyway
                if (controlType == typeof(WebPartManager))
                {
                    // Tracks whether any name was rewritten, so the dictionary is written back
                    // only when needed.
                    bool changed = false;

                    // Enumerate each record in the DynamicWebPartsShared PersonalizationDictionary:
                    PersonalizationDictionary customProperties = (PersonalizationDictionary)customPropertiesFieldInfo.GetValue(sharedStateEntry.Value);
                    // The indexer returns null for an absent key, so parts without dynamic shared
                    // WebParts are skipped.
                    if (customProperties["DynamicWebPartsShared"] != null)
                    {
                        object[] sharedEntryValueArray = (object[])customProperties["DynamicWebPartsShared"].Value;

                        // The array is laid out in groups of four, with the type name at offset 1
                        // of each group; i starts at 1 and steps by 4 to visit only those names.
                        for (int i = 1; i < sharedEntryValueArray.Length; i += 4)
                        {
                            if (sharedEntryValueArray[i] != null)
                            {
                                string value = (string)sharedEntryValueArray[i];
                                // Prefixes are rewritten in order, most specific first, so
                                // "SolriVio.Web.UI.InSite.X" becomes "InSite.Web.UI.Cms.X" and not
                                // "InSite.Web.UI.InSite.X". Adsl names keep their prefix.
                                if (value.StartsWith("SolriVio.Web.UI.InSite"))
                                    value = "InSite.Web.UI.Cms" + value.Substring("SolriVio.Web.UI.InSite".Length);
                                else if (value.StartsWith("SolriVio.Web.UI") && !value.StartsWith("SolriVio.Web.UI.Adsl"))
                                    value = "InSite.Web.UI" + value.Substring("SolriVio.Web.UI".Length);

                                // Also rewrites an assembly-name suffix; the extra -1 removes the
                                // separator before it, so "T,SolriVio.Web.UI" becomes
                                // "TInSite.Web" with no comma.
                                if (value.EndsWith("SolriVio.Web.UI"))
                                    value = value.Substring(0, value.Length - "SolriVio.Web.UI".Length - 1) + "InSite.Web";
                                else if (value.EndsWith("SolriVio.Web.Syndication"))
                                    value = value.Substring(0, value.Length - "SolriVio.Web.Syndication".Length - 1) + "InSite.Web.Syndication";

                                // Only entries that actually changed are written back into the
                                // array.
                                if ((string)sharedEntryValueArray[i] != value)
                                {
                                    sharedEntryValueArray[i] = value;
                                    changed = true;
                                }
                            }
                        }

                        if (changed)
                            customPropertiesFieldInfo.SetValue(sharedStateEntry.Value, customProperties);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Before saving, dynamic UserControl entries are replaced by the concrete
        /// PrecompiledUserControl type, so they are stored by type rather than by path.
        /// </summary>
        public override void SavePersonalizationState(PersonalizationState state)
        {
            IDictionary extractedState = extractedStateFieldInfo.GetValue(state) as IDictionary;

            bool changed = false;

            foreach (DictionaryEntry sharedStateEntry in extractedState)
            {
                Type controlType = (Type)controlTypeFieldInfo.GetValue(sharedStateEntry.Value);

                if (controlType == typeof(WebPartManager))
                {
                    bool sharedChanged = false;

                    PersonalizationDictionary customProperties = (PersonalizationDictionary)customPropertiesFieldInfo.GetValue(sharedStateEntry.Value);
                    if (customProperties != null && customProperties["DynamicWebPartsShared"] != null)
                    {
                        object[] sharedEntryValueArray = (object[])customProperties["DynamicWebPartsShared"].Value;

                        // Groups of four: offset 0 is the WebPart ID, offset 1 the type name,
                        // offset 2 a value that is blanked when the type is replaced.
                        for (int i = 0; i < sharedEntryValueArray.Length; i += 4)
                        {
                            if (sharedEntryValueArray[i + 1] != null)
                            {
                                Type valueType = Type.GetType((string)sharedEntryValueArray[i + 1]);

                                string webPartId = (string)sharedEntryValueArray[i];

                                if (valueType == typeof(UserControl))
                                {
                                    // The WebPart with this ID must exist and have at least one
                                    // child control; otherwise this line throws.
                                    PrecompiledUserControl precompiledUserControl = state.WebPartManager.WebParts[webPartId].Controls[0] as PrecompiledUserControl;
                                    if (precompiledUserControl != null)
                                    {
                                        string assemblyName = precompiledUserControl.GetType().AssemblyQualifiedName;
                                        string[] splittedNames = assemblyName.Split(',');

                                        string newAssemblyQualifiedName = string.Format("{0},{1}", splittedNames[0], splittedNames[1]);

                                        sharedEntryValueArray[i + 1] = newAssemblyQualifiedName;
                                        sharedEntryValueArray[i + 2] = "";
                                        sharedChanged = true;
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }

                    if (sharedChanged)
                        customPropertiesFieldInfo.SetValue(sharedStateEntry.Value, customProperties);
                }
            }

            if (changed)
                extractedStateFieldInfo.SetValue(state, extractedState);
            // The base save always runs, whether or not anything was rewritten.
            base.SavePersonalizationState(state);
        }
    }
}
