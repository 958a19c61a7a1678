using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Data.Services.Common;
using System.Xml.Serialization;

namespace Dorneno.SAML.ServiceProvider.IdentityDataService
{
	/// <summary>
	/// There are no comments for Customer in the schema.
	/// </summary>
	/// <KeyProperties>
	/// Id
	/// </KeyProperties>
	[DataServiceKey("Id")]
	public class Customer
	{
		
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private System.Guid _Id;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private string _Name;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private string _SubdomainName;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.DateTime> _DeletedOn;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.Guid> _DeletedBy;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private string _LicenseNumber;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private string _LicenseKey;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private string _LicenseModules;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private long _Flags;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private int _DigestFrequency;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.DateTime> _LastDigest;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.DateTimeOffset> _CreatedOn;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.Guid> _CreatedBy;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.DateTimeOffset> _UpdatedOn;
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Nullable<System.Guid> _UpdatedBy;
		public override string ToString()
		{
			return Name;
		}
		/// <summary>
		/// Create a new Customer object.
		/// </summary>
		/// <param name="ID">Initial value of Id.</param>
		/// <param name="name">Initial value of Name.</param>
		/// <param name="subdomainName">Initial value of SubdomainName.</param>
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public static Customer CreateCustomer(System.Guid ID, string name, string subdomainName)
		{
			Customer customer = new Customer();
			customer.Id = ID;
			customer.Name = name;
			customer.SubdomainName = subdomainName;
			return customer;
		}
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public System.Guid Id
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public string SubdomainName
		{
			get
			{
				return this._SubdomainName;
			}
			set
			{
				this._SubdomainName = value;
			}
		}
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.DateTime> DeletedOn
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.Guid> DeletedBy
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public string LicenseNumber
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public string LicenseKey
		{
			get
			{
				return this._LicenseKey;
			}
			set
			{
				this._LicenseKey = value;
			}
		}
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public string LicenseModules
		{
			get
			{
				return this._LicenseModules;
			}
			set
			{
				this._LicenseModules = value;
			}
		}
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public long Flags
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public int DigestFrequency
		{
			get
			{
				return this._DigestFrequency;
			}
			set
			{
				this._DigestFrequency = value;
			}
		}
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.DateTime> LastDigest
		{
			get
			{
				return this._LastDigest;
			}
			set
			{
				this._LastDigest = value;
			}
		}
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.DateTimeOffset> CreatedOn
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.Guid> CreatedBy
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.DateTimeOffset> UpdatedOn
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Nullable<System.Guid> UpdatedBy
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Collection<License> _Licenses = new Collection<License>();
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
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
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		private Collection<User> _Users = new Collection<User>();
		[GeneratedCode("System.Data.Services.Design", "1.0.0")]
		public Collection<User> Users
		{
			get
			{
				return this._Users;
			}
			set
			{
				if ((value != null))
				{
					this._Users = value;
				}
			}
		}
	}

}
