using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Item events and plug-ins. OnEvent("ItemEvent", string[]) is raised when an item is created
	/// (NEW), changed (UPDATE), linked (LINK) or deleted (DELETE); the entries are
	/// 0 the action, 1 the timestamp, 2 the user, 3 the item type, 4 the item key,
	/// 5 the item's field values joined by U+0002 (IT_PARENT_KEY first, then the other columns
	/// of ITEM in their order). The plug-ins named in the setting PLUGINS (type names,
	/// "Namespace.Type, Assembly", separated by ';') are created with the App and handed it
	/// through Init(object), unless InitializationFlags is SuppressPlugins.
	/// </summary>
	public partial class App
	{
		internal const string ITEM_EVENT = "ItemEvent";
		internal const char FIELD_SEPARATOR = '\u0002';

		public delegate void OnEventHandler(string sEventName, object oEventData);

		public event OnEventHandler OnEvent;

		private List<object> m_lstPlugins = new List<object>();

		/// <summary>
		/// Raises OnEvent; a handler that throws is traced.
		/// </summary>
		internal void RaiseEvent(string sEventName, object oEventData)
		{
			OnEventHandler handler = OnEvent;
			if (handler == null)
				return;
			foreach (OnEventHandler h in handler.GetInvocationList())
			{
				try
				{
					h(sEventName, oEventData);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}
		}

		/// <param name="sAction">NEW, UPDATE, LINK or DELETE</param>
		/// <param name="drItem">the item's row (may be null)</param>
		internal void RaiseItemEvent(string sAction, string sItemType, string sItemKey, DataRow drItem)
		{
			List<string> lstValues = new List<string>();
			if (drItem != null)
			{
				lstValues.Add(DornenoGlobal.ConvertNullAndTrim(drItem["IT_PARENT_KEY"]));
				foreach (DataColumn col in drItem.Table.Columns)
					if (col.ColumnName != "IT_PARENT_KEY" && col.ColumnName != "ITEM_KEY")
						lstValues.Add(DornenoGlobal.ConvertNullAndTrim(drItem[col]));
			}
			RaiseEvent(ITEM_EVENT, new string[] { sAction, DornenoGlobal.TimestampString(), User.UserName, sItemType ?? "", sItemKey ?? "", string.Join(FIELD_SEPARATOR.ToString(), lstValues) });
		}

		/// <summary>
		/// Creates the plug-ins of the setting PLUGINS and calls their Init(object app).
		/// </summary>
		private void LoadPlugins()
		{
			if (m_InitializationFlags == InitFlags.SuppressPlugins || m_DataConn.DatabaseConnectionError)
				return;
			foreach (string sPlugin in m_Config.GetGlobalVar("PLUGINS", "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					Type t = Type.GetType(sPlugin.Trim(), true);
					object oPlugin = Activator.CreateInstance(t);
					MethodInfo mi = t.GetMethod("Init", new Type[] { typeof(object) });
					if (mi == null)
						throw new MissingMethodException(t.FullName, "Init(object)");
					mi.Invoke(oPlugin, new object[] { this });
					m_lstPlugins.Add(oPlugin);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Plug-in " + sPlugin + " not loaded: " + ex.Message, "ERROR");
				}
			}
		}

		/// <summary>
		/// Writes a pending item event (a row of CHAINSITEMEVENT); true when it was written.
		/// </summary>
		public bool InsertItemEvent(InsertItemEventContext context)
		{
			if (context == null)
				return false;
			return DataConn.SqlParamExec("INSERT INTO CHAINSITEMEVENT (ITEMEVENT_KEY, EVENTTYPE_KEY, ITEMTYPE_KEY, ITEM_KEY, EVENT_TIMESTAMP) VALUES (@p0, @p1, @p2, @p3, @p4)",
				context.ItemEventKey, context.EventTypeKey, context.ItemTypeKey, context.ItemKey, context.EventTimeStamp) == 1;
		}
	}

	/// <summary>
	/// The kind of object an item event is about.
	/// </summary>
	public enum ItemEventType
	{
		XFDFDOCUMENT
	}

	/// <summary>
	/// The values of a pending item event (App.InsertItemEvent).
	/// </summary>
	public class InsertItemEventContext
	{
		public App DornenoApp { get; set; }
		public string ItemEventKey { get; set; }
		public string EventTypeKey { get; set; }
		public string ItemTypeKey { get; set; }
		public string ItemKey { get; set; }
		public string EventTimeStamp { get; set; }
		public ItemEventType ItemEventObjectType { get; set; }
		public int EventType { get; set; }
	}
}
