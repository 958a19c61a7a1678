using System;
using System.Collections;
using System.IO;
using System.Linq;
using MimeKit;

namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// A received message (from MimeKit's MimeMessage): header fields, text and HTML body, and
	/// the .eml and the attachments as temporary files (RemoveTempFiles removes them).
	/// </summary>
	public class Message
	{
		private string m_sTempFolder = null;

		public int UID;
		public string MessageID = string.Empty;
		public bool IsValid;
		public Address From = new Address(string.Empty, string.Empty);
		public ArrayList To = new ArrayList();
		public ArrayList Cc = new ArrayList();
		public DateTime MessageDate = DateTime.MinValue;
		public string Subject = string.Empty;
		public string TextMessage = string.Empty;
		public string HtmlMessage = string.Empty;
		/// <summary>
		/// The message as .eml file.
		/// </summary>
		public string MsgFile = string.Empty;
		/// <summary>
		/// The attachments (Attachment: FileName, LocalFile).
		/// </summary>
		public ArrayList Attachments = new ArrayList();

		private Message()
		{
		}

		/// <param name="sServer">used for a message without Message-ID: its ID is made of the UID and the server</param>
		public Message(int iUid, MimeMessage mm, string sServer)
		{
			UID = iUid;
			MessageID = string.IsNullOrEmpty(mm.MessageId) ? "<" + iUid + "." + mm.Date.ToUnixTimeSeconds() + "@" + sServer + ">" : "<" + mm.MessageId + ">";
			MailboxAddress mbFrom = mm.From.Mailboxes.FirstOrDefault() ?? mm.Sender;
			if (mbFrom != null)
				From = new Address(mbFrom.Name, mbFrom.Address);
			foreach (MailboxAddress mb in mm.To.Mailboxes)
				To.Add(new Address(mb.Name, mb.Address));
			foreach (MailboxAddress mb in mm.Cc.Mailboxes)
				Cc.Add(new Address(mb.Name, mb.Address));
			MessageDate = mm.Date.LocalDateTime;
			Subject = mm.Subject ?? string.Empty;
			TextMessage = mm.TextBody ?? string.Empty;
			HtmlMessage = mm.HtmlBody ?? string.Empty;

			m_sTempFolder = Path.Combine(Path.GetTempPath(), "IxviDexReception", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_sTempFolder);
			MsgFile = Path.Combine(m_sTempFolder, "message.eml");
			mm.WriteTo(MsgFile);
			int i = 0;
			foreach (MimeEntity entity in mm.Attachments)
			{
				i++;
				string sName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? ("attachment" + i + ".bin");
				if (entity is MessagePart && !sName.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
					sName += ".eml";
				foreach (char c in Path.GetInvalidFileNameChars())
					sName = sName.Replace(c, '_');
				string sFolder = Path.Combine(m_sTempFolder, i.ToString());
				Directory.CreateDirectory(sFolder);
				string sLocal = Path.Combine(sFolder, sName);
				using (FileStream fs = File.Create(sLocal))
				{
					if (entity is MimePart)
						((MimePart)entity).Content.DecodeTo(fs);
					else
						((MessagePart)entity).Message.WriteTo(fs);
				}
				Attachments.Add(new Attachment(sName, sLocal));
			}
			IsValid = true;
		}

		/// <summary>
		/// A message that could not be read: only its UID.
		/// </summary>
		internal static Message Invalid(int iUid)
		{
			return new Message { UID = iUid, IsValid = false };
		}

		public void RemoveTempFiles()
		{
			try
			{
				if (m_sTempFolder != null && Directory.Exists(m_sTempFolder))
					Directory.Delete(m_sTempFolder, true);
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// A sender or recipient: "Name &lt;address&gt;", or the address alone.
	/// </summary>
	public class Address
	{
		public string Name;
		public string EmailAddress;

		public Address(string sName, string sEmailAddress)
		{
			Name = sName ?? string.Empty;
			EmailAddress = sEmailAddress ?? string.Empty;
		}

		public override string ToString()
		{
			return (Name.Length > 0) ? Name + " <" + EmailAddress + ">" : EmailAddress;
		}
	}

	/// <summary>
	/// An attachment of a received message: its name and where it lies on disk.
	/// </summary>
	public class Attachment
	{
		public string FileName;
		public string LocalFile;

		public Attachment(string sFileName, string sLocalFile)
		{
			FileName = sFileName;
			LocalFile = sLocalFile;
		}
	}
}
