using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.ServiceBase;

namespace Dorneno.IxviDex
{
	/// <summary>
	/// The mail service: creates Reception and Sending once (each waits for the database; Sending
	/// also sets up the outbox watcher, so the outbox folder is made first), then on every tick
	/// receives the mail of the configured mailboxes and sends the outbox files that are due.
	/// The tick is a minute; interval=&lt;seconds&gt; on the command line changes it.
	/// </summary>
	public class IxviDexService : BaseD5Service
	{
		private Reception m_Reception = null;
		private Sending m_Sending = null;

		protected override string LongServiceName
		{
			get { return "Dorneno IxviDex mail service"; }
		}

		protected override string ShortServiceName
		{
			get { return "IxviDex"; }
		}

		protected override int WorkInterval
		{
			get
			{
				int i;
				return int.TryParse(App.ExtractParam(CommandLineArguments, "interval"), out i) && i > 0 ? i : 60;
			}
		}

		protected override void Process(App app)
		{
			if (m_Sending == null)
			{
				if (!DornenoFSO.DirectoryExists(app.Config.OutboxDirectory))
					DornenoFSO.CreateDirectory(app.Config.OutboxDirectory);
				m_Sending = new Sending(app);
				// an HTML body file of an outbox mail becomes the mail's body (registry setting, default: sent as attachment)
				m_Sending.SendHTMLAttachmentAsBody = DornenoGlobal.ConvertNullToBool(IxviDexSettings.GetRegSetting("SendHTMLAttachmentAsBody", "0"));
			}
			if (m_Reception == null)
				m_Reception = new Reception(app);

			if (m_Reception.ShouldReceiveEmails)
			{
				m_Reception.ReceiveEmail();
				m_Reception.SaveDenyMessageIDs();
				Trace.WriteLine(string.Format("Reception: {0} refused, {1} already registered", m_Reception.SkippedNoRightsMessages.Count, m_Reception.SkippedAlreadyRegisteredMessages.Count));
				m_Reception.SkippedNoRightsMessages.Clear();
				m_Reception.SkippedAlreadyRegisteredMessages.Clear();
			}
			m_Sending.SendEmail();
		}

		protected override void OnStop()
		{
			base.OnStop();
			if (m_Sending != null)
				m_Sending.Dispose();
			m_Sending = null;
		}
	}
}
