/*
 * Runs a background job that deletes the items listed in a pipe-separated parameter string, whose
 * first element names the item type that decides how every element is handled. Work resolves each
 * element to a user profile, catchword, destruction list, item profile, connect system, entity
 * definition or subscription, and most branches delete it inside an audit transaction. User keys
 * that pass a check, and any unlisted type, go through the generic container deletion. Before each
 * container delete, Work sets nTotalPercentValue and the progress mode, and m_App_OnEvent, hooked
 * to the application's events, turns the resulting delete events into StatusPercentage. Names of
 * deleted and refused items collect into ActionDetail and m_sItemDeletionSkipped for the final
 * status.
 */
using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.Connect.EDI.Subscription;
using Dorneno.Connect.Mapping;
using Dorneno.Connect.Events.Subscription;

namespace Dorneno.BackgroundServices
{
	/// <summary>
	/// Background process that deletes containers, profiles and configuration items.
	/// </summary>
	public class DornenoBackgroundProcessDeleteContainer : DornenoBackgroundProcess
	{
		/// <summary>
		/// Item-mode progress is recomputed only on every 50th deleted item, so 120 deletions
		/// update the status twice, at 50 and at 100.
		/// </summary>
		private const int ITEM_DATA_SIZE = 50;
		/// <summary>
		/// Denominator of the progress percentage: the number of children counted for the current
		/// container plus one for the container itself.
		/// </summary>
		private int nTotalPercentValue;
		private int nBookDeleted;
		/// <summary>
		/// True while progress counts deleted child containers; Work sets it to false when a
		/// container has no child containers, and nothing sets it back.
		/// </summary>
		private bool bShowProgressForBooks = true;
		private int nItemDeleted;

		/// <summary>
		/// Comma-prefixed list of names whose delete call returned false, reported through
		/// NOT_ALLOWED_TO_DELETE when no container status was set.
		/// </summary>
		private string m_sItemDeletionSkipped = string.Empty;
		public DornenoBackgroundProcessDeleteContainer() : base(false)
		{
		}

		/// <summary>
		/// Handles application events raised while deleting. The event object is cast to a string
		/// array where element 0 is the action and element 3 the item type; any other object makes
		/// the cast throw, and that exception is only traced.
		/// </summary>
		public void m_App_OnEvent(string sEventName, System.Object oEvent)
		{
			try
			{
				float nPercentage = 0;
				string[] sParms = (string[])oEvent;
				if (sEventName == "ItemEvent")
				{
					if (bShowProgressForBooks)
					{
						// Book mode: every deleted CONTAINER advances progress, e.g. 2 deleted of
						// a total of 4 (three children plus the parent) gives 50%.
						if (sParms[3] == "CONTAINER" && sParms[0] == "DELETE")
						{
							nBookDeleted++;
							nPercentage = (100 * ((float)nBookDeleted / (float)nTotalPercentValue));
							StatusPercentage = System.Convert.ToInt32(nPercentage);
							StatusText = "BACKGROUNDSERVICE_DELETECHILDCONTAINER";
						}
					}
					else
					{
						// Item mode counts any DELETE regardless of type; with a total of 121, the
						// 50th delete reports 41% (41.3 rounded by Convert.ToInt32) and the 100th
						// reports 83%.
						if (sParms[0] == "DELETE")
						{
							nItemDeleted++;
							if ((nItemDeleted % ITEM_DATA_SIZE) == 0)
							{
								nPercentage = (100 * ((float)nItemDeleted / (float)nTotalPercentValue));
								StatusPercentage = System.Convert.ToInt32(nPercentage);
								StatusText = "BACKGROUNDSERVICE_DELETECONTAINER";
							}
						}
					}
				}
			}
			catch (Exception exp)
			{
				Trace.WriteLine(exp);
			}

		}

		public override void Work()
		{
			try
			{
				SetStartTime();
				m_App = CreateDornenoApp(GetName());
				m_App.User.LoadUserData(User);

				//Get the events while deleting
				m_App.OnEvent += new App.OnEventHandler(m_App_OnEvent);
				// The loop starts at index 0, so the type element itself also passes through the
				// switch along with the keys that follow it.
				string[] sParms = Parameters.Split('|');
				string sItemType = sParms[0];
				for (int i = 0; i < sParms.Length; i++)
				{
					bool bDeleteContainer = false;
					// Most branches start an audit transaction, set the element as its item key,
					// delete and commit, so the audit entry names the deleted key.
					switch (sItemType)
					{
						case "USERPROFILES":
							{
								m_App.Audit.Data.StartAuditTransaction(sParms[i], "USERPROFILE");
								DornenoUserProfile objUserProfile = new DornenoUserProfile(sParms[i], m_App);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								ActionDetail = ActionDetail + ", " + objUserProfile.ProfileName;
								objUserProfile.Delete();
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						case "CATCHWORD":
							{
								m_App.Audit.Data.StartAuditTransaction("DeleteCatchword", "CATCHWORD");
								DornenoCatchwordTerm objCatchword = new DornenoCatchwordTerm(m_App);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								ActionDetail = ActionDetail + ", " + objCatchword.Description;
								objCatchword.DeleteMultipleCatchwords(sParms[i]);
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						case "DISPOSALLIST":
						case "DESTRUCTIONLIST":
							{
								// A key that doesn't resolve to a destruction list leaves this
								// case with nothing audited or deleted.
								IGaltaNia diProfile = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sParms[i], m_App, "DESTRUCTIONLIST") as IGaltaNiaDestructionList;
								if (diProfile == null)
									break;
								m_App.Audit.Data.StartAuditTransaction(sParms[i], "ITEM");
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								diProfile.DeleteItem();
								ActionDetail = ActionDetail + ", " + ((IGaltaNiaDestructionList)diProfile).ListName;
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						case "ITEMPROFILES":
							{
								m_App.Audit.Data.StartAuditTransaction(sParms[i], "ITEMPROFILE");
								DornenoProfile diProfile;
								diProfile = new DornenoProfile(m_App, sParms[i], DornenoProfile.ProfileType.ltText);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								// A false return means the profile was refused; its name goes to
								// the skipped list instead of ActionDetail.
								if (diProfile.DeleteItemProfile(sParms[i]) == false)
								{
									m_sItemDeletionSkipped = m_sItemDeletionSkipped + ", " + ((DornenoProfile)(diProfile)).ProfileName;
								}
								else
								{
									ActionDetail = ActionDetail + ", " + ((DornenoProfile)(diProfile)).ProfileName;
								}
								
								// The key is compared case-insensitively, so a key of "activity"
								// also clears the cache files.
								if (string.Compare(sParms[i], "WORKFLOWLINKINSTANCE", true) == 0 || string.Compare(sParms[i], "ACTIVITY", true) == 0)
								{
									DeleteCacheFiles();
								}
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						case "USERS":
							{
								// A user is deleted through the generic container path only when
								// CanDeleteUser agrees; a key that doesn't resolve, or a user with
								// pending activities, is only traced.
								IGaltaNiaUser diProfile = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sParms[i], m_App, "USRINFO") as IGaltaNiaUser;
								if (diProfile == null || !diProfile.CanDeleteUser())
								{
									Trace.WriteLine("User with name " + (diProfile != null ? diProfile.UserName : null) + " cannot be deleted because it still has pending activities");
								}
								else
								{
									bDeleteContainer = true;
								}

								break;
							}
						case "SYSTEMCONFIGURATION":
							{
								m_App.Audit.Data.StartAuditTransaction("DELETECONNECTSYSTEM", "CONNECTSYSTEMS");
								ConnectSystem diProfile = new ConnectSystem(m_App, sParms[i]);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								if (diProfile.Delete() == false)
								{
									m_sItemDeletionSkipped = m_sItemDeletionSkipped + ", " + ((ConnectSystem)(diProfile)).SystemCode;
								}
								else
								{
									ActionDetail = ActionDetail + ", " + ((ConnectSystem)(diProfile)).SystemCode;
								}
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						case "ENTITYDEFINITION":
							{
								EntityDefinition diProfile = new EntityDefinition(m_App, sParms[i], false);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								if (diProfile.Delete(false) == false)
								{
									m_sItemDeletionSkipped = m_sItemDeletionSkipped + ", " + ((EntityDefinition)(diProfile)).Description;
								}
								else
								{
									ActionDetail = ActionDetail + ", " + ((EntityDefinition)(diProfile)).Description;
								}
							}
							break;
						case "EVENTSUBSCRIPTION":
							{
								m_App.Audit.Data.StartAuditTransaction("DELETEEVENTSUBSCRIPTION", "EVENTSUBSCRIPTION");
								EventSubscription diProfile = new EventSubscription(sParms[i], m_App);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								if (diProfile.Delete() == false)
								{
									m_sItemDeletionSkipped = m_sItemDeletionSkipped + ", " + ((EventSubscription)(diProfile)).Description;
								}
								else
								{
									ActionDetail = ActionDetail + ", " + ((EventSubscription)(diProfile)).Description;
								}
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						case "EDISUBSCRIPTION":
							{
								m_App.Audit.Data.StartAuditTransaction("DELETEEDISUBSCRIPTION", "EDISUBSCRIPTION");
								EDISubscription diProfile = new EDISubscription(m_App, sParms[i]);
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								if (diProfile.Delete() == false)
								{
									m_sItemDeletionSkipped = m_sItemDeletionSkipped + ", " + ((EDISubscription)(diProfile)).Description;
								}
								else
								{
									ActionDetail = ActionDetail + ", " + ((EDISubscription)(diProfile)).Description;
								}
								m_App.Audit.Data.CommitAuditTransaction();
							}
							break;
						// Any type not listed, such as WORKFLOW, is deleted as a container.
						default:
							bDeleteContainer = true;
							break;
					}

					if (bDeleteContainer)
					{
						IGaltaNia diContainer = null;
						// For WORKFLOW, elements after the first are built directly as workflows;
						// the first element and every other type are resolved from the key.
						if (string.Compare(sItemType, "WORKFLOW", true) == 0 && i > 0)
							diContainer = new GaltaNiaWorkFlow(sParms[i], App);
						else
							diContainer = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sParms[i].ToString(), App);
						m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
						diContainer.Application = m_App;
						// A container without a data row is skipped with no audit entry and no
						// status change.
						if (diContainer.ItemDataRow != null)
						{
							m_App.Audit.Data.StartAuditTransaction(diContainer.ItemKey, "ITEM");
							ActionDetail = ActionDetail + ", " + GetActionDetails(diContainer, sItemType);

							// A container with 3 child containers gives a total of 4 and book-mode
							// progress; other items count children of their own ItemType instead.
							if (diContainer is IGaltaNiaContainer)
								nTotalPercentValue = ((IGaltaNiaContainer)diContainer).CountChildContainers() + 1;
							else
								nTotalPercentValue = diContainer.CountChildren(diContainer.ItemType) + 1;
							// A total of 1 means no children of the first kind, so items of
							// ItemType2 are counted and progress switches to item mode; 120 such
							// items give a total of 121.
							if (nTotalPercentValue == 1)
							{
								nTotalPercentValue = diContainer.CountChildren(diContainer.ItemType2) + 1;
								bShowProgressForBooks = false;
							}

							// Containers refused here set CONTAINER_NOT_DELETED, which also keeps
							// the skipped-items message below from replacing the status.
							if (MayDeleteContainer(diContainer))
							{
								m_App.Audit.Data.SetTransactionItemKey(sParms[i]);
								diContainer.DeleteItem();
								m_App.Audit.Data.CommitAuditTransaction();
								StatusText = "CONTAINER_DELETED";
							}
							else
							{
								Trace.WriteLine(string.Format("The container {0} [{1}] may not be deleted.", sItemType, diContainer.ItemKey), "WARNING");
								StatusText = "CONTAINER_NOT_DELETED";
							}
						}
					}
				}

				// These completion values are set only when the loop finishes; an exception jumps
				// to the catch below, leaving later elements unprocessed and these values unset.
				StatusPercentage = 100;
				Done = true;
				OutputAction = "REMOVEPROCESS";

				// The skipped list fills %1 only when no container branch set StatusText;
				// TrimStart drops only the leading comma, so ", A, B" becomes " A, B".
				if (String.IsNullOrEmpty(StatusText) && !String.IsNullOrEmpty(m_sItemDeletionSkipped))
					StatusText = m_App.LoadString("NOT_ALLOWED_TO_DELETE").Replace("%1", m_sItemDeletionSkipped.TrimStart(',').ToString());
				ActionDetail = ActionDetail.TrimStart(',');

			}
			catch (Exception exp)
			{
				Trace.WriteLine(exp);
			}
		}

		/// <summary>
		/// Builds the name shown in ActionDetail: users and workflows read TEXT7 and SUBJECT1 from
		/// the item's data row, passed through ConvertNullAndTrim.
		/// </summary>
		private string GetActionDetails(IGaltaNia diContainer, string sItemType)
		{
			string sDescription;
			switch (sItemType)
			{
				case "USERS":
					sDescription = "TEXT7";
					break;
				case "WORKFLOW":
					sDescription = "SUBJECT1";
					break;
				default:
					// The exact type comparison excludes subclasses of GaltaNiaContainer, which
					// fall back to the type name.
					if (diContainer.GetType() == typeof(GaltaNiaContainer))
						return ((GaltaNiaContainer)diContainer).Title;
					return sItemType;

			}
			return DornenoGlobal.ConvertNullAndTrim(diContainer.ItemDataRow[sDescription]);
		}

		/// <summary>
		/// Refuses special containers, admin menu entries, an item whose key equals its own item
		/// type, the key TEMPLATEBLOCKS (compared case-sensitively) and a locked workflow; an item
		/// that isn't a workflow is never refused for being locked.
		/// </summary>
		private bool MayDeleteContainer(IGaltaNia diContainer)
		{
			return !GaltaNiaContainer.IsSpecialContainer(diContainer.ItemKey, diContainer.Application) && !GaltaNiaContainer.IsAdminMenu(diContainer.ItemKey) && diContainer.ItemKey != diContainer.ItemType && string.Compare(diContainer.ItemKey, "TEMPLATEBLOCKS") != 0 && (!(diContainer is IGaltaNiaWorkFlow) || !diContainer.Locked());
		}
		///<summary>
		/// Returns the name of the process. This name may be used in GUIs to
		/// see what the background process is doing. 
		/// Multilanguage support is enabled by supporting external process names.
		/// </summary>
		/// <returns>The process name</returns>
		public override string GetName()
		{
			return "BACKGROUNDSERVICE_DELETEBOOK";
		}

		/// <summary>
		/// Deletes the cached activity profile files in the temp folder after the ACTIVITY or
		/// WORKFLOWLINKINSTANCE item profile has been deleted.
		/// </summary>
		/// <returns>True when the cache files were deleted</returns>
		private bool DeleteCacheFiles()
		{
			// True when listing and deleting finished without an exception, including when no file
			// matched; a failure midway leaves earlier files deleted and returns false.
			bool bResult = false;
			try
			{
				string[] sCacheFiles = DornenoFSO.GetFiles(m_App.Config.TempPath, "*_ACTPROFILES_*.xml");
				if ((sCacheFiles != null) && (sCacheFiles.Length > 0))
				{
					for (int nCounter = 0; nCounter < sCacheFiles.Length; nCounter++)
					{
						DornenoFSO.DeleteFile(sCacheFiles[nCounter]);
					}
				}
				bResult = true;
			}
			catch (Exception exp)
			{
				Trace.WriteLine(exp);
			}
			return bResult;
		}
	}
}
