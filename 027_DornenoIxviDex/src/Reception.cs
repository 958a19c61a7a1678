using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoNetwork;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoApp.Email;
using Dorneno.GaltaNia;
using System.Threading;

namespace Dorneno.IxviDex
{
	public class Reception
	{
		private App m_App=null;
		private ArrayList m_sMSGID;
		private ArrayList m_sEmails;

		public ArrayList SkippedNoRightsMessages;
		public ArrayList SkippedAlreadyRegisteredMessages;


		/// <summary>
		/// Use this, if server name in configuration is missing (for otherwise each minute a new trace
		/// message is appended to file).
		/// </summary>
		private bool m_bNoServer=false;

		/// <summary>
		/// Database check for erroneously duplicated UIDs
		/// </summary>
		private bool m_bCheckMsgInDb = DornenoGlobal.ConvertNullToBool(IxviDexSettings.GetRegSetting("CheckMsgInDb", null));

		public Reception(App app)
		{
			m_App=app;

			// The constructor blocks until the database connection is valid and retries every 19
			// seconds without a limit. The deny-message IDs below are read from the database.
			int sleepCount = 0;
			while(app.DataConn.ValidConnection()==false)
			{
				sleepCount++;
				int sleepSeconds = 19;
				Trace.WriteLine(string.Format("No valid database connection while initializing mail receiver, We'll try again in {0} seconds, count {1}",
					sleepSeconds, sleepCount ), "WARNING");

				for(int i=0;i<sleepSeconds;i++)
				{
					Thread.Sleep(1000);		// 1 second
				}
			}

			m_sEmails=new ArrayList();
			m_sMSGID=new ArrayList();

			XmlDocument xmlDoc=new XmlDocument();
			
			string sDenyMsgIds = app.Config.GetGlobalMemo("SENTDENYMSGIDS", false);
			// A missing memo is treated as an empty list, so the XML always has a root element.
			if (sDenyMsgIds.Length == 0)
				sDenyMsgIds = "<root/>";
			
			xmlDoc.LoadXml(sDenyMsgIds);

			foreach(XmlNode xmlMsg in xmlDoc.DocumentElement.ChildNodes)
			{
				// Every stored element must have an ID attribute; the list is written back in that
				// form by SaveDenyMessageIDs.
				m_sMSGID.Add(xmlMsg.Attributes.GetNamedItem("ID").Value);
			}
			SkippedNoRightsMessages =new ArrayList();
			SkippedAlreadyRegisteredMessages =new ArrayList();
		}

		public void SaveDenyMessageIDs()
		{
			XmlDocument xmlDoc=new XmlDocument();
			string sXml="<root/>";
			
			xmlDoc.LoadXml(sXml);
			
			foreach(string sMSGID in m_sMSGID)
			{
				XmlNode xmlMessage=xmlDoc.CreateElement("message");
				XmlAttribute xmlAtt=xmlDoc.CreateAttribute("ID");
				xmlAtt.Value=sMSGID;
				xmlMessage.Attributes.Append(xmlAtt);
				xmlDoc.DocumentElement.AppendChild(xmlMessage);
			}
			
			m_App.Config.SetGlobalMemo("SENTDENYMSGIDS", xmlDoc.OuterXml, false);
		}

		/// <summary>
		/// Returns true if this address was already answered. Otherwise it records the address and
		/// returns false, so only the first call for an address returns false. This list is not
		/// persisted.
		/// </summary>
		public bool SentDenyMessageToAddress(string sEmailAddress)
		{
			if(m_sEmails.Contains(sEmailAddress))
				return true;
			
			m_sEmails.Add(sEmailAddress);
			
			return false;
		}

		/// <summary>
		/// Same check-and-record rule as for addresses, but these IDs are persisted through
		/// SaveDenyMessageIDs.
		/// </summary>
		public bool SentDenyMessageForID(string sMSGID)
		{
			if(m_sMSGID.Contains(sMSGID))
				return true;

			m_sMSGID.Add(sMSGID);
			
			return false;
		}

		/**
		 * This property is not necessarily in synch with the C1 Container and C1 ConBook options for email reception
		 */
		public bool ShouldReceiveEmails
		{
			get
			{
				// True as soon as any mailbox that registers in a container or is an Dorneno
				// mailbox has reception configured.
				bool bShouldReceiveEmails=false;
				foreach(EmailAddress eaReceptionAddress in m_App.Email.EmailAddresses)
				{
					if (eaReceptionAddress.RegisterInContainer || eaReceptionAddress.IsDornenoMailbox) {
						bShouldReceiveEmails=eaReceptionAddress.ReceptionConfigured;
						if(bShouldReceiveEmails)
							break;
					}
				}
				return bShouldReceiveEmails;
			}
		}

		/// <summary>
		/// This function tries to continue in reception if something is wrong with one of the registrations.
		/// 
		/// </summary>
		public void ReceiveEmail()
		{
			// One list collects the UIDs of the folder being read. It is emptied before each
			// folder, so each folder's delete call is given only that folder's UIDs.
			ArrayList alUIDsToDelete=new ArrayList();

			// SET DEBUG STATE
			Core.DebugSocket=m_App.Config.IsProfiling;

			Trace.WriteLine("E-mail Reception Started");
			
			foreach(EmailAddress eaReceptionAddress in m_App.Email.EmailAddresses)
			{
				// Which addresses are read depends on the item key here, not on IsDornenoMailbox
				// as in ShouldReceiveEmails.
				if (eaReceptionAddress.RegisterInContainer || eaReceptionAddress.ItemKey == "EMAIL_.DORNENO") {
					IClient client = null;

					// Login with OAUTH
					if (eaReceptionAddress.IsExchangeOnline && !eaReceptionAddress.IsDornenoMailbox &&
					    m_App.Config.ExchangeOnlineSettingsAvailable && m_App.Config.UseExchangeOnlineForReadingMail)
					{
						try
						{
							client = new ClientImapOAuth(
								m_App.Config.ExchangeOnlineAzureTenantID,
								m_App.Config.ExchangeOnlineApplicationID,
								m_App.Config.ExchangeOnlineApplicationSecret);
							
							bool loggedIn = false;
							if (string.IsNullOrEmpty(eaReceptionAddress.Login))
							{
								Trace.WriteLine("Exchange Online: No login specified for " + eaReceptionAddress.ItemKey);
							}
							else if (!((ClientImapOAuth)client).Login(eaReceptionAddress.Login))
							{
								Trace.WriteLine("Exchange Online: Failed to login to " + eaReceptionAddress.Login);
							}
							else
							{
								loggedIn = true;
							}

							// Don't keep the client, if it wasn't logged in...
							if (!loggedIn)
							{
								client.EndConnection();
								client = null;
							}
						}
						catch(Exception ex)
						{
							Trace.Write(ex); 
						}
					}
					// Otherwise login with password
					else
					{
						// An empty server name is logged only once until a configured server is
						// seen again, which keeps the trace from filling up every minute.
						if (!m_bNoServer && eaReceptionAddress.Server.Length == 0)
						{
							Trace.WriteLine("Server name is empty");
							m_bNoServer = true;
						}
						else if (eaReceptionAddress.Server.Length > 0)
						{
							m_bNoServer = false;
							client = new Client(eaReceptionAddress.Server, eaReceptionAddress.Login,
								DornenoGlobal.DornenoDecrypt2(eaReceptionAddress.Password), Client.ServerTypeEnum.IMAP, m_App.Config.IMAPPort);
						}
					}

					if (client != null)
					{
						Trace.WriteLine("Receiving e-mail messages for " + eaReceptionAddress.Address);
						
						string[] asFolders = client.GetFolders();

						// Process the client, if it initialized the folders succesfully.  This should
						// not occur if the authentication was insuficient.
						if (asFolders != null)
						{
							for(int i=0;i<asFolders.Length;i++)
							{
								// Folders found on the server are added to the address's folder
								// list, but only folders marked for fetching are read.
								if (!eaReceptionAddress.HasFolder(asFolders[i]))
								{
									eaReceptionAddress.AddFolder(asFolders[i]);
								}

								if (eaReceptionAddress.FetchFolder(asFolders[i]))
								{
									alUIDsToDelete.Clear();
									// GET LAST UID FROM CACHE FOR THIS FOLDER
									int iLastUIDFromCache = eaReceptionAddress.GetLastUID(asFolders[i]);
									// The value SetLastUID returns here is what the folder's last
									// UID is put back to if processing fails below, so that the
									// next run fetches this batch again.
									int iLastUIDSet=-1;
									
									Trace.WriteLine("Fetching e-mail from folder " + eaReceptionAddress.Address + "/" + asFolders[i] + ", cached last UID:" + iLastUIDFromCache.ToString());
									
									int iLastUIDFromServer = client.FetchMessages(asFolders[i], iLastUIDFromCache, m_App.Config.ExchangeOnlineMaxMessageAgeInDays);
									// A result of -1 means the fetch failed. The cached UID is
									// then left as it was, and the folder is skipped.
									if (iLastUIDFromServer != -1)
									{
										iLastUIDSet = eaReceptionAddress.SetLastUID(asFolders[i], iLastUIDFromServer );

										try
										{
		
											GaltaNia.GaltaNia di= new GaltaNiaDocument();
											IGaltaNiaBlob diBlob=GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB") as IGaltaNiaBlob;
											di.Application=m_App;
											diBlob.Application=m_App;

											// GET FIRST MESSAGE
											Message msg=client.FetchNextMessage();
											
											//
											// If we can't parse a message (yet or something else) then 
											// just skip this message by fetching the next one.
											//
											while (msg !=null && !msg.IsValid)
											{
												// An unparsable message is skipped. If
												// its UID is within the batch, the cache moves to
												// the server's last UID anyway, so the same message
												// is not retried forever.
												if (msg.UID <= iLastUIDFromServer) {
													eaReceptionAddress.SetLastUID(asFolders[i], iLastUIDFromServer);
												}
												msg = client.FetchNextMessage();
											}
											
											while(msg!=null)
											{
												//
												// This is a special check on the last UID.  According to the RFC's
												// only the last UID should be checked.  However, some e-mail servers
												// (and their corresponding clients) implement this differently.  They
												// send for example UID's 15940 ... 20450 if they want to give us the emails
												// after the current last UID that is 15939.  So, the next row skips all
												// mails that are clearly after the current last UID.  Earlier implemented
												// check made sure only the last UID was skipped, and that for each e-mail.
												// Hence, there were lots of skip messages in the trace log.
												//
												bool skipMessage = msg.UID <= iLastUIDFromCache;
												if (skipMessage && m_bCheckMsgInDb)
												{
													if (!ExistsInDatabase(eaReceptionAddress.Address, msg.MessageID))
													{
														skipMessage = false;
														Trace.WriteLine("Mssage with duplicate UID: " + msg.UID.ToString() + ", last UID: " + iLastUIDFromCache.ToString() +
															" is processed because it doesn't exist in the database.");
													}
												}
												if (skipMessage)
												{
													Trace.WriteLine("Tried skipping message with duplicate UID: " + msg.UID.ToString() + ", last UID: " + iLastUIDFromCache.ToString());

													// REMOVE TEMP FILES
													msg.RemoveTempFiles();
												}
												else
												{
													try
													{
														// BY DEFAULT THE MESSAGE IS NOT SKIPPED
														bool bNotRegistered=false;
														// This lookup runs again even when the UID check
														// already queried the database, because a message
														// with a new UID may still be registered.
														if (!ExistsInDatabase(eaReceptionAddress.Address, msg.MessageID))
														{
															Trace.WriteLine("Registering message " + eaReceptionAddress.Address + "/" + msg.MessageID + ", UID: " + msg.UID.ToString());
															
															// BY DEFAULT WE WILL NOT 
															bool bSeparateRegistrations=false;
															
															// THIS IS THE CASE WHEN USER IS USING DORNENO MAILBOX TO SEND E-MAILS
															if (eaReceptionAddress.IsDornenoMailbox)
															{
																Trace.WriteLine("Address is Dorneno Mailbox");
																if (m_App.Email.RegisterThruDorneno(msg.From.EmailAddress))
																{
																	// REGISTER E-MAIL
																	string sContainerItemKey=m_App.Email.CreateEmailBook(msg.From.EmailAddress);
																	di.NewItem(sContainerItemKey, "DOCUMENT");
																}
																else
																{
																	bNotRegistered=true;
																	SkippedNoRightsMessages.Add(msg);
																	
																	// Short-circuit order matters: when the message ID
																	// has already been answered, the sender address is
																	// not recorded. A notice goes out only for a new
																	// message ID from an address not yet answered since
																	// this instance was created.
																	if (!SentDenyMessageForID(msg.MessageID) && !SentDenyMessageToAddress(msg.From.EmailAddress))
																	{
																		// DON'T ALLOW
																		OutgoingMessage om=new OutgoingMessage(m_App);
																		om.SendDenyMessage(msg.From.EmailAddress, msg);
																	}
																}
															}
															else
															{
																Trace.WriteLine("Address is not Dorneno Mailbox");
																// CHECK IF ADDRESS IS ALLOWED
																if (eaReceptionAddress.IsSenderAllowed(msg.From.EmailAddress))
																{
																	// SAVE EMAIL IN FILE SHARE
																	if (eaReceptionAddress.SaveInFileShare) 
																	{
																		Trace.WriteLine("Saving attachments in fileshare " + eaReceptionAddress.FileSharePath);
																		SaveAttachmentsInFileShare(msg, eaReceptionAddress.FileSharePath);
																		// A message filed to the file share is not
																		// registered as a document, but its UID is queued
																		// for deletion. The delete itself still only happens
																		// when DeleteEmails is set.
																		bNotRegistered=true;
																		alUIDsToDelete.Add(msg.UID);
																	}
																	else if (eaReceptionAddress.DefaultContainer)
																	{
																		// USE DEFAULT FOLDER
																		Trace.WriteLine("Using default container");
																		string sContainerItemKey=m_App.Email.CreateEmailBook(eaReceptionAddress.Address, asFolders[i].Replace("\\", "/"));
																		di.NewItem(sContainerItemKey, "DOCUMENT");
																	}
																	else
																	{
																		// USE CUSTOM CONTAINER
																		Trace.WriteLine("Using " + eaReceptionAddress.Container + " as container");
																		di.NewItem(eaReceptionAddress.Container, "DOCUMENT");
																		// Only the custom-container branch makes a second
																		// registration in CopyContainer.
																		bSeparateRegistrations=true;
																	}
																}
																else
																{
																	bNotRegistered=true;
																	if (eaReceptionAddress.NotifyNotRegistered) {
																		OutgoingMessage om=new OutgoingMessage(m_App);
																		om.SendDenyMessage(msg.From.EmailAddress, msg);
																	}
																}
															}

															if (bNotRegistered)
															{
																Trace.WriteLine("Not registered: " + eaReceptionAddress.Address + "/" + msg.MessageID + ", UID: " + msg.UID.ToString());
															}
															else
															{
																// REGISTER MESSAGE DATA
																if (!RegisterMessageData(msg, di, eaReceptionAddress, asFolders[i]))
																	throw new Exception("Message data could not be registered: " + eaReceptionAddress.Address + "/" + msg.MessageID + ", UID: " + msg.UID.ToString());

																GaltaNia.GaltaNiaDocument diCopyContainer=null;
																if (bSeparateRegistrations)
																{
																	diCopyContainer=SaveMessageCopy(di, eaReceptionAddress);
																}
		
																// SAVE MESSAGE BODY & ATTACHMENTS
																SaveMessageBodyAndAttachments(eaReceptionAddress, di, diBlob, msg, diCopyContainer);

																// SET UID TO DELETE
																if (eaReceptionAddress.DeleteEmails)
																	alUIDsToDelete.Add(msg.UID);
															}
														}
														else
														{
															SkippedAlreadyRegisteredMessages.Add(msg);
															Trace.WriteLine("Skipping registration of message " + eaReceptionAddress.Address + "/" + msg.MessageID + ", UID: " + msg.UID.ToString() +
																" (already registered)");
															
															// A message that is already registered is removed
															// from the server like a newly registered one when
															// DeleteEmails is set.
															if (eaReceptionAddress.DeleteEmails)
																alUIDsToDelete.Add(msg.UID);
														}
													}
													catch(Exception ex)
													{
														Trace.WriteLine(ex);
													}

													// REMOVE TEMP FILES
													msg.RemoveTempFiles();
	
													// On a database connection problem, the folder's
													// last UID goes back to its value before this batch
													// and the whole run stops. The rest of the batch and
													// the remaining folders and addresses wait for the
													// next run.
													if (m_App.DataConn.ConnectionProblem)
													{
														Trace.WriteLine("Database connection problem detected in Reception.ReceiveEmail [1]");
														Trace.WriteLine(string.Format("Resetting last UID for {0} from {1} to {2}.", asFolders[i], iLastUIDFromServer, iLastUIDSet));
														eaReceptionAddress.SetLastUID(asFolders[i], iLastUIDSet);
														client.EndConnection();
														return;
													}
												}

												// GET NEXT MESSAGE
												msg = client.FetchNextMessage();
												while (msg != null && !msg.IsValid)
												{
													if (msg.UID <= iLastUIDFromServer)
													{
														eaReceptionAddress.SetLastUID(asFolders[i], iLastUIDFromServer);
													}
													msg = client.FetchNextMessage();
												}
											}
								
											// DELETE MARKED MESSAGES
											if (eaReceptionAddress.DeleteEmails)
											{
												Trace.WriteLine("Deleting mails..");
												client.DeleteMessages( (int[])alUIDsToDelete.ToArray(typeof(int)) );
												Trace.WriteLine("Done deleting mails");
											}
										}
										catch(Exception ex)
										{
											Trace.Write(ex);
											Trace.WriteLine(string.Format("Unexpected error. Resetting last UID for {0} from {1} to {2}.", asFolders[i], iLastUIDFromServer, iLastUIDSet));
											eaReceptionAddress.SetLastUID(asFolders[i], iLastUIDSet);

											if (m_App.DataConn.ConnectionProblem)
											{
												Trace.WriteLine("Database connection problem detected in Reception.ReceiveEmail [2]");
											}
											client.EndConnection();
											return;
										}
									}
									else
									{
										Trace.WriteLine("Error fetching messages, so skipping e-mail reception for this e-mail address");
									}
								}
							}
							
							// COMMIT FOLDER
							m_App.Email.CommitFolders(eaReceptionAddress);

							// RECEPTION ENDED
							Trace.WriteLine("Done receiving e-mail messages for " + eaReceptionAddress.Address);
						}
						else {
							Trace.WriteLine("No folders available for " + eaReceptionAddress.Address + " (probably authentication problem)");
						}
						
						client.EndConnection();
					}
				}
			}
			m_App.Email.CommitFolders();
			Trace.WriteLine("E-mail Reception Ended");	
		}

		public static void SaveMessageBodyAndAttachments(EmailAddress eaAddr, GaltaNia.GaltaNia di, IGaltaNiaBlob b, Message msg,
			GaltaNiaDocument di2)
		{
			// CHECK IF WE WANT TO SAVE THE MESSAGE AS AN EML FILE
			if (!di.Application.Config.EmailSaveReceivedMessagesAsEml)
			{
				// SAVE MESSAGE BODY IN MEMO
				if (msg.TextMessage.Trim().Length == 0) {
					di.Memo=DornenoGlobal.HTMLToText(msg.HtmlMessage, false);
				}
				else {
					di.Memo=msg.TextMessage;
				}
				
				SaveSeparateAttachments(msg, di, di2, eaAddr, b);
			}
			else
			{
				// SAVE MESSAGE AS EML FILE
				SaveFile(di.ItemKey, b, msg.MsgFile, ".EML");
				if (di2 != null) {
					SaveFile(di2.ItemKey, b, msg.MsgFile, ".EML");
				}
			}
			
			// LINK ADDRESS ITEM (IF WE NEED TO DO THAT)
			LinkAddressItem(msg, di, di2);
		}
			
		private static void SaveFile(string sDocumentItemKey, IGaltaNiaBlob diBlob, string sFile, string sExtension)
		{
			try
			{
				// If any argument is null or empty, nothing is stored and no error is reported.
				if (!string.IsNullOrEmpty(sDocumentItemKey) && diBlob!=null && !string.IsNullOrEmpty(sFile) && !string.IsNullOrEmpty(sExtension))
				{
					if (!sExtension.StartsWith("."))
					{
						sExtension = "." + sExtension;
					}
	
					// SAVE AS COMPRESSED FILE
					diBlob.NewItem(sDocumentItemKey, "BLOB");
					// When the blob item gives no new name, the source file's own name is used.
					string newFileName = diBlob.GetNewFileNameForItem(sExtension);
					if (string.IsNullOrEmpty(newFileName))
					{
						// Fall back to the original file name
						newFileName = System.IO.Path.GetFileName(sFile);
					}
					diBlob.StoreFile(sDocumentItemKey, sFile, newFileName);
					
					// commit blob item and parent the msg file to it
					diBlob.Commit();
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Both parts are upper-cased before hashing, so address and message ID match
		/// case-insensitively. The result is the two MD5 hashes joined together and upper-cased.
		/// </summary>
		private static string EmailExtId(string sAddress, string sMessageID) {
			return (DornenoGlobal.MD5(sAddress.ToUpper()) + DornenoGlobal.MD5(sMessageID.ToUpper())).ToUpper();
		}

		public static bool RegisterMessageData(Message msg, GaltaNia.GaltaNia di, EmailAddress eaAddr, string sFolder) {
			try
			{
				Trace.WriteLine(">> RegisterMessageData");
				if (di.Application.Config.ExternalIdColumnExists) {
					di.ItemDataRow["IT_EXTID"] = EmailExtId(eaAddr.Address, msg.MessageID);
				}
				
				if (sFolder.Length>0) {
					di.ItemDataRow["URL"] = eaAddr.Address + "/" + sFolder;
				}
				else {
					di.ItemDataRow["URL"] = eaAddr.Address;
				}
				
				di.ItemDataRow["ITEMPROFILE_KEY2"]="EMAIL";
				di.ItemDataRow["EMAIL1"]=msg.From.ToString();
				di.ItemDataRow["ITEM_CREATED_BY"] = "IXVIDEX";
				di.ItemDataRow["EMAIL2"]=ConcatAddresses(msg.To);
				di.ItemDataRow["EMAIL3"]=ConcatAddresses(msg.Cc);
				di.ItemDataRow["DOCUMENT_DATE"]=msg.MessageDate;
				di.ItemDataRow["SUBJECT1"]=msg.Subject;

				Trace.WriteLine("<< RegisterMessageData");

				// COMMIT HOOFD ITEM
				di.Commit();
				
				return true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return false;
		}

		private GaltaNia.GaltaNiaDocument SaveMessageCopy(GaltaNia.GaltaNia di, EmailAddress eaAddr)
		{
			try
			{
				// With no CopyContainer configured, null is returned and the caller saves only the
				// original registration.
				if (eaAddr.CopyContainer.Length > 0)
				{
					// SAVE DATA ROW
					object[] cols=di.ItemDataRow.ItemArray;

					// INSERT SAME DOCUMENT IN SPECIFIED FOLDER, WITHOUT AN ATTACHMENT
					GaltaNia.GaltaNiaDocument diCopyContainer = new GaltaNia.GaltaNiaDocument();
					diCopyContainer.Application=m_App;
					diCopyContainer.NewItem(eaAddr.CopyContainer, "DOCUMENT");
				
					// SAVE BASIC DATA
					object oSequence=diCopyContainer.ItemDataRow["IT_SEQUENCE"];
					object oItemKey=diCopyContainer.ItemDataRow["ITEM_KEY"];
					object oItemCreated=diCopyContainer.ItemDataRow["ITEM_CREATED"];
					object oItemTimeStamp=diCopyContainer.ItemDataRow["ITEM_TIMESTAMP"];
					object oParentItemKey=diCopyContainer.ItemDataRow["IT_PARENT_KEY"];
	
					// COPY DATA ROW
					diCopyContainer.ItemDataRow.ItemArray=cols;
	
					// RESTORE BASIC DATA
					diCopyContainer.ItemDataRow["IT_SEQUENCE"]=oSequence;
					diCopyContainer.ItemDataRow["ITEM_KEY"]=oItemKey;
					diCopyContainer.ItemDataRow["ITEM_CREATED"]=oItemCreated;
					diCopyContainer.ItemDataRow["ITEM_TIMESTAMP"]=oItemTimeStamp;
					diCopyContainer.ItemDataRow["IT_PARENT_KEY"]=oParentItemKey;
					
					// SAVE MEMO
					diCopyContainer.Memo=di.Memo;
					
					// LINK COPY ITEM
					diCopyContainer.LinkItemByKey(di.ItemKey, "DOCCOPY", true);
					
					// COMMIT
					diCopyContainer.Commit();
					
					return diCopyContainer;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return null;
		}

		/// <summary>
		/// Saves the HTML body and the attachments of the message in the document registration
		/// (and in the copy registration, if any).
		/// </summary>
		private static void SaveSeparateAttachments(Message msg, GaltaNia.GaltaNia di, GaltaNia.GaltaNia di2, EmailAddress eaAddr, IGaltaNiaBlob b)
		{
			// SAVING ATTACHMENTS
			try
			{
				// SAVE HTML AS ATTACHMENT
				try
				{
					if(msg.HtmlMessage.Length>0)
					{
						//try TEMP enviroment because C:\Documents and Setting will not fit for some configurations
						string sTempFile=DornenoTempFile.GetTempFileName(di.Application.Config.TempPath);
						// The HTML is written with code page 1252, so characters outside that code
						// page are not kept.
						using(StreamWriter sw=new StreamWriter(sTempFile, false, System.Text.Encoding.GetEncoding(1252)))
						{
							sw.Write(msg.HtmlMessage);
						}
						
						// SAVE HTM FILE
						b.AllowAllFileExtensions=true;
						SaveFile(di.ItemKey, b, sTempFile, ".htm");
						if (di2 != null) {
							SaveFile(di2.ItemKey, b, sTempFile, ".htm");
						}
						b.AllowAllFileExtensions=false;
						
						// REMOVE TEMP FILE
						DornenoFSO.DeleteFile(sTempFile);
					}
				}
				catch(Exception ex)
				{
					Trace.Write(ex);
				}

				// COMMIT EMAIL RECORD BEFORE ADDED ATTACHMENTS. TO ENFORCE THAT THE
				// REVISION COUNTS OF THE DOCUMENT REGISTRATION AND ATTACHMENT(S)
				// ARE EQUAL AFTER THE REGISTRATION OF THE EMAIL
				di.Commit();

				// GO THRU ALL ATTACHMENTS AND REGISTER THEM
				foreach(Attachment attachment in msg.Attachments)
				{
					try
					{
						Trace.WriteLine(string.Format("Saving attachment {0} for {1} in item {2}", attachment.FileName, msg.Subject, di.ItemKey));
						
						// SAVE ATTACHMENT WITH SPECIFIED FILE NAME
						b.NewItem(di.ItemKey, "BLOB", string.Empty, attachment.LocalFile, attachment.FileName);
						b.Commit();
						
						if (di2 != null)
						{
							Trace.WriteLine(string.Format("Saving attachment {0} for {1} in item {2}", attachment.FileName, msg.Subject, di2.ItemKey));
							// The same local attachment file is stored a second time under the
							// copy registration.
							b.NewItem(di2.ItemKey, "BLOB", string.Empty, attachment.LocalFile, attachment.FileName);
							b.Commit();
						}
					}
					catch(Exception ex)
					{
						Trace.Write(ex);
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private static void LinkAddressItem(Message msg, GaltaNia.GaltaNia di, GaltaNia.GaltaNia di2)
		{
			try 
			{
				// LINK ADDRESS ITEM
				if(di.Application.Config.GetGlobalVar("LINKEMAILADDRESS", "0")=="1")
				{
					string sAddrType="";
					string sConType="";
					di.Application.Email.FindAddressFromEmail(msg.From.EmailAddress, ref sAddrType, ref sConType);
					
					if(sAddrType.Length>0)
					{
						// LINK ADDRESS ITEM
						di.LinkItemByKey(sAddrType, "ADDRESSDOC1", true);
						di.CopyLinkFields(sAddrType);

						if (di2 != null) {
							di2.LinkItemByKey(sAddrType, "ADDRESSDOC1", true);
							di2.CopyLinkFields(sAddrType);
						}
				
						// LINK CONTACT BOOK ITEM
						if(sConType.Length>0)
						{
							di.LinkItemByKey(sConType, "CONTACTDOC1", true);
							di.CopyLinkFields(sConType);
		
							if (di2 != null) {
								di2.LinkItemByKey(sConType, "CONTACTDOC1", true);
								di2.CopyLinkFields(sConType);
							}
						}
					}
					else
					{ 
				            
						// LINK ContactDoc2 ITEM   
						if((sConType.Length>0)&&(di.Application .Config.AllowMultiConBook))
						{
							di.LinkItemByKey(sConType, "CONTACTDOC2", true);
							di.CopyLinkFields(sConType);
							
							if (di2 != null) {
								di2.LinkItemByKey(sConType, "CONTACTDOC2", true);
								di2.CopyLinkFields(sConType);
							}
						}						
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
		
		private static string ConcatAddresses(ArrayList alAddresses)
		{
			try
			{
				string sAddresses=string.Empty;
				string sTemp=string.Empty;
				foreach(Address addr in alAddresses)
				{
					if(sAddresses.Length==0)
					{
						sTemp=sAddresses+addr.ToString();
					}
					else
					{
						sTemp=sAddresses + ";" + addr.ToString();
					}
					// The joined list stops before reaching 250 characters, and the address that
					// would cross the limit is dropped with all later ones. For example, with 240
					// characters already joined, a 15-character address gives 256, so the loop
					// ends there.
					if(sTemp.Length>= 250)
					{
						break;
					}
		
					if(sAddresses.Length==0)
						sAddresses=addr.ToString();
					else
						sAddresses=sTemp;
				}
				return sAddresses;
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return string.Empty;
		}

		/// <summary>
		/// This should only be called in a valid connection, otherwise there will be no documents saved
		/// to the database.
		/// </summary>
		private void SaveAttachmentsInFileShare(Message msg, string sFileSharePath)
		{
			try
			{
				ArrayList alSkippedAttachments = new ArrayList();

				// CHECK IF PATH EXISTS, CREATE IF IT DOESN'T
				if(!DornenoFSO.DirectoryExists(sFileSharePath))
					DornenoFSO.CreateDirectory(sFileSharePath);

				// GO THRU ALL ATTACHMENTS AND REGISTER THEM
				Trace.WriteLine("Number of attachments: " + msg.Attachments.Count.ToString());

				string sAttachmentFileName;
				string sTargetFile;
				string sExtension = string.Empty;
				foreach(Attachment attachment in msg.Attachments)
				{
					try
					{
						Trace.WriteLine(attachment.FileName);

						// XML ATTACHMENTS ARE SAVED AFTER ALL OTHER ATTACHMENTS
						sExtension = Path.GetExtension(attachment.FileName);
						// XML attachments are copied after all other attachments, and their target
						// names go through CorrectTargetFile. Other attachments overwrite any file
						// with the same name.
						bool skipUntilLater = string.Compare(sExtension, ".XML", true) == 0;

						if (skipUntilLater) {
							alSkippedAttachments.Add(attachment);
							continue;
						}

						// BY DEFAULT THE ATTACHMENT IS NOT SKIPPED
						bool bSkipAttachment=false;
						
						sTargetFile = DornenoGlobal.AssemblePath(sFileSharePath, Path.GetFileName(attachment.FileName));

						// COPY FILE
						DornenoFSO.CopyFile(attachment.LocalFile, sTargetFile, true);
	
						// PROCESS CONTENT CONTROL STUFF
						// check against list of known extensions found to have the content control template
						if ("|.DOTX|.DOCX|".IndexOf("|" + sExtension.ToUpper() + "|") >= 0) {
							bSkipAttachment = ProcessContentTemplateFile(sTargetFile);
						}
						
						// DELETE FILE WHEN REGISTERED THRU CONTENT CONTROL
						if (bSkipAttachment) {
							DornenoFSO.DeleteFile(sTargetFile);
						}
					}
					catch(Exception ex)
					{
						Trace.WriteLine(ex);
					}
				}

				if (alSkippedAttachments.Count > 0)
				{
					for(int i = 0; i < alSkippedAttachments.Count; i++)
					{
						try
						{
							Attachment attachment = (Attachment)alSkippedAttachments[i];
							
							Trace.WriteLine(attachment.FileName);

							// CORRECT FILE NAME
							sTargetFile = DornenoGlobal.CorrectTargetFile(sFileSharePath, Path.GetFileName(attachment.FileName), false, null);
							Trace.WriteLine("Target file: " + sTargetFile);

							// COPY FILE
							DornenoFSO.CopyFile(attachment.LocalFile, sTargetFile, true);
						}
						catch(Exception ex)
						{
							Trace.WriteLine(ex);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private bool ProcessContentTemplateFile(string sFile)
		{
			bool bRegistered=false;
			try
			{
				// CHECK FOR CONTENT CONTROL PROPERTIES
				string sContainerItemKey=DornenoGlobal.GetCustomProperty(sFile, "CONTAINER_ITEM_KEY");
				Trace.WriteLine("CONTAINER_ITEM_KEY : " + sContainerItemKey + " found for attachment " + sFile);
	
				// CHECK FORMAT OF PROPERTIES
				if(sContainerItemKey.Length>0)
				{
					// CHECK IF CONTAINER EXISTS AND THAT IT'S A CONTAINER
					GaltaNia.IGaltaNiaContainer diCon=new GaltaNiaContainer(sContainerItemKey, m_App);
					if(diCon.Exists && string.Compare(diCon.ItemType, "CONTAINER", true)==0)
					{
						Trace.WriteLine("CONTAINER EXISTS");

						// CREATE NEW REGISTRATION
						GaltaNia.IGaltaNia di=GaltaNia.GaltaNia.GetIGaltaNiaFromType(diCon.ItemType2);
						di.Application=m_App;
	
						// CREATE NEW REGISTRATION IN CONTAINER
						if(di!=null && di.NewItem(sContainerItemKey, diCon.ItemType2))
						{
							// CREATE NEW BLOB INSIDE REGISTRATION
							GaltaNia.IGaltaNiaBlob diBlob=GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB") as GaltaNia.IGaltaNiaBlob;
							diBlob.Application=m_App;
	
							// NEW BLOB
							diBlob.NewItem(di.ItemKey, "BLOB", string.Empty, sFile);
							Trace.WriteLine("NEW BLOB " + diBlob.ItemKey + " CREATED " + diBlob.ItemKey + " in new registration " + di.ItemKey);
							
							// SET CUSTOM PROPERTY WITH ITEM KEY FOR ATTACHED CONTENT CONTROL
							DornenoGlobal.SetCustomProperty(diBlob.FileName, "BLOB_ITEM_KEY", diBlob.ItemKey);
							
							// UPDATE PARENT ITEM FROM CONTENT CONTROL TAG'S
							diBlob.UpdateParentItemFromContentControl(diBlob.FileName);
								
							// DON'T SAVE TO NORMAL DOCUMENT
							Trace.WriteLine("Attached content control document is registered");
							
							bRegistered=true;
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return bRegistered;
		}

		private bool ExistsInDatabase(string sAddress, string sMsgId) {
			return !string.IsNullOrEmpty(ExistsInDatabase(m_App, sAddress, sMsgId));
		}

		/// <summary>
		/// Returns the key of the registered e-mail document, or an empty string. Without an
		/// external ID column it always returns empty, so every message then counts as new.
		/// </summary>
		public static string ExistsInDatabase(App app, string sAddress, string sMsgId) {
			if (app.Config.ExternalIdColumnExists) 
			{
				string sExtId = EmailExtId(sAddress, sMsgId);
				string sSql = "SELECT ITEM_KEY FROM ITEM WHERE IT_EXTID=" + app.DataConn.SqlEncode(sExtId) + 
					" AND ITEMTYPE_KEY='DOCUMENT' AND ITEMPROFILE_KEY2='EMAIL'";
				return app.DataConn.SqlFirstString(sSql, Index.Default);
			}
			return string.Empty;
		}
	}

  
}
