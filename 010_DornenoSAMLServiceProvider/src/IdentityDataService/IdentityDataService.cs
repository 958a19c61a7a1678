using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Services.Client;
using System.Data.Services.Common;

namespace Dorneno.SAML.ServiceProvider.IdentityDataService
{
    /// <summary>
    /// There are no comments for IdentityModel.IdentityEntities in the schema.
    /// </summary>
    public class IdentityEntities : DataServiceContext
    {
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<Customer> _Customers;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<User> _Users;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<License> _Licenses;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<LicenseAttribute> _LicenseAttributes;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<Application> _Applications;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<Membership> _Membership;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<Role> _Roles;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<Nonce> _Nonces;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<SymmetricCryptoKey> _SymmetricCryptoKeys;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<LoginAttempt> _LoginAttempts;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private DataServiceQuery<AllowedHost> _AllowedHosts;

        /// <summary>
        /// Initialize a new IdentityEntities object.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public IdentityEntities(Uri serviceRoot) : 
                base(serviceRoot)
        {
            this.ResolveName = new Func<Type, string>(this.ResolveNameFromType);
            this.ResolveType = new Func<string, Type>(this.ResolveTypeFromName);
        }
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        protected Type ResolveTypeFromName(string typeName)
        {
            if (typeName.StartsWith("IdentityModel", StringComparison.Ordinal))
            {
                return this.GetType().Assembly.GetType("Dorneno.SAML.ServiceProvider.IdentityDataService" + typeName.Substring(13), false);
            }
            return null;
        }
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        protected string ResolveNameFromType(Type clientType)
        {
            if (clientType.Namespace.Equals("Dorneno.SAML.ServiceProvider.IdentityDataService", StringComparison.Ordinal))
            {
                return "IdentityModel." + clientType.Name;
            }
            return null;
        }
        /// <summary>
        /// There are no comments for Customers in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<Customer> Customers
        {
            get
            {
                if ((this._Customers == null))
                {
                    this._Customers = this.CreateQuery<Customer>("Customers");
                }
                return this._Customers;
            }
        }

        /// <summary>
        /// There are no comments for Users in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<User> Users
        {
            get
            {
                if ((this._Users == null))
                {
                    this._Users = this.CreateQuery<User>("Users");
                }
                return this._Users;
            }
        }

        /// <summary>
        /// There are no comments for Licenses in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<License> Licenses
        {
            get
            {
                if ((this._Licenses == null))
                {
                    this._Licenses = this.CreateQuery<License>("Licenses");
                }
                return this._Licenses;
            }
        }

        /// <summary>
        /// There are no comments for LicenseAttributes in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<LicenseAttribute> LicenseAttributes
        {
            get
            {
                if ((this._LicenseAttributes == null))
                {
                    this._LicenseAttributes = this.CreateQuery<LicenseAttribute>("LicenseAttributes");
                }
                return this._LicenseAttributes;
            }
        }

        /// <summary>
        /// There are no comments for Applications in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<Application> Applications
        {
            get
            {
                if ((this._Applications == null))
                {
                    this._Applications = this.CreateQuery<Application>("Applications");
                }
                return this._Applications;
            }
        }

        /// <summary>
        /// There are no comments for Membership in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<Membership> Membership
        {
            get
            {
                if ((this._Membership == null))
                {
                    this._Membership = this.CreateQuery<Membership>("Membership");
                }
                return this._Membership;
            }
        }

        /// <summary>
        /// There are no comments for Roles in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<Role> Roles
        {
            get
            {
                if ((this._Roles == null))
                {
                    this._Roles = this.CreateQuery<Role>("Roles");
                }
                return this._Roles;
            }
        }

        /// <summary>
        /// There are no comments for Nonces in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<Nonce> Nonces
        {
            get
            {
                if ((this._Nonces == null))
                {
                    this._Nonces = this.CreateQuery<Nonce>("Nonces");
                }
                return this._Nonces;
            }
        }

        /// <summary>
        /// There are no comments for SymmetricCryptoKeys in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<SymmetricCryptoKey> SymmetricCryptoKeys
        {
            get
            {
                if ((this._SymmetricCryptoKeys == null))
                {
                    this._SymmetricCryptoKeys = this.CreateQuery<SymmetricCryptoKey>("SymmetricCryptoKeys");
                }
                return this._SymmetricCryptoKeys;
            }
        }

        /// <summary>
        /// There are no comments for LoginAttempts in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<LoginAttempt> LoginAttempts
        {
            get
            {
                if ((this._LoginAttempts == null))
                {
                    this._LoginAttempts = this.CreateQuery<LoginAttempt>("LoginAttempts");
                }
                return this._LoginAttempts;
            }
        }

        /// <summary>
        /// There are no comments for AllowedHosts in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public DataServiceQuery<AllowedHost> AllowedHosts
        {
            get
            {
                if ((this._AllowedHosts == null))
                {
                    this._AllowedHosts = this.CreateQuery<AllowedHost>("AllowedHosts");
                }
                return this._AllowedHosts;
            }
        }

        /// <summary>
        /// Adds a new object to the Customers EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToCustomers(Customer customer)
        {
            base.AddObject("Customers", customer);
        }

        /// <summary>
        /// Adds a new object to the Users EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToUsers(User user)
        {
            base.AddObject("Users", user);
        }

        /// <summary>
        /// Adds a new object to the Licenses EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToLicenses(License license)
        {
            base.AddObject("Licenses", license);
        }

        /// <summary>
        /// Adds a new object to the LicenseAttributes EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToLicenseAttributes(LicenseAttribute licenseAttribute)
        {
            base.AddObject("LicenseAttributes", licenseAttribute);
        }

        /// <summary>
        /// Adds a new object to the Applications EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToApplications(Application application)
        {
            base.AddObject("Applications", application);
        }

        /// <summary>
        /// Adds a new object to the Membership EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToMembership(Membership membership)
        {
            base.AddObject("Membership", membership);
        }

        /// <summary>
        /// Adds a new object to the Roles EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToRoles(Role role)
        {
            base.AddObject("Roles", role);
        }

        /// <summary>
        /// Adds a new object to the Nonces EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToNonces(Nonce nonce)
        {
            base.AddObject("Nonces", nonce);
        }

        /// <summary>
        /// Adds a new object to the SymmetricCryptoKeys EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToSymmetricCryptoKeys(SymmetricCryptoKey symmetricCryptoKey)
        {
            base.AddObject("SymmetricCryptoKeys", symmetricCryptoKey);
        }

        /// <summary>
        /// Adds a new object to the LoginAttempts EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToLoginAttempts(LoginAttempt loginAttempt)
        {
            base.AddObject("LoginAttempts", loginAttempt);
        }

        /// <summary>
        /// Adds a new object to the AllowedHosts EntitySet.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public void AddToAllowedHosts(AllowedHost allowedHost)
        {
            base.AddObject("AllowedHosts", allowedHost);
        }
    }

    /// <summary>
    /// There are no comments for IdentityModel.Membership in the schema.
    /// </summary>
    /// <KeyProperties>
    /// Id
    /// </KeyProperties>
    [DataServiceKey("Id")]
    public class Membership
    {
        /// <summary>
        /// Create a new Membership object.
        /// </summary>
        /// <param name="ID">Initial value of the Id property.</param>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public static Membership CreateMembership(global::System.Guid ID)
        {
            Membership membership = new Membership();
            membership.Id = ID;
            return membership;
        }

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Guid _Id;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Nullable<DateTime> _CreatedOnUtc;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Scope;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Nullable<DateTime> _ExpirationDateUtc;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Application _Application;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Collection<Role> _Roles = new Collection<Role>();

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private User _User;

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Guid Id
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
        /// There are no comments for CreatedOnUtc in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Nullable<DateTime> CreatedOnUtc
        {
            get
            {
                return this._CreatedOnUtc;
            }
            set
            {
                this._CreatedOnUtc = value;
            }
        }

        /// <summary>
        /// There are no comments for Scope in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Scope
        {
            get
            {
                return this._Scope;
            }
            set
            {
                this._Scope = value;
            }
        }

        /// <summary>
        /// There are no comments for ExpirationDateUtc in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Nullable<DateTime> ExpirationDateUtc
        {
            get
            {
                return this._ExpirationDateUtc;
            }
            set
            {
                this._ExpirationDateUtc = value;
            }
        }

        /// <summary>
        /// There are no comments for Application in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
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
        /// There are no comments for Roles in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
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

        /// <summary>
        /// There are no comments for User in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public User User
        {
            get
            {
                return this._User;
            }
            set
            {
                this._User = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for IdentityModel.Role in the schema.
    /// </summary>
    /// <KeyProperties>
    /// Id
    /// </KeyProperties>
    [DataServiceKey("Id")]
    public class Role
    {
        /// <summary>
        /// Create a new Role object.
        /// </summary>
        /// <param name="ID">Initial value of the Id property.</param>
        /// <param name="applicationId">Initial value of the ApplicationId property.</param>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public static Role CreateRole(global::System.Guid ID, global::System.Guid applicationId)
        {
            Role role = new Role();
            role.Id = ID;
            role.ApplicationId = applicationId;
            return role;
        }

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Guid _Id;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Guid _ApplicationId;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Name;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Collection<Membership> _Memberships = new Collection<Membership>();

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Application _Application;

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Guid Id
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
        /// There are no comments for ApplicationId in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Guid ApplicationId
        {
            get
            {
                return this._ApplicationId;
            }
            set
            {
                this._ApplicationId = value;
            }
        }

        /// <summary>
        /// There are no comments for Name in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Name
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
        /// There are no comments for Memberships in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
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
        /// There are no comments for Application in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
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
    }

    /// <summary>
    /// There are no comments for IdentityModel.Nonce in the schema.
    /// </summary>
    /// <KeyProperties>
    /// ID
    /// </KeyProperties>
    [DataServiceKey("ID")]
    public class Nonce
    {
        /// <summary>
        /// Create a new Nonce object.
        /// </summary>
        /// <param name="ID">Initial value of the ID property.</param>
        /// <param name="context">Initial value of the Context property.</param>
        /// <param name="code">Initial value of the Code property.</param>
        /// <param name="timestamp">Initial value of the Timestamp property.</param>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public static Nonce CreateNonce(int ID, string context, string code, global::System.DateTime timestamp)
        {
            Nonce nonce = new Nonce();
            nonce.ID = ID;
            nonce.Context = context;
            nonce.Code = code;
            nonce.Timestamp = timestamp;
            return nonce;
        }

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private int _ID;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Context;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Code;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private System.DateTime _Timestamp;

        /// <summary>
        /// There are no comments for ID in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public int ID
        {
            get
            {
                return this._ID;
            }
            set
            {
                this._ID = value;
            }
        }

        /// <summary>
        /// There are no comments for Context in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Context
        {
            get
            {
                return this._Context;
            }
            set
            {
                this._Context = value;
            }
        }

        /// <summary>
        /// There are no comments for Code in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Code
        {
            get
            {
                return this._Code;
            }
            set
            {
                this._Code = value;
            }
        }

        /// <summary>
        /// There are no comments for Timestamp in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public global::System.DateTime Timestamp
        {
            get
            {
                return this._Timestamp;
            }
            set
            {
                this._Timestamp = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for IdentityModel.SymmetricCryptoKey in the schema.
    /// </summary>
    /// <KeyProperties>
    /// ID
    /// </KeyProperties>
    [DataServiceKey("ID")]
    public class SymmetricCryptoKey
    {
        /// <summary>
        /// Create a new SymmetricCryptoKey object.
        /// </summary>
        /// <param name="ID">Initial value of the ID property.</param>
        /// <param name="bucket">Initial value of the Bucket property.</param>
        /// <param name="handle">Initial value of the Handle property.</param>
        /// <param name="secret">Initial value of the Secret property.</param>
        /// <param name="expiresUtc">Initial value of the ExpiresUtc property.</param>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public static SymmetricCryptoKey CreateSymmetricCryptoKey(int ID, string bucket, string handle, global::System.Byte[] secret, global::System.DateTime expiresUtc)
        {
            SymmetricCryptoKey symmetricCryptoKey = new SymmetricCryptoKey();
            symmetricCryptoKey.ID = ID;
            symmetricCryptoKey.Bucket = bucket;
            symmetricCryptoKey.Handle = handle;
            symmetricCryptoKey.Secret = secret;
            symmetricCryptoKey.ExpiresUtc = expiresUtc;
            return symmetricCryptoKey;
        }

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private int _ID;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Bucket;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Handle;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Byte[] _Secret;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private System.DateTime _ExpiresUtc;

        /// <summary>
        /// There are no comments for ID in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public int ID
        {
            get
            {
                return this._ID;
            }
            set
            {
                this._ID = value;
            }
        }

        /// <summary>
        /// There are no comments for Bucket in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Bucket
        {
            get
            {
                return this._Bucket;
            }
            set
            {
                this._Bucket = value;
            }
        }

        /// <summary>
        /// There are no comments for Handle in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Handle
        {
            get
            {
                return this._Handle;
            }
            set
            {
                this._Handle = value;
            }
        }

        /// <summary>
        /// There are no comments for Secret in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Byte[] Secret
        {
            get
            {
                if ((this._Secret != null))
                {
                    return ((byte[])(this._Secret.Clone()));
                }
                else
                {
                    return null;
                }
            }
            set
            {
                this._Secret = value;
            }
        }

        /// <summary>
        /// There are no comments for ExpiresUtc in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public System.DateTime ExpiresUtc
        {
            get
            {
                return this._ExpiresUtc;
            }
            set
            {
                this._ExpiresUtc = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for IdentityModel.LoginAttempt in the schema.
    /// </summary>
    /// <KeyProperties>
    /// Id
    /// </KeyProperties>
    [DataServiceKey("Id")]
    public class LoginAttempt
    {
        /// <summary>
        /// Create a new LoginAttempt object.
        /// </summary>
        /// <param name="ID">Initial value of the Id property.</param>
        /// <param name="emailAddress">Initial value of the EmailAddress property.</param>
        /// <param name="iPAddress">Initial value of the IPAddress property.</param>
        /// <param name="attemptedOn">Initial value of the AttemptedOn property.</param>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public static LoginAttempt CreateLoginAttempt(int ID, string emailAddress, string iPAddress, global::System.DateTime attemptedOn)
        {
            LoginAttempt loginAttempt = new LoginAttempt();
            loginAttempt.Id = ID;
            loginAttempt.EmailAddress = emailAddress;
            loginAttempt.IPAddress = iPAddress;
            loginAttempt.AttemptedOn = attemptedOn;
            return loginAttempt;
        }

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private int _Id;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _EmailAddress;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _IPAddress;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private System.DateTime _AttemptedOn;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _ServiceProviderId;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private int _IPAddressAttempts;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private int _UserAttempts;

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public int Id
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
        /// There are no comments for EmailAddress in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string EmailAddress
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
        /// There are no comments for IPAddress in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string IPAddress
        {
            get
            {
                return this._IPAddress;
            }
            set
            {
                this._IPAddress = value;
            }
        }

        /// <summary>
        /// There are no comments for AttemptedOn in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public System.DateTime AttemptedOn
        {
            get
            {
                return this._AttemptedOn;
            }
            set
            {
                this._AttemptedOn = value;
            }
        }

        /// <summary>
        /// There are no comments for ServiceProviderId in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string ServiceProviderId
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
        /// There are no comments for IPAddressAttempts in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public int IPAddressAttempts
        {
            get
            {
                return this._IPAddressAttempts;
            }
            set
            {
                this._IPAddressAttempts = value;
            }
        }

        /// <summary>
        /// There are no comments for UserAttempts in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public int UserAttempts
        {
            get
            {
                return this._UserAttempts;
            }
            set
            {
                this._UserAttempts = value;
            }
        }
    }

    /// <summary>
    /// There are no comments for IdentityModel.AllowedHost in the schema.
    /// </summary>
    /// <KeyProperties>
    /// Id
    /// </KeyProperties>
    [DataServiceKey("Id")]
    public class AllowedHost
    {
        /// <summary>
        /// Create a new AllowedHost object.
        /// </summary>
        /// <param name="ID">Initial value of the Id property.</param>
        /// <param name="address">Initial value of the Address property.</param>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public static AllowedHost CreateAllowedHost(Guid ID, string address)
        {
            AllowedHost allowedHost = new AllowedHost();
            allowedHost.Id = ID;
            allowedHost.Address = address;
            return allowedHost;
        }

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Guid _Id;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Address;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private string _Description;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Nullable<DateTime> _UpdatedOn;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Nullable<Guid> _UpdatedBy;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Nullable<DateTime> _DeletedOn;

        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        private Nullable<Guid> _DeletedBy;

        /// <summary>
        /// There are no comments for Id in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Guid Id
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
        /// There are no comments for Address in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Address
        {
            get
            {
                return this._Address;
            }
            set
            {
                this._Address = value;
            }
        }

        /// <summary>
        /// There are no comments for Description in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public string Description
        {
            get
            {
                return this._Description;
            }
            set
            {
                this._Description = value;
            }
        }

        /// <summary>
        /// There are no comments for UpdatedOn in the schema.
        /// </summary>
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Nullable<DateTime> UpdatedOn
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
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Nullable<Guid> UpdatedBy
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
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Nullable<DateTime> DeletedOn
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
        [GeneratedCode("System.Data.Services.Design", "1.0.0")]
        public Nullable<Guid> DeletedBy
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
    }
}
