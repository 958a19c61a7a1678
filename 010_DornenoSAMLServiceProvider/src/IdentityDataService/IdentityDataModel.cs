namespace Dorneno.SAML.ServiceProvider.IdentityDataService
{
    using System.Data.Services.Common;
    using System.Collections.ObjectModel;
    using System;
    using System.CodeDom.Compiler;

    /// <summary>
    /// There are no comments for User in the schema.
    /// </summary>
    [DataServiceKeyAttribute("Id")]
    public class User
    {
        /// <summary>
        /// There are no comments for Id.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Guid _Id;
        
        /// <summary>
        /// There are no comments for FirstName.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _FirstName;
        
        /// <summary>
        /// There are no comments for Prefix.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _Prefix;
        
        /// <summary>
        /// There are no comments for Surname.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _Surname;
        
        /// <summary>
        /// There are no comments for PhoneNumber.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _PhoneNumber;
        
        /// <summary>
        /// There are no comments for EmailAddress.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _EmailAddress;
        
        /// <summary>
        /// There are no comments for IsAdmin.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Boolean> _IsAdmin;
        
        /// <summary>
        /// There are no comments for UpdatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _UpdatedOn;
        
        /// <summary>
        /// There are no comments for UpdatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _UpdatedBy;
        
        /// <summary>
        /// There are no comments for DeletedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _DeletedOn;
        
        /// <summary>
        /// There are no comments for DeletedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _DeletedBy;
        
        /// <summary>
        /// There are no comments for Disabled.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Boolean> _Disabled;
        
        /// <summary>
        /// There are no comments for CustomerId.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Guid _CustomerId;
        
        /// <summary>
        /// There are no comments for Flags.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Int64 _Flags;
        
        /// <summary>
        /// There are no comments for PreferredLanguage.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _PreferredLanguage;
        
        /// <summary>
        /// There are no comments for CreatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _CreatedOn;
        
        /// <summary>
        /// There are no comments for CreatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _CreatedBy;

        /// <summary>
        /// There are no comments for Memberships in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Collection<Membership> _Memberships = new Collection<Membership>();
        
        /// <summary>
        /// There are no comments for Customer in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Customer _Customer;

        /// <summary>
        /// Returns a string representing this instance.
        /// </summary>
        /// <returns>A string representation of the current instance of the User object.</returns>
        public override System.String ToString()
        {
            try
            {
                String tmp = String.Empty;
                if (Prefix != null && Prefix.Length > 0) { tmp = Prefix + " "; }
                return FirstName + " " + tmp + Surname;
            } catch { };

            return base.ToString();
        }

        /// <summary>
        /// Returns a string representing this instance.
        /// </summary>
        /// <param name="bIncludeEmail">Optional switch to include the e-mail address in the result.</param>
        /// <returns>A string representation of the current instance of the User object.</returns>
        public System.String ToString(System.Boolean bIncludeEmail)
        {
            try
            {
                String tmp = this.ToString();
                if (bIncludeEmail) { tmp += " <" + EmailAddress + ">"; }
                return tmp;
            } catch { };

            return base.ToString();
        }

        /// <summary>
        /// Create a new User object.
        /// </summary>
        /// <param name="Id">Initial value of Id.</param>
        /// <param name="customerId">Initial value of CustomerId.</param>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public static User CreateUser(global::System.Guid ID, global::System.Guid customerId)
        {
            return new User()
            {
                Id = ID,
                CustomerId = customerId,
            };
        }

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Guid Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                this._Id = value;
            }
        }
        
        /// <summary>
        /// There are no comments for FirstName in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String FirstName
        {
            get
            {
                return this._FirstName;
            }
            set
            {
                this._FirstName = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Prefix in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String Prefix
        {
            get
            {
                return this._Prefix;
            }
            set
            {
                this._Prefix = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Surname in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String Surname
        {
            get
            {
                return this._Surname;
            }
            set
            {
                this._Surname = value;
            }
        }
        
        /// <summary>
        /// There are no comments for PhoneNumber in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String PhoneNumber
        {
            get
            {
                return this._PhoneNumber;
            }
            set
            {
                this._PhoneNumber = value;
            }
        }
        
        /// <summary>
        /// There are no comments for EmailAddress in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String EmailAddress
        {
            get
            {
                return this._EmailAddress;
            }
            set
            {
                this._EmailAddress = value;
            }
        }
        
        /// <summary>
        /// There are no comments for IsAdmin in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Boolean> IsAdmin
        {
            get
            {
                return this._IsAdmin;
            }
            set
            {
                this._IsAdmin = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> UpdatedOn
        {
            get
            {
                return this._UpdatedOn;
            }
            set
            {
                this._UpdatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> UpdatedBy
        {
            get
            {
                return this._UpdatedBy;
            }
            set
            {
                this._UpdatedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> DeletedOn
        {
            get
            {
                return this._DeletedOn;
            }
            set
            {
                this._DeletedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> DeletedBy
        {
            get
            {
                return this._DeletedBy;
            }
            set
            {
                this._DeletedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Disabled in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Boolean> Disabled
        {
            get
            {
                return this._Disabled;
            }
            set
            {
                this._Disabled = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CustomerId in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Guid CustomerId
        {
            get
            {
                return this._CustomerId;
            }
            set
            {
                this._CustomerId = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Flags in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Int64 Flags
        {
            get
            {
                return this._Flags;
            }
            set
            {
                this._Flags = value;
            }
        }
        
        /// <summary>
        /// There are no comments for PreferredLanguage in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String PreferredLanguage
        {
            get
            {
                return this._PreferredLanguage;
            }
            set
            {
                this._PreferredLanguage = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> CreatedOn
        {
            get
            {
                return this._CreatedOn;
            }
            set
            {
                this._CreatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> CreatedBy
        {
            get
            {
                return this._CreatedBy;
            }
            set
            {
                this._CreatedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Memberships in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Collection<Membership> Memberships
        {
            get
            {
                return this._Memberships;
            }
            set
            {
                if ((value != null))
                {
                    this._Memberships = value;
                }
            }
        }
        
        /// <summary>
        /// There are no comments for Customer in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Customer Customer
        {
            get
            {
                return this._Customer;
            }
            set
            {
                this._Customer = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for License in the schema.
    /// </summary>
    [DataServiceKeyAttribute("Id")]
    public class License
    {
        /// <summary>
        /// There are no comments for Id.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Guid _Id;
        
        /// <summary>
        /// There are no comments for ReadOnly.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Boolean _ReadOnly;
        
        /// <summary>
        /// There are no comments for CustomerId.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Guid _CustomerId;
        
        /// <summary>
        /// There are no comments for ValidFrom.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _ValidFrom;
        
        /// <summary>
        /// There are no comments for ValidUntil.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _ValidUntil;
        
        /// <summary>
        /// There are no comments for DeletedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _DeletedOn;
        
        /// <summary>
        /// There are no comments for DeletedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _DeletedBy;
        
        /// <summary>
        /// There are no comments for LicenseNumber.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _LicenseNumber;
        
        /// <summary>
        /// There are no comments for Flags.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Int64 _Flags;
        
        /// <summary>
        /// There are no comments for CreatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _CreatedOn;
        
        /// <summary>
        /// There are no comments for CreatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _CreatedBy;
        
        /// <summary>
        /// There are no comments for UpdatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _UpdatedOn;
        
        /// <summary>
        /// There are no comments for UpdatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _UpdatedBy;

        /// <summary>
        /// There are no comments for LicenseAttributes in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Collection<LicenseAttribute> _LicenseAttributes = new Collection<LicenseAttribute>();
        
        /// <summary>
        /// There are no comments for Application in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Application _Application;
        
        /// <summary>
        /// There are no comments for Customer in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Customer _Customer;

        /// <summary>
        /// Returns a string representing this instance.
        /// </summary>
        /// <returns>A string representation of the current instance of the License object.</returns>
        public override System.String ToString()
        {
            try
            {
                String tmp = string.Empty;
                if (this.Application != null) tmp = this.Application.Name;
                if (this.Customer != null) tmp += " (" + this.Customer.Name + ")";

                return tmp;
            }
            catch { };

            return base.ToString();
        }

        /// <summary>
        /// Create list of attributes from this license.
        /// </summary>
        /// <returns>List of allowed attributes.</returns>
        public System.String[] GetAllowedAttributes()
        {
            if (this.Application != null && !String.IsNullOrEmpty(this.Application.AllowedAttributes))
            {
                return this.Application.AllowedAttributes.Split(new char[] { '|', ',', ';' });
            }

            return new System.String[0];
        }

        /// <summary>
        /// Create a new License object.
        /// </summary>
        /// <param name="Id">Initial value of Id.</param>
        /// <param name="readOnly">Initial value of ReadOnly.</param>
        /// <param name="customerId">Initial value of CustomerId.</param>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public static License CreateLicense(global::System.Guid ID, global::System.Boolean readOnly, global::System.Guid customerId)
        {
            return new License()
            {
                Id = ID,
                ReadOnly = readOnly,
                CustomerId = customerId,
            };
        }

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Guid Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                this._Id = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ReadOnly in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Boolean ReadOnly
        {
            get
            {
                return this._ReadOnly;
            }
            set
            {
                this._ReadOnly = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CustomerId in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Guid CustomerId
        {
            get
            {
                return this._CustomerId;
            }
            set
            {
                this._CustomerId = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ValidFrom in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> ValidFrom
        {
            get
            {
                return this._ValidFrom;
            }
            set
            {
                this._ValidFrom = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ValidUntil in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> ValidUntil
        {
            get
            {
                return this._ValidUntil;
            }
            set
            {
                this._ValidUntil = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> DeletedOn
        {
            get
            {
                return this._DeletedOn;
            }
            set
            {
                this._DeletedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> DeletedBy
        {
            get
            {
                return this._DeletedBy;
            }
            set
            {
                this._DeletedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for LicenseNumber in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String LicenseNumber
        {
            get
            {
                return this._LicenseNumber;
            }
            set
            {
                this._LicenseNumber = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Flags in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Int64 Flags
        {
            get
            {
                return this._Flags;
            }
            set
            {
                this._Flags = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> CreatedOn
        {
            get
            {
                return this._CreatedOn;
            }
            set
            {
                this._CreatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> CreatedBy
        {
            get
            {
                return this._CreatedBy;
            }
            set
            {
                this._CreatedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> UpdatedOn
        {
            get
            {
                return this._UpdatedOn;
            }
            set
            {
                this._UpdatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> UpdatedBy
        {
            get
            {
                return this._UpdatedBy;
            }
            set
            {
                this._UpdatedBy = value;
            }
        }

        /// <summary>
        /// There are no comments for LicenseAttributes in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Collection<LicenseAttribute> LicenseAttributes
        {
            get
            {
                return this._LicenseAttributes;
            }
            set
            {
                if ((value != null))
                {
                    this._LicenseAttributes = value;
                }
            }
        }
        
        /// <summary>
        /// There are no comments for Application in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Application Application
        {
            get
            {
                return this._Application;
            }
            set
            {
                this._Application = value;
            }
        }

        /// <summary>
        /// There are no comments for Customer in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Customer Customer
        {
            get
            {
                return this._Customer;
            }
            set
            {
                this._Customer = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for LicenseAttribute in the schema.
    /// </summary>
    [DataServiceKeyAttribute("Id")]
    public class LicenseAttribute
    {
        /// <summary>
        /// There are no comments for Id.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Guid _Id;

        /// <summary>
        /// There are no comments for ValidFrom.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _ValidFrom;
        
        /// <summary>
        /// There are no comments for ValidUntil.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _ValidUntil;
        
        /// <summary>
        /// There are no comments for Name.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _Name;
        
        /// <summary>
        /// There are no comments for Value.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _Value;
        
        /// <summary>
        /// There are no comments for CreatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _CreatedOn;
        
        /// <summary>
        /// There are no comments for CreatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _CreatedBy;
        
        /// <summary>
        /// There are no comments for UpdatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _UpdatedOn;
        
        /// <summary>
        /// There are no comments for UpdatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _UpdatedBy;
        
        /// <summary>
        /// There are no comments for DeletedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _DeletedOn;
        
        /// <summary>
        /// There are no comments for DeletedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _DeletedBy;
        
        /// <summary>
        /// There are no comments for License in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private License _License;

        /// <summary>
        /// Returns a string representing this instance.
        /// </summary>
        /// <returns>A string representation of the current instance of the LicenseAttribute object.</returns>
        public override System.String ToString()
        {
            try { return String.Format("{0} = {1}", this.Name, this.Value); } catch { };

            return base.ToString();
        }

        /// <summary>
        /// Create a new LicenseAttribute object.
        /// </summary>
        /// <param name="Id">Initial value of Id.</param>
        /// <param name="name">Initial value of Name.</param>
        /// <param name="value">Initial value of Value.</param>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public static LicenseAttribute CreateLicenseAttribute(global::System.Guid ID, global::System.String name, global::System.String value)
        {
            return new LicenseAttribute()
            {
                Id = ID,
                Name = name,
                Value = value,
            };
        }

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Guid Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                this._Id = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ValidFrom in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> ValidFrom
        {
            get
            {
                return this._ValidFrom;
            }
            set
            {
                this._ValidFrom = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ValidUntil in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> ValidUntil
        {
            get
            {
                return this._ValidUntil;
            }
            set
            {
                this._ValidUntil = value;
            }
        }
     
        /// <summary>
        /// There are no comments for Name in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                this._Name = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Value in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String Value
        {
            get
            {
                return this._Value;
            }
            set
            {
                this._Value = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> CreatedOn
        {
            get
            {
                return this._CreatedOn;
            }
            set
            {
                this._CreatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> CreatedBy
        {
            get
            {
                return this._CreatedBy;
            }
            set
            {
                this._CreatedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> UpdatedOn
        {
            get
            {
                return this._UpdatedOn;
            }
            set
            {
                this._UpdatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> UpdatedBy
        {
            get
            {
                return this._UpdatedBy;
            }
            set
            {
                this._UpdatedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> DeletedOn
        {
            get
            {
                return this._DeletedOn;
            }
            set
            {
                this._DeletedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> DeletedBy
        {
            get
            {
                return this._DeletedBy;
            }
            set
            {
                this._DeletedBy = value;
            }
        }

        /// <summary>
        /// There are no comments for License in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public License License
        {
            get
            {
                return this._License;
            }
            set
            {
                this._License = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for Application in the schema.
    /// </summary>
    [DataServiceKeyAttribute("Id")]
    public class Application
    {
        /// <summary>
        /// There are no comments for Id.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Guid _Id;
        
        /// <summary>
        /// There are no comments for Name.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _Name;
        
        /// <summary>
        /// There are no comments for ServiceProviderId.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _ServiceProviderId;
        
        /// <summary>
        /// There are no comments for AllowedAttributes.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _AllowedAttributes;
        
        /// <summary>
        /// There are no comments for DeletedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTime> _DeletedOn;
        
        /// <summary>
        /// There are no comments for DeletedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _DeletedBy;
        
        /// <summary>
        /// There are no comments for ModuleCode.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _ModuleCode;
        
        /// <summary>
        /// There are no comments for CanRegister.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Boolean _CanRegister;
        
        /// <summary>
        /// There are no comments for ProductCode.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _ProductCode;
        
        /// <summary>
        /// There are no comments for Flags.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.Int64 _Flags;
        
        /// <summary>
        /// There are no comments for AppToken.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _AppToken;
        
        /// <summary>
        /// There are no comments for AppSecret.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _AppSecret;
        
        /// <summary>
        /// There are no comments for AppCallback.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private global::System.String _AppCallback;
        
        /// <summary>
        /// There are no comments for CreatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _CreatedOn;
        
        /// <summary>
        /// There are no comments for CreatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _CreatedBy;
        
        /// <summary>
        /// There are no comments for UpdatedOn.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.DateTimeOffset> _UpdatedOn;
        
        /// <summary>
        /// There are no comments for UpdatedBy.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Nullable<global::System.Guid> _UpdatedBy;

        /// <summary>
        /// There are no comments for Licenses in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Collection<License> _Licenses = new Collection<License>();
        
        /// <summary>
        /// There are no comments for Memberships in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Collection<Membership> _Memberships = new Collection<Membership>();
        
        /// <summary>
        /// There are no comments for Roles in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        private Collection<Role> _Roles = new Collection<Role>();

        /// <summary>
        /// Returns a string representing this instance.
        /// </summary>
        /// <returns>A string representation of the current instance of the Application object.</returns>
        public override System.String ToString()
        {
            try { return this.Name; } catch { };

            return base.ToString();
        }

        /// <summary>
        /// Create a new Application object.
        /// </summary>
        /// <param name="Id">Initial value of Id.</param>
        /// <param name="name">Initial value of Name.</param>
        /// <param name="serviceProviderId">Initial value of ServiceProviderId.</param>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public static Application CreateApplication(global::System.Guid ID, global::System.String name, global::System.String serviceProviderId)
        {
            return new Application()
            {
                Id = ID,
                Name = name,
                ServiceProviderId = serviceProviderId,
            };
        }

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Guid Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                this._Id = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Name in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                this._Name = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ServiceProviderId in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String ServiceProviderId
        {
            get
            {
                return this._ServiceProviderId;
            }
            set
            {
                this._ServiceProviderId = value;
            }
        }
        
        /// <summary>
        /// There are no comments for AllowedAttributes in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String AllowedAttributes
        {
            get
            {
                return this._AllowedAttributes;
            }
            set
            {
                this._AllowedAttributes = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTime> DeletedOn
        {
            get
            {
                return this._DeletedOn;
            }
            set
            {
                this._DeletedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for DeletedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> DeletedBy
        {
            get
            {
                return this._DeletedBy;
            }
            set
            {
                this._DeletedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ModuleCode in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String ModuleCode
        {
            get
            {
                return this._ModuleCode;
            }
            set
            {
                this._ModuleCode = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CanRegister in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Boolean CanRegister
        {
            get
            {
                return this._CanRegister;
            }
            set
            {
                this._CanRegister = value;
            }
        }
        
        /// <summary>
        /// There are no comments for ProductCode in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String ProductCode
        {
            get
            {
                return this._ProductCode;
            }
            set
            {
                this._ProductCode = value;
            }
        }
        
        /// <summary>
        /// There are no comments for Flags in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.Int64 Flags
        {
            get
            {
                return this._Flags;
            }
            set
            {
                this._Flags = value;
            }
        }
        
        /// <summary>
        /// There are no comments for AppToken in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String AppToken
        {
            get
            {
                return this._AppToken;
            }
            set
            {
                this._AppToken = value;
            }
        }
        
        /// <summary>
        /// There are no comments for AppSecret in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String AppSecret
        {
            get
            {
                return this._AppSecret;
            }
            set
            {
                this._AppSecret = value;
            }
        }
        
        /// <summary>
        /// There are no comments for AppCallback in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public global::System.String AppCallback
        {
            get
            {
                return this._AppCallback;
            }
            set
            {
                this._AppCallback = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> CreatedOn
        {
            get
            {
                return this._CreatedOn;
            }
            set
            {
                this._CreatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for CreatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> CreatedBy
        {
            get
            {
                return this._CreatedBy;
            }
            set
            {
                this._CreatedBy = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedOn in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.DateTimeOffset> UpdatedOn
        {
            get
            {
                return this._UpdatedOn;
            }
            set
            {
                this._UpdatedOn = value;
            }
        }
        
        /// <summary>
        /// There are no comments for UpdatedBy in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Nullable<global::System.Guid> UpdatedBy
        {
            get
            {
                return this._UpdatedBy;
            }
            set
            {
                this._UpdatedBy = value;
            }
        }

        /// <summary>
        /// There are no comments for Licenses in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Collection<License> Licenses
        {
            get
            {
                return this._Licenses;
            }
            set
            {
                if ((value != null))
                {
                    this._Licenses = value;
                }
            }
        }
        
        /// <summary>
        /// There are no comments for Memberships in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Collection<Membership> Memberships
        {
            get
            {
                return this._Memberships;
            }
            set
            {
                if ((value != null))
                {
                    this._Memberships = value;
                }
            }
        }
        
        /// <summary>
        /// There are no comments for Roles in the schema.
        /// </summary>
        [GeneratedCodeAttribute("System.Data.Services.Design", "1.0.0")]
        public Collection<Role> Roles
        {
            get
            {
                return this._Roles;
            }
            set
            {
                if ((value != null))
                {
                    this._Roles = value;
                }
            }
        }
    }
}
