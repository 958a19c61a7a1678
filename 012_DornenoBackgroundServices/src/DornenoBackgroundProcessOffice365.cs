/*
 * Fetches one Outlook email or attachment through Exchange Web Services and saves it as a file,
 * driven by XML request parameters. Work reads TYPE, ID and DECOSUID and checks the caller's
 * add-in identity token with ValidateOutlookUser. It then builds an OAuth-authenticated
 * ExchangeService and hands it to the message or attachment download. Both downloads write under a
 * "~O365" subfolder of the app temp path, named after the DECOSUID value plus an extension. Errors
 * are traced rather than rethrown, so Work reaches its final progress and Done assignments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using Microsoft.Exchange.WebServices.Auth.Validation;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.IdentityModel.Claims;

namespace Dorneno.BackgroundServices
{
	class DornenoBackgroundProcessOffice365 : DornenoBackgroundProcess
	{
		enum O365ItemType { OLKItem, OLKAttachment };
		/// <summary>
		/// Checks by enum name prefix, so both current values pass; a value whose name lacks "OLK"
		/// would skip Exchange entirely.
		/// </summary>
		bool IsOutlookItem(O365ItemType type) {
			return type.ToString().StartsWith("OLK");
		}

		public DornenoBackgroundProcessOffice365() : base(false)
		{
			// The app is created from GetName, which must therefore not depend on state set later
			// in this constructor.
			m_App = CreateDornenoApp(GetName());
			UseOperationIDAsProcessID = true;
			StoreProgressToFile = false;
		}

		public override void Work()
		{
			try
			{
				m_App.IsAdminApp = false;

				StatusAdditionalInfo = string.Empty;
				SetStartTime();

				// With no parameters nothing is fetched, yet the process is still marked done
				// below.
				if (Parameters.Length > 0)
				{
					string sType = GetParameterFromXml("TYPE");
					O365ItemType itemType;

					// Parsing ignores case, so "olkitem" works; a numeric string such as "5" also
					// parses, but its name "5" then fails the IsOutlookItem prefix check.
					if (Enum.TryParse(sType, true, out itemType))
					{
						string sId = GetParameterFromXml("ID");
						string sDornenoUid = GetParameterFromXml("DECOSUID");
						string sFileName = null;

						// Short-circuiting means the token is validated only for Outlook types,
						// and Exchange is contacted only after validation succeeds.
						if (IsOutlookItem(itemType) && ValidateOutlookUser())
						{
							ExchangeService es = ConnectToExchangeWebService();

							if (es != null)
							{
								switch (itemType)
								{
									case O365ItemType.OLKItem:
										sFileName = GetOutlookEmailMessage(es, sId, sDornenoUid);
										break;

									case O365ItemType.OLKAttachment:
										sFileName = GetOutlookAttachment(es, sId, sDornenoUid);
										break;
								}
							}
						}

						// sFileName stays null when validation, connection or download fails, and
						// a returned path whose write failed is caught by the existing-file test.
						if (!string.IsNullOrEmpty(sFileName) && File.Exists(sFileName))
						{
							Trace.WriteLine("Saved Office365 file to " + sFileName);
						}
						else
						{
							Trace.WriteLine("Failed to save Office365 file", "WARNING");
						}
					}
					else
					{
						Trace.WriteLine(string.Format("Missing or unknown Office365 item type [{0}] in request", sType), "WARNING");
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			StatusPercentage = 100;
			Done = true;
		}

		/// <summary>
		/// Binds the message by id, loads only its MIME content and writes the raw bytes to a .eml
		/// file. A failed write is only traced, and the path is still returned; null comes back
		/// only when binding, loading or path building throws.
		/// </summary>
		string GetOutlookEmailMessage(ExchangeService es, string sOutlookItemId, string sDornenoUid)
		{
			try
			{
				EmailMessage message = EmailMessage.Bind(es, new ItemId(sOutlookItemId));
				message.Load(new PropertySet(ItemSchema.MimeContent));
				string sTempFile = GetOffice365TempFilePath(sDornenoUid, ".eml");

				try
				{
					using (FileStream fs = new FileStream(sTempFile, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						byte[] mailBytes = message.MimeContent.Content;
						fs.Write(mailBytes, 0, mailBytes.Length);
					}
				}
				catch (Exception e)
				{
					Trace.Write(e);
				}

				return sTempFile;
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}

			return null;
		}

		/// <summary>
		/// Requests the single attachment id and writes each returned attachment, returning the
		/// last path written. Returns null if none is a file or item attachment. A failure while
		/// writing an item attachment reaches the outer catch and also yields null.
		/// </summary>
		string GetOutlookAttachment(ExchangeService es, string sAttachmentId, string sDornenoUid)
		{
			try
			{
				string[] idlist = new string[] { sAttachmentId };

				ServiceResponseCollection<GetAttachmentResponse> response = es.GetAttachments(idlist, null,
					new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.MimeContent));

				if (response.OverallResult == ServiceResult.Success)
				{
					string sTempFile = null;

					foreach (var att in response)
					{
						var sAttachName = att.Attachment.Name;
						string sAttachExtension = string.Empty;

						if (att.Attachment is FileAttachment)
						{
							FileAttachment fa = att.Attachment as FileAttachment;
							// The original extension is kept, for example "report.pdf" gives
							// ".pdf"; a name without an extension gives an empty one.
							sAttachExtension = Path.GetExtension(fa.Name);

							Trace.WriteLine("File attachment: " + fa.Name);

							sTempFile = GetOffice365TempFilePath(sDornenoUid, sAttachExtension);

							try
							{
								using (FileStream fs = new FileStream(sTempFile, FileMode.Create, FileAccess.Write, FileShare.None))
								{
									byte[] fileAttachmentContents = fa.Content;
									fs.Write(fileAttachmentContents, 0, fileAttachmentContents.Length);
								}
							}
							catch (Exception e)
							{
								Trace.Write(e);
							}

							continue;
						}

						if (att.Attachment is ItemAttachment)
						{
							ItemAttachment ia = att.Attachment as ItemAttachment;
							// Item attachments are embedded Outlook items, so their MIME content
							// is saved as an email file.
							sAttachExtension = ".eml";

							Trace.WriteLine("Item attachment: " + ia.Name);

							sTempFile = GetOffice365TempFilePath(sDornenoUid, sAttachExtension);

							using (FileStream fs = new FileStream(sTempFile, FileMode.Create))
							{
								byte[] mailBytes = ia.Item.MimeContent.Content;
								fs.Write(mailBytes, 0, mailBytes.Length);
							}

							continue;
						}

						Trace.WriteLine("Unknown attachment type");
					}

					return sTempFile;
				}
				else
				{
					// Only the first response's error is reported, as one id was requested.
					Trace.WriteLine("GetAttachments returned " + response.OverallResult.ToString() +
						Environment.NewLine +
						string.Format(" Error code: {0}\r\n details: {1}\r\n message: {2}",
							response[0].ErrorCode, response[0].ErrorDetails, response[0].ErrorMessage));
				}
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}

			return null;
		}

		ExchangeService ConnectToExchangeWebService()
		{
			try
			{
				string ewsUrl = GetParameterFromXml("EWSURL");
				string ewsToken = GetParameterFromXml("EWSTOKEN");

				var es = new ExchangeService();
				// A malformed EWSURL makes the Uri constructor throw, and the method then returns
				// null.
				es.Credentials = new OAuthCredentials(ewsToken);
				es.Url = new Uri(ewsUrl);

				Trace.WriteLine("EWS " + ewsUrl);

				if (es.ImpersonatedUserId != null)
				{
					Trace.WriteLine("EWS impersonated user: " + es.ImpersonatedUserId.Id);
				}

				return es;
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}

			return null;
		}

		/// <summary>
		/// Needs a non-empty USERTOKEN and an ADDINURL containing "://". The token must parse as an
		/// app identity token and validate against the add-in URL. A different token type fails the
		/// cast and an invalid token makes Validate throw; both land in the catch and return false.
		/// Display name and email are used only in log lines.
		/// </summary>
		bool ValidateOutlookUser()
		{
			string sDisplayname = GetParameterFromXml("USERDISPLAYNAME");
			string sEmail = GetParameterFromXml("USEREMAIL");

			try
			{
				string sAddInUrl = GetParameterFromXml("ADDINURL");
				string sToken = GetParameterFromXml("USERTOKEN");

				if (sToken.Length > 0 && sAddInUrl.Contains("://"))
				{
					AppIdentityToken token = (AppIdentityToken)AuthToken.Parse(sToken);
					token.Validate(new Uri(sAddInUrl));

					Trace.WriteLine("Exchange UniqueUserIdentification: " + token.UniqueUserIdentification);
					Trace.WriteLine(string.Format("Received valid request for {0} ({1})", sDisplayname, sEmail));

					// The builder starts with the claim count, and each identity adds only its
					// non-null fields.
					StringBuilder sb = new StringBuilder(token.Claims.Count + " claim(s)\r\n");
					foreach (IClaimsIdentity identity in token.Claims)
					{
						if (identity.Name != null)
						{
							sb.AppendLine(string.Format("Name: {0} ", identity.Name));
						}
						if (identity.Label != null)
						{
							sb.AppendLine(string.Format("Label: {0} ", identity.Label));
						}
						if (identity.NameClaimType != null)
						{
							sb.AppendLine(string.Format("NameClaimType: {0} ", identity.NameClaimType));
						}
						if (identity.RoleClaimType != null)
						{
							sb.AppendLine(string.Format("RoleClaimType: {0} ", identity.RoleClaimType));
						}
						if (identity.Actor != null)
						{
							if (identity.Actor.Name != null)
							{
								sb.AppendLine(string.Format("Actor name: {0} ", identity.Actor.Name));
							}
							if (identity.Actor.Label != null)
							{
								sb.AppendLine(string.Format("Actor label: {0} ", identity.Actor.Label));
							}
							if (identity.Actor.NameClaimType != null)
							{
								sb.AppendLine(string.Format("Actor NameClaimType: {0} ", identity.Actor.NameClaimType));
							}
							if (identity.Actor.RoleClaimType != null)
							{
								sb.AppendLine(string.Format("Actor RoleClaimType: {0} ", identity.Actor.RoleClaimType));
							}
						}
					}
					Trace.WriteLine(sb.ToString());

					return true;
				}
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}

			Trace.WriteLine(string.Format("Received invalid request for {0} ({1})", sDisplayname, sEmail), "WARNING");

			return false;
		}

		string GetOffice365TempFilePath(string sDornenoUid, string sExtension)
		{
			// The folder is created on first use.
			string dir = Path.Combine(m_App.Config.TempPath, "~O365");
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}

			if (sExtension == null)
			{
				sExtension = string.Empty;
			}

			string sPath = Path.Combine(dir, sDornenoUid + sExtension);
			// The trailing separator keeps a sibling folder such as "~O365x" from passing the
			// prefix test.
			string sFullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// Rejects names that resolve outside the folder. With dir C:\Temp\~O365 and uid
			// "..\x", ".eml" resolves to C:\Temp\x.eml and throws. A rooted uid, which
			// Path.Combine lets replace dir, is rejected the same way.
			if (!Path.GetFullPath(sPath).StartsWith(sFullDir, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid Office365 file name: " + sDornenoUid + sExtension);
			}

			return sPath;
		}

		public override string GetName()
		{
			return "BACKGROUNDSERVICE_OFFICE365";
		}

		public override string ToString()
		{
			return "Office365";
		}
	}
}
