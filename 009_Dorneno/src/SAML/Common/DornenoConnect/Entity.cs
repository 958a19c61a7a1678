/*
 * Defines a WCF data contract base type whose public properties are serialized as DataMember
 * values and whose setters raise PropertyChanged only when the stored value changes. Each property
 * is backed by a private field marked OptionalField. Each setter compares the old and new values,
 * assigns the field, and then calls RaisePropertyChanged with the property's name, which is the
 * one place the event is fired. ExtensionData holds elements the serializer could not map. The
 * KnownType list lets the serializer accept the listed derived types wherever an Entity is
 * expected. No other state is shared and no call order is needed.
 */
namespace Dorneno.SAML.Common.DornenoConnect {
    /// <remarks/>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="Entity", Namespace="http://schemas.datacontract.org/2004/07/Dorneno.Connect.Entities")]
    [global::System.SerializableAttribute()]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.BAGObject))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Case))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.CaseType))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Company))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.CompanyNHR))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Document))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.CaseDocument))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.File))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Folder))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Person))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Citizen))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.MailingCode))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Meeting))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Topic))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Dorneno.SAML.Common.DornenoConnect.Task))]
    public class Entity : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        /// <remarks/>
        [global::System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CollectionIdentifierField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CreatedByField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime DateCreatedField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DornenoSequenceField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DornenoUniqueIDField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DeletedField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime DeletedOnField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string EntityUrlField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private global::Dorneno.SAML.Common.DornenoConnect.ExtendedPropertyValue[] ExtendedPropertiesField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ExternalIdField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ExternalIdentifierTypeField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string IdentifierField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsArchivedField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsProcessedField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LastModifiedByField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime LastModifiedDateField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool MayDeleteField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool MayUpdateField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string XmlDataField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string XmlDataXsdSchemaField;

        /// <remarks/>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string XmlDataXslFileNameField;

        /// <remarks/>
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            // Returns the holder that the DataContractSerializer filled with unrecognized elements
            // while reading; it is written back out on serialization, so elements from a newer
            // contract survive a read-modify-write round trip through this type.
            get {
                return this.extensionDataField;
            }
            set {
                // Unlike the data members, this setter raises no change notification; the backing
                // field is NonSerialized, so binary serialization of this Serializable class drops
                // this data.
                this.extensionDataField = value;
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string CollectionIdentifier {
            get {
                return this.CollectionIdentifierField;
            }
            set {
                // Strings are compared by reference, not by content: assigning a different string
                // instance with the same text still stores it and raises the event, while
                // assigning the same instance, or null over null, does nothing.
                if ((object.ReferenceEquals(this.CollectionIdentifierField, value) != true)) {
                    this.CollectionIdentifierField = value;
                    this.RaisePropertyChanged("CollectionIdentifier");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string CreatedBy {
            get {
                return this.CreatedByField;
            }
            set {
                // The event fires only after the field is written, so a handler that reads
                // CreatedBy sees the new value.
                if ((object.ReferenceEquals(this.CreatedByField, value) != true)) {
                    this.CreatedByField = value;
                    this.RaisePropertyChanged("CreatedBy");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime DateCreated {
            get {
                return this.DateCreatedField;
            }
            set {
                // DateTime.Equals compares ticks only, so setting the same instant with a
                // different Kind (Utc over Local with equal ticks) counts as no change; the old
                // Kind stays stored and no event is raised.
                if ((this.DateCreatedField.Equals(value) != true)) {
                    this.DateCreatedField = value;
                    this.RaisePropertyChanged("DateCreated");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int DornenoSequence {
            get {
                return this.DornenoSequenceField;
            }
            set {
                // Value comparison: setting 5 over 5 does nothing, and 5 over 0 stores it and
                // raises DornenoSequence; 0 is the value when the element is absent on the wire.
                if ((this.DornenoSequenceField.Equals(value) != true)) {
                    this.DornenoSequenceField = value;
                    this.RaisePropertyChanged("DornenoSequence");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string DornenoUniqueID {
            get {
                return this.DornenoUniqueIDField;
            }
            set {
                // Null and a string are different references, so clearing a set value to null
                // raises the event once; a second null assignment raises nothing.
                if ((object.ReferenceEquals(this.DornenoUniqueIDField, value) != true)) {
                    this.DornenoUniqueIDField = value;
                    this.RaisePropertyChanged("DornenoUniqueID");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public bool Deleted {
            get {
                return this.DeletedField;
            }
            set {
                // With EmitDefaultValue=false a false value is left out of the serialized output,
                // so a reader gets the default false either way; only true travels.
                if ((this.DeletedField.Equals(value) != true)) {
                    this.DeletedField = value;
                    this.RaisePropertyChanged("Deleted");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public System.DateTime DeletedOn {
            get {
                return this.DeletedOnField;
            }
            set {
                // Also omitted when it holds its default: DateTime.MinValue is not written, and a
                // receiver gets MinValue back for the missing element.
                if ((this.DeletedOnField.Equals(value) != true)) {
                    this.DeletedOnField = value;
                    this.RaisePropertyChanged("DeletedOn");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string EntityUrl {
            get {
                return this.EntityUrlField;
            }
            set {
                if ((object.ReferenceEquals(this.EntityUrlField, value) != true)) {
                    this.EntityUrlField = value;
                    this.RaisePropertyChanged("EntityUrl");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public global::Dorneno.SAML.Common.DornenoConnect.ExtendedPropertyValue[] ExtendedProperties {
            get {
                return this.ExtendedPropertiesField;
            }
            set {
                // The array reference is compared, not its contents: replacing an element inside
                // the current array raises no event, while assigning a new array, even one with
                // equal elements, does.
                if ((object.ReferenceEquals(this.ExtendedPropertiesField, value) != true)) {
                    this.ExtendedPropertiesField = value;
                    this.RaisePropertyChanged("ExtendedProperties");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string ExternalId {
            get {
                return this.ExternalIdField;
            }
            set {
                if ((object.ReferenceEquals(this.ExternalIdField, value) != true)) {
                    this.ExternalIdField = value;
                    this.RaisePropertyChanged("ExternalId");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string ExternalIdentifierType {
            get {
                return this.ExternalIdentifierTypeField;
            }
            set {
                // EmitDefaultValue=false applies to null here, so a null value produces no
                // element; an empty string is not the default and is still written.
                if ((object.ReferenceEquals(this.ExternalIdentifierTypeField, value) != true)) {
                    this.ExternalIdentifierTypeField = value;
                    this.RaisePropertyChanged("ExternalIdentifierType");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Identifier {
            get {
                return this.IdentifierField;
            }
            set {
                // Identifier keeps the default EmitDefaultValue, so a null value is still written
                // as an element marked nil rather than omitted.
                if ((object.ReferenceEquals(this.IdentifierField, value) != true)) {
                    this.IdentifierField = value;
                    this.RaisePropertyChanged("Identifier");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsArchived {
            get {
                return this.IsArchivedField;
            }
            set {
                // A boolean setter raises only on a real flip: setting true twice raises once.
                if ((this.IsArchivedField.Equals(value) != true)) {
                    this.IsArchivedField = value;
                    this.RaisePropertyChanged("IsArchived");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsProcessed {
            get {
                return this.IsProcessedField;
            }
            set {
                if ((this.IsProcessedField.Equals(value) != true)) {
                    this.IsProcessedField = value;
                    this.RaisePropertyChanged("IsProcessed");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string LastModifiedBy {
            get {
                return this.LastModifiedByField;
            }
            set {
                if ((object.ReferenceEquals(this.LastModifiedByField, value) != true)) {
                    this.LastModifiedByField = value;
                    this.RaisePropertyChanged("LastModifiedBy");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastModifiedDate {
            get {
                return this.LastModifiedDateField;
            }
            set {
                // Uses the same tick-based comparison as DateCreated.
                if ((this.LastModifiedDateField.Equals(value) != true)) {
                    this.LastModifiedDateField = value;
                    this.RaisePropertyChanged("LastModifiedDate");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool MayDelete {
            get {
                return this.MayDeleteField;
            }
            set {
                // Stored and serialized like any other flag; nothing in this class checks
                // MayDelete or MayUpdate before another property is changed.
                if ((this.MayDeleteField.Equals(value) != true)) {
                    this.MayDeleteField = value;
                    this.RaisePropertyChanged("MayDelete");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool MayUpdate {
            get {
                return this.MayUpdateField;
            }
            set {
                if ((this.MayUpdateField.Equals(value) != true)) {
                    this.MayUpdateField = value;
                    this.RaisePropertyChanged("MayUpdate");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string XmlData {
            get {
                return this.XmlDataField;
            }
            set {
                // The setter stores the string and notifies; it does not parse XmlData or check it
                // against XmlDataXsdSchema.
                if ((object.ReferenceEquals(this.XmlDataField, value) != true)) {
                    this.XmlDataField = value;
                    this.RaisePropertyChanged("XmlData");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string XmlDataXsdSchema {
            get {
                return this.XmlDataXsdSchemaField;
            }
            set {
                if ((object.ReferenceEquals(this.XmlDataXsdSchemaField, value) != true)) {
                    this.XmlDataXsdSchemaField = value;
                    this.RaisePropertyChanged("XmlDataXsdSchema");
                }
            }
        }

        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string XmlDataXslFileName {
            get {
                return this.XmlDataXslFileNameField;
            }
            set {
                // Serialized output order is set by the serializer (base types first, then members
                // alphabetically), not by declaration order here.
                if ((object.ReferenceEquals(this.XmlDataXslFileNameField, value) != true)) {
                    this.XmlDataXslFileNameField = value;
                    this.RaisePropertyChanged("XmlDataXslFileName");
                }
            }
        }

        /// <remarks/>
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <remarks/>
        protected void RaisePropertyChanged(string propertyName) {
            // The delegate is copied to a local before the null check, so a handler removed by
            // another thread between the check and the call cannot leave a null to invoke.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            // With no subscribers, nothing happens beyond the copy, so setters stay cheap when no
            // one listens.
            if ((propertyChanged != null)) {
                // Handlers run synchronously on the setter's thread with this instance as sender;
                // an exception from a handler propagates out of the property setter after the
                // field has already changed.
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
