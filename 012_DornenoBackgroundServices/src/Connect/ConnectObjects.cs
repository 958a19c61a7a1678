using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

// The Dorneno Connect objects that DeleteContainer deletes, each a row of its own table
// (CONNECTSYSTEMS, ENTITYDEFINITION, EVENTSUBSCRIPTION, EDISUBSCRIPTION in schema.sql).
namespace Dorneno.Connect
{
	internal static class ConnectTable
	{
		internal static string Read(App app, string sSql, string sKey)
		{
			DataTable dt = app.DataConn.SqlParamQuery(sSql, sKey ?? "");
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}

		/// <summary>
		/// True when a row was deleted.
		/// </summary>
		internal static bool Delete(App app, string sSql, string sKey)
		{
			return app.DataConn.SqlParamExec(sSql, sKey ?? "") > 0;
		}
	}
}

namespace Dorneno.Connect.Mapping
{
	/// <summary>
	/// A system that Dorneno Connect exchanges data with.
	/// </summary>
	public class ConnectSystem
	{
		private readonly App m_App;
		private readonly string m_sKey;

		public ConnectSystem(App app, string sKey)
		{
			m_App = app;
			m_sKey = sKey;
			SystemCode = ConnectTable.Read(app, "SELECT SYSTEM_CODE FROM CONNECTSYSTEMS WHERE SYSTEM_KEY = @p0", sKey);
		}

		public string SystemCode { get; private set; }

		public bool Delete()
		{
			return ConnectTable.Delete(m_App, "DELETE FROM CONNECTSYSTEMS WHERE SYSTEM_KEY = @p0", m_sKey);
		}
	}

	/// <summary>
	/// An entity that a Connect system maps.
	/// </summary>
	public class EntityDefinition
	{
		private readonly App m_App;
		private readonly string m_sKey;

		/// <param name="bLoadMappings">also load the field mappings (there are none in this schema)</param>
		public EntityDefinition(App app, string sKey, bool bLoadMappings)
		{
			m_App = app;
			m_sKey = sKey;
			Description = ConnectTable.Read(app, "SELECT DESCRIPTION FROM ENTITYDEFINITION WHERE ENTITY_KEY = @p0", sKey);
		}

		public string Description { get; private set; }

		/// <param name="bAudit">write an audit record (none in this schema)</param>
		public bool Delete(bool bAudit)
		{
			return ConnectTable.Delete(m_App, "DELETE FROM ENTITYDEFINITION WHERE ENTITY_KEY = @p0", m_sKey);
		}
	}
}

namespace Dorneno.Connect.Events.Subscription
{
	/// <summary>
	/// A subscription to item events.
	/// </summary>
	public class EventSubscription
	{
		private readonly App m_App;
		private readonly string m_sKey;

		public EventSubscription(string sKey, App app)
		{
			m_App = app;
			m_sKey = sKey;
			Description = ConnectTable.Read(app, "SELECT DESCRIPTION FROM EVENTSUBSCRIPTION WHERE SUBSCRIPTION_KEY = @p0", sKey);
		}

		public string Description { get; private set; }

		public bool Delete()
		{
			return ConnectTable.Delete(m_App, "DELETE FROM EVENTSUBSCRIPTION WHERE SUBSCRIPTION_KEY = @p0", m_sKey);
		}
	}
}

namespace Dorneno.Connect.EDI.Subscription
{
	/// <summary>
	/// A subscription to EDI messages.
	/// </summary>
	public class EDISubscription
	{
		private readonly App m_App;
		private readonly string m_sKey;

		public EDISubscription(App app, string sKey)
		{
			m_App = app;
			m_sKey = sKey;
			Description = ConnectTable.Read(app, "SELECT DESCRIPTION FROM EDISUBSCRIPTION WHERE SUBSCRIPTION_KEY = @p0", sKey);
		}

		public string Description { get; private set; }

		public bool Delete()
		{
			return ConnectTable.Delete(m_App, "DELETE FROM EDISUBSCRIPTION WHERE SUBSCRIPTION_KEY = @p0", m_sKey);
		}
	}
}
