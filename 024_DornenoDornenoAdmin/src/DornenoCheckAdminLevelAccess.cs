using System;
using System.Web;
using System.Xml;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Security;

using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using Microsoft.Security.Application;

namespace Dorneno.DornenoAdmin
{
	public class DornenoCheckAdminLevelAccess
	{
		#region Nested types
		private enum PageType
		{
			NONE = 0,
			BOOK,
			ITEMPROFILES,
			WORKFLOW,
			DESTRUCTIONLIST
		}
		#endregion

		public static bool CheckAccessibleByAdminLevel(App app, string sPageEvent)
		{
			try
			{
				int iErrorCode = HttpContext.Current.Response.StatusCode;
				// A status other than OK, or suppressed content, means an earlier handler already
				// ended this request. Returning false stops the page event without writing a
				// second error.
				if (iErrorCode != (int)HttpStatusCode.OK || HttpContext.Current.Response.SuppressContent)
				{
					// Response already has been handled as we have a non-processed web service request or top frame request, terminate processing here
					return false;
				}
				else if (IsAccessibleByAdminLevel(app, out iErrorCode) == false)
				{
					Trace.WriteLine(String.Format("{0}: User {1} attempted to access {2} URL '{3}'", sPageEvent, app.User.UserName, iErrorCode == (int)HttpStatusCode.Forbidden ? "restricted" : "unknown", HttpContext.Current.Request.RawUrl), "WARNING");
					SetHttpErrorAndEndPageProcessing(iErrorCode);
					return false;
				}
			}
			catch (Exception exc)
			{
				Trace.Write(exc);
				SetHttpErrorAndEndPageProcessing((int)HttpStatusCode.InternalServerError);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The order matters: Clear drops any buffered output before the status is set, and Flush
		/// sends the status before SuppressContent blocks the body. TrySkipIisCustomErrors stops
		/// IIS from replacing the response with its own error page. Failures are only traced,
		/// because this also runs inside catch blocks.
		/// </summary>
		private static void SetHttpErrorAndEndPageProcessing(int iErrorCode)
		{
			try
			{
				// Reset any existing response to make sure there is no existing content that will interfere with the new request
				HttpContext.Current.Response.Clear();

				// Set new status code
				HttpContext.Current.Response.StatusCode = iErrorCode;

				// Stop any additional content from being sent to the browser
				HttpContext.Current.Response.Flush();
				HttpContext.Current.Response.SuppressContent = true;
				HttpContext.Current.Response.TrySkipIisCustomErrors = true;

				// Close page processing. This will skip the current page event!
				HttpContext.Current.ApplicationInstance.CompleteRequest();
			}
			catch (Exception exc)
			{
				Trace.Write(exc);
			}
		}

		// Lets pages dealing with AdminLevel choose to do nothing if the URL can't be fetched
		public static bool CanCheckPageAccessibility()
		{
			return string.IsNullOrEmpty(GetOriginalRequestPath()) == false;
		}

		/// <summary>
		/// Maps the request to the admin page URL whose rights apply. Pages use their raw URL.
		/// Known services use a fixed page path, and an empty string means no check. Unknown
		/// services, the exempt pages and exceptions also return empty, which lets the request
		/// through.
		/// </summary>
		private static string GetOriginalRequestPath()
		{
			try
			{
				if (HttpContext.Current.CurrentHandler is System.Web.UI.Page)
				{
					switch (CommonWeb.WebPageName)
					{
						case "showfile.aspx":
							// These are exceptions, skip check and return true
							return string.Empty;

						case "default.aspx":
							// On fresh install, when login is not yet working, the sessionid is not yet given to the user, if the user
							// was already logged in, we do not run calls the restricted pages pages. But if the answer is no, we can't
							// evaluate the accessability via sessionid, which a user does not have on fresh install
							return string.Empty;

						default:
							return HttpContext.Current.Request.RawUrl;
					}
				}
				else
				{
					switch (CommonWeb.WebServiceName)
					{
						// Service names are matched as returned by CommonWeb.WebServiceName; they
						// appear in lower case here. Several services can share one page, as with
						// the two template services and Templates.aspx.
						case "adminlevelservice.asmx": return "/Administratorlevels.aspx";
						case "auditrecordformservice.asmx": return "/AuditRecord.aspx";
						case "autocompleteservices.asmx": return "";
						case "backgroundservice.asmx": return "";
						case "bookservice.asmx": return "";
						case "catchwordformservice.asmx": return "/catchword.aspx";
						case "checklistformservice.asmx": return "/Checklist.aspx";
						case "cleandirservice.asmx": return "/CleanDir.aspx";
						case "clearcacheservice.asmx": return "/ClearCache.aspx";
						case "configurationeditorservice.asmx": return "/ConfigurationEditor.aspx";
						case "customfunctionsformservice.asmx": return "/CustomFunctions.aspx";
						case "decoscommonservice.asmx": return "";
						case "destructionlistformservice.asmx": return "";
						case "edisubscriptionservice.asmx": return "/EDISubscription.aspx";
						case "editformservices.asmx": return "";
						case "entitydefinitionservice.asmx": return "/EntityDefinition.aspx";
						case "eventsrestoreservice.asmx": return "/EventsRestore.aspx";
						case "eventsubscriptionservice.asmx": return "";
						case "exceloverviewformservice.asmx": return "/Exceloverviews.aspx";
						case "formulaformservice.asmx": return "/Formulas.aspx";
						case "itemprofileformservice.asmx": return "";
						case "listdataservice.asmx": return "";
						case "mailboxformservice.asmx": return "/Mailboxes.aspx";
						case "optionsservice.asmx": return "/Options.aspx";
						case "overviewformservice.asmx": return "/Overviews.aspx";
						case "printrightsformservice.asmx": return "";
						case "restoreservice.asmx": return "/Restore.aspx";
						case "rightsdataservice.asmx": return "";
						case "selectionlistservice.asmx": return "";
						case "systemconfigurationservice.asmx": return "/SystemConfiguration.aspx";
						case "tableformservice.asmx": return "/Tables.aspx";
						case "templateblockformservice.asmx": return "/templateblocks.aspx";
						case "templateeditorformservice.asmx": return "/Templates.aspx";
						case "templateformservice.asmx": return "/Templates.aspx";
						case "upgradedatabaseservice.asmx": return "/UpgradeDatabase.aspx";
						case "userformservice.asmx": return "/Users.aspx";
						case "userprofileservice.asmx": return "/Userprofiles.aspx";
						case "userrolesformservice.asmx": return "/Userroles.aspx";
						case "validationsetformservice.asmx": return "/ValidationSets.aspx";
						case "workflowdesignerservice.asmx": return "";
					}
				}

			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
				// Exception is caught, don't check permissions
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns false without a license for the node key, and on any exception. The "BOOKS|"
		/// prefix is removed before the rights check, so for example "BOOKS|ADDRESS" is checked as
		/// "ADDRESS".
		/// </summary>
		public static bool CanAddNode(App app, string sAdminNodeKey, string sParentKey)
		{
			bool bRetVal = false;
			try
			{
				if (DornenoAdminGlobal.HaveLicense(sAdminNodeKey))
				{
					//do not display books in appmenu
					if (sAdminNodeKey.StartsWith("BOOKS|"))
						sAdminNodeKey = sAdminNodeKey.Replace("BOOKS|", string.Empty);

					bRetVal = app.User.MayControlAdminNode(sAdminNodeKey, sParentKey, false);

				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}

			return bRetVal;
		}

		#region Page specific code
		/// <summary>
		/// Returns true when the current request may proceed. On false, iErrorCode is Forbidden
		/// (403) or NotFound (404). It always starts as OK.
		/// </summary>
		private static bool IsAccessibleByAdminLevel(App app, out int iErrorCode)
		{
			iErrorCode = (int)HttpStatusCode.OK;
			bool bMayViewURL = false;
			bool bOverruleRightsCheck = false;

			PageType oPageTypeContainer = PageType.NONE;

			string sParentKey = string.Empty;

			try
			{
				string sOriginalRequestPath = GetOriginalRequestPath();
				// An empty path means the page is exempt, the service has no admin page, or the
				// lookup failed. In all these cases the request is allowed without checks.
				if (string.IsNullOrEmpty(sOriginalRequestPath))
				{
					return true;
				}

				MembershipUser ui = Membership.GetUser();
				// Membership.GetUser returns null for anonymous requests. Unapproved users are
				// refused before any admin or menu checks.
				if (ui == null || !ui.IsApproved)
				{
					// User identity could not be obtained, treat the page as if it's not accessible
					iErrorCode = (int)HttpStatusCode.Forbidden;
					return false;
				}

				if (!app.User.AdminUser)
				{
					// User is not an admin user, deny permanently
					iErrorCode = (int)HttpStatusCode.Forbidden;
					return false;
				}

				XmlDocument xdAppTree = DornenoAdminGlobal.GetAppMenuXmlDocumentObject(Assembly.LoadWithPartialName("DornenoAdmin"));
				if (xdAppTree != null)
				{
					string sPath = String.Empty;

					// Get the requested url's query string
					string sQuery = String.Empty;
					int indexOfQMark = sOriginalRequestPath.IndexOf('?');
					// A '?' as the last character leaves sQuery empty, and ParseQueryString then
					// returns an empty collection.
					if (indexOfQMark >= 0 && indexOfQMark < sOriginalRequestPath.Length - 1)
					{
						sQuery = sOriginalRequestPath.Substring(indexOfQMark);
					}
					NameValueCollection nvcQueryString = HttpUtility.ParseQueryString(sQuery);

					string sType = String.Empty;
					string sKey = String.Empty;

					// Find the type as defined in the xml app tree based on the url query string
					if (QueryByType(sOriginalRequestPath, nvcQueryString))
					{
						sType = Sanitizer.GetSafeHtmlFragment(nvcQueryString["type"]);
						sPath = "//treenode[@value='";
					}
					else if ((sType = FromListTypeOrWfType(sOriginalRequestPath, nvcQueryString)) != null)
					{
						sPath = "//treenode[@value='";
					}
					else
					{
						// No type in the query, so the page file name is taken from the raw URL.
						// A query string with an item key is left off, for example "Book.aspx?ITEM_KEY=1"
						// gives "Book.aspx"; any other query string stays attached, for example "Users.aspx?x=1".
						// SelectSingleNode falls back to comparing the part before '?'.
						string sPagePath = indexOfQMark >= 0 && nvcQueryString["ITEM_KEY"] != null ? sOriginalRequestPath.Substring(0, indexOfQMark) : sOriginalRequestPath;
						sType = sPagePath.Substring(sPagePath.LastIndexOf("/") + 1);
						if (String.IsNullOrEmpty(sType))
						{
							sType = "Default.aspx";
						}
						sPath = "//treenode[@navigateurl='";
					}

					// The type is placed inside an XPath string literal, so it must not contain quotes
					sType = sType.Replace("'", string.Empty);

					// Find the item key
					if (nvcQueryString["ITEM_KEY"] != null)
					{
						sKey = Sanitizer.GetSafeHtmlFragment(nvcQueryString["ITEM_KEY"]);
					}

					// Administratorlevel can only see Itemprofile.aspx but not type=DEFAULT
					if (sType.Length > 0 && (sType.IndexOf("ITEMPROFILES") > -1) && String.Compare(DornenoProfile.GetDefaultProfileByType(DornenoProfile.GetItemProfileType(sKey, app)), sKey, true) == 0)
					{
						sType = "ITEMPROFILES|DEFAULT";
					}


					// Base the Xpath query on the type query string
					// Match the treenode xml to catch the rightscheck key
					if (String.Compare(sType.ToUpper(), "NOACCESS.ASPX", true) != 0 && String.Compare(sType.ToUpper(), "DEFAULT.ASPX", true) != 0)
					{
						switch (sType.ToUpper())
						{
							#region Users
							case "USERS":
								sPath += "_USERSROOT";
								break;

							case "USERS.ASPX":
								sPath += "Users.aspx";
								break;
							#endregion

							#region User Profiles
							case "USERPROFILES":
								sPath += "_USERPROFILES";
								break;

							case "USERPROFILES.ASPX":
								sPath += "Userprofiles.aspx";
								break;
							#endregion

							#region Administrator Levels
							case "ADMINISTRATORLEVELS":
								sPath += "_ADMINLEVELS";
								break;

							case "ADMINISTRATORLEVELS.ASPX":
								sPath += "Administratorlevels.aspx";
								break;
							#endregion

							#region Books
							case "BOOK|ADDRESS":
								sPath += "BOOKS|ADDRESS";
								break;

							case "BOOK|CONTACT":
								sPath += "BOOKS|CONTACT";
								break;

							case "BOOK|DOCUMENT":
								sPath += "BOOKS|DOCUMENT";
								break;

							case "BOOK|FOLDER":
								sPath += "BOOKS|FOLDER";
								break;

							case "BOOK|DSPITEM":
								sPath += "BOOKS|DSPITEM";
								break;

							case "BOOK|LBCATALOG":
								sPath += "BOOKS|LBCATALOG";
								break;

							case "BOOK.ASPX":
								oPageTypeContainer = PageType.BOOK;
								break;
							#endregion

							#region Item Profiles
							case "ITEMPROFILES|DEFAULT":
								sPath += "_DEFPROFILES";
								break;

							case "ITEMPROFILES|ADDRESS":
								sPath += "ADDRESSPROFILE";
								break;

							case "ITEMPROFILES|CONTACT":
								sPath += "CONTACTPROFILE";
								break;

							case "ITEMPROFILES|DOCUMENT":
								sPath += "DOCUMENTPROFILE";
								break;

							case "ITEMPROFILES|FOLDER":
								sPath += "FOLDERPROFILE";
								break;

							case "ITEMPROFILES|DSPITEM":
								sPath += "DSPITEMPROFILE";
								break;

							case "ITEMPROFILES|LBCATALOG":
								sPath += "LBCATALOGPROFILE";
								break;

							case "ITEMPROFILES|WORKFLOWLINKINSTANCE":
								sPath += "WORKFLOWPROFILE";
								break;

							case "ITEMPROFILES|ACTIVITY":
								sPath += "ACTIVITYPROFILE";
								break;

							case "ITEMPROFILE.ASPX":
								oPageTypeContainer = PageType.ITEMPROFILES;
								break;
							#endregion

							#region Formulas
							case "FORMULAS":
								sPath += "_FORMULAS";
								break;

							case "FORMULAS.ASPX":
								sPath += "Formulas.aspx";
								break;
							#endregion

							#region Catchwords
							case "CATCHWORD":
								sPath += "_CATCHWORD";
								break;

							case "CATCHWORD.ASPX":
								sPath += "Catchword.aspx";
								break;
							#endregion

							#region Templates
							case "TEMPLATES":
								sPath += "_TEMPLATES";
								break;

							case "TEMPLATES.ASPX":
								sPath += "Templates.aspx";
								break;
							#endregion

							#region Template Blocks
							case "TEMPLATEBLOCKS":
								sPath += "_TEMPLATEBLOCK";
								break;

							case "TEMPLATEBLOCKS.ASPX":
								sPath += "Templateblocks.aspx";
								break;
							#endregion

							#region Tables
							case "TABLES":
								sPath += "TABLEMENU";
								break;

							case "TABLES.ASPX":
								sPath += "Tables.aspx";
								break;
							#endregion

							#region Excel Overviews
							case "EXCELOVERVIEWS":
								sPath += "_EXCELREPORTS";
								break;

							case "EXCELOVERVIEWS.ASPX":
								sPath += "Exceloverviews.aspx";
								break;
							#endregion

							#region Overviews
							case "OVERVIEWS":
								sPath += "_REPORTS";
								break;

							case "OVERVIEWS.ASPX":
								sPath += "Overviews.aspx";
								break;
							#endregion

							#region Workflows
							case "WORKFLOW|ADDRESS":
								sPath += "_ADDRESSWORKFLOWS";
								break;

							case "WORKFLOW|DOCUMENT":
								sPath += "_DOCWORKFLOWS";
								break;

							case "WORKFLOW|FOLDER":
								sPath += "_FOLDERWORKFLOWS";
								break;

							case "WORKFLOW.ASPX":
								oPageTypeContainer = PageType.WORKFLOW;
								break;
							#endregion
							#region User Roles
							case "USERROLES":
								sPath += "_USERROLES";
								break;

							case "USERROLES.ASPX":
								sPath += "Userroles.aspx";
								break;
							#endregion

							#region Mailboxes & Leeg Document
							case "EMAIL_.DORNENO":
								sPath += "DECOSMAILBOX";
								break;

							case "MAILBOXES":
								sPath += "MAILBOXES";
								break;

							case "MAILBOXES.ASPX":
								sPath += "Mailboxes.aspx";
								break;
							#endregion

							#region Clear Server Cache
							case "CLEARCACHE.ASPX":
								sPath += "ClearCache.aspx";
								break;
							#endregion

							#region Options
							case "OPTIONS.ASPX":
								sPath += "Options.aspx";
								break;
							#endregion

							#region Reindex
							case "REINDEX.ASPX":
								sPath += "Reindex.aspx";
								break;
							#endregion

							#region Restore
							case "RESTORE.ASPX":
								sPath += "Restore.aspx";
								break;
							#endregion

							#region AuditRecord
							case "AUDITRECORD.ASPX":
								sPath += "AuditRecord.aspx";
								break;
							#endregion

							#region SystemReport
							case "SYSTEMREPORT.ASPX":
								sPath += "SystemReport.aspx";
								break;
							#endregion

							#region Temp directories
							case "CLEANDIR.ASPX":
								sPath += "CleanDir.aspx";
								break;
							#endregion

							#region Upgrade database
							case "UPGRADEDATABASE.ASPX":
								sPath += "UpgradeDatabase.aspx";
								break;
							#endregion

							#region Merge Addresses
							case "MERGEADDRESSES.ASPX":
							case "MERGEADDRESS.ASPX":
								sPath += "MergeAddresses.aspx";
								break;
							#endregion

							#region Checklist
							case "CHECKLIST":
								sPath += "CHECKLIST";
								break;

							case "CHECKLIST.ASPX":
								sPath += "Checklist.aspx";
								break;
							#endregion

							#region Destruction Lists
							case "DISPOSALLIST|TEMPLATE":
							case "DISPOSALLIST|ACTIVE":
							case "DISPOSALLIST|DESTROYED":
								sPath += sType.ToUpper();
								break;

							case "DESTRUCTIONLIST.ASPX":
								oPageTypeContainer = PageType.DESTRUCTIONLIST;
								break;

							#endregion

							#region Event Subscription
							case "EVENTSUBSCRIPTION.ASPX":
								sPath += "EventSubscription.aspx";
								break;

							case "EVENTSUBSCRIPTION":
								sPath += "EVENTSUBSCRIPTION";
								break;
							#endregion

							#region System Configuration
							case "SYSTEMCONFIGURATION.ASPX":
								sPath += "SystemConfiguration.aspx";
								break;

							case "SYSTEMCONFIGURATION":
								sPath += "SYSTEMCONFIGURATION";
								break;
							#endregion

							#region Entity Definition
							case "ENTITYDEFINITION.ASPX":
								sPath += "EntityDefinition.aspx";
								break;

							case "ENTITYDEFINITION":
								sPath += "ENTITYDEFINITION";
								break;
							#endregion

							#region EDI Subscription
							case "EDISUBSCRIPTION.ASPX":
								sPath += "EDISubscription.aspx";
								break;

							case "EDISUBSCRIPTION":
								sPath += "EDISUBSCRIPTION";
								break;
							#endregion

							#region Events Restore
							case "EVENTSRESTORE.ASPX":
								sPath += "EventsRestore.aspx";
								break;

							case "EVENTSRESTORE":
								sPath += "EVENTSRESTORE";
								break;
							#endregion

							#region Background Status
							case "DECOSBACKGROUNDSTATUS.ASPX":
								sPath += "DornenoBackgroundStatus.aspx";
								break;

							case "DECOSBACKGROUNDSTATUS":
								sPath += "DECOSBACKGROUNDSTATUS";
								break;
							#endregion

							#region ConfigurationEditor
							case "CONFIGURATIONEDITOR.ASPX":
								sPath += "ConfigurationEditor.aspx";
								break;
							#endregion

							#region Validation Set
							case "VALIDATIONSETS":
								sPath += "VALIDATIONSETS";
								break;

							case "VALIDATIONSETS.ASPX":
								sPath += "ValidationSets.aspx";
								break;
							#endregion

							#region Custom Functions
							case "CUSTOMFUNCTIONS":
								sPath += "CUSTOMFUNCTIONS";
								break;

							case "CUSTOMFUNCTIONS.ASPX":
								sPath += "CustomFunctions.aspx";
								break;
							#endregion

							default:

								#region Parent
								if (sType.StartsWith("BOOK|") || sType.StartsWith("WORKFLOW|") || sType.StartsWith("ITEMPROFILES|"))
								{
									if (sType.StartsWith("WORKFLOW|"))
									{
										sType = sType.Replace("WORKFLOW|", string.Empty);
										sType = "_" + sType + "WORKFLOWS";
									}
									else if (sType.StartsWith("ITEMPROFILES|"))
									{
										sType = sType.Replace("ITEMPROFILES|", string.Empty);
										sType = sType + "PROFILE";
									}
									sPath += sType;
								}
								else
								{
									// Types that match no known case and no BOOK|, WORKFLOW| or
									// ITEMPROFILES| prefix skip the app tree lookup. Only a
									// navigateurl expression gets the type appended, so that the
									// second-chance lookup further down has something to match.
									bOverruleRightsCheck = true;
									if (sPath == "//treenode[@navigateurl='")
									{
										sPath += sType;
									}
								}
								#endregion

								break;
						}

						// iErrorCode only needed for abused URLs
						// Also, overrule is only needed for non existing nodes, so skip the rightscheck if found
						if (!bOverruleRightsCheck && oPageTypeContainer != PageType.NONE)
						{
							// Restoring dates is a special case.
							// E.g. itemprofile.aspx only contains the item key in the query string.
							// The xml does however not mention the type of key in the query string, so more work needs to be done.
							sPath += GetTypeFromItemKey(app, sKey, oPageTypeContainer, nvcQueryString);
						}

						if (!bOverruleRightsCheck)
						{
							CheckAllowedAppTreeNode(app, ref bMayViewURL, ref sParentKey, xdAppTree, ref sPath);
						}
					}
					else
					{
						//access to these nodes are always permitted!
						bMayViewURL = true;
					}

					// Additional checks : we have license and we are an admin, lets denie access if the parent key isn't allowed
					if (bMayViewURL | bOverruleRightsCheck)
					{
						// New check for visible nodes
						if (sKey != string.Empty)
							bMayViewURL = CanAddNode(app, sKey, sParentKey);
					}
					// Second chance for page URLs: when the value-based or CanAddNode check
					// denied, the navigateurl expression is looked up again.
					// CheckAllowedAppTreeNode may then grant access from the node's own rights
					// check key, which the item key check must still allow.
					if (!bMayViewURL && sPath.StartsWith("//treenode[@navigateurl='"))
					{
						CheckAllowedAppTreeNode(app, ref bMayViewURL, ref sParentKey, xdAppTree, ref sPath);
						if (bMayViewURL && sKey != string.Empty)
							bMayViewURL = CanAddNode(app, sKey, sParentKey);
					}
				}
				else
				{
					iErrorCode = (int)HttpStatusCode.NotFound;
					bMayViewURL = false;
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
				iErrorCode = (int)HttpStatusCode.NotFound;
				bMayViewURL = false;
			}

			// Any denial that is not already NotFound becomes Forbidden, so the caller logs it as
			// "restricted". A missing app tree or an exception yields NotFound and is logged as
			// "unknown".
			if (!bMayViewURL && iErrorCode != (int)HttpStatusCode.NotFound)
			{
				iErrorCode = (int)HttpStatusCode.Forbidden;
			}
			return bMayViewURL;
		}

		/// <summary>
		/// The "type" query value is ignored on ValidationSets.aspx requests. Those then fall
		/// through to FROMLISTTYPE or to the page name.
		/// </summary>
		private static bool QueryByType(string sOriginalRequestPath, NameValueCollection nvcQueryString)
		{
			// Default page validation sets don't always specify a target type, i.e. when viewing all available validation sets.
			// However, when a specific set is requested, the "TYPE" query variable will be provided.
			// Since the default page isn't administrator access restricted, the "TYPE" query string needs to be ignored
			// because otherwise access will be denied.
			return nvcQueryString["type"] != null && sOriginalRequestPath.IndexOf("/ValidationSets.aspx?", StringComparison.OrdinalIgnoreCase) < 0;
		}

		/// <summary>
		/// The expression is closed with "']" if it is still open, then resolved. A match sets
		/// bIsURLValid from the node's rights check key and its path under ADMINROOTNODE. It also
		/// stores that key in the in-memory cache as CURRENT_ADMINNODETYPE, replacing any earlier
		/// value. When nothing matches, both ref values are left unchanged.
		/// </summary>
		private static void CheckAllowedAppTreeNode(App app, ref bool bIsURLValid, ref string sParentKey, XmlDocument xdAppTree, ref string sXPathExpr)
		{
			try
			{
				if (!sXPathExpr.EndsWith("']"))
				{
					sXPathExpr = sXPathExpr + "']";
				}

				XmlNode xnSelectedNode = SelectSingleNode(xdAppTree, sXPathExpr);
				if (xnSelectedNode != null)
				{
					TreeNodeItem oTreeNodeItem = default(TreeNodeItem);
					oTreeNodeItem.ParseFromXmlNode(xnSelectedNode, app.User.Language);

					sParentKey = DornenoAdminGlobal.GetPathFromAppMenu(xnSelectedNode.ParentNode, "|ADMINROOTNODE|");
					bIsURLValid = CanAddNode(app, oTreeNodeItem.RightsCheckKey, sParentKey);
					if (app.Cache.InMemoryCache.Contains("CURRENT_ADMINNODETYPE"))
					{
						app.Cache.InMemoryCache.Remove("CURRENT_ADMINNODETYPE");
					}
					app.Cache.InMemoryCache.Add("CURRENT_ADMINNODETYPE", oTreeNodeItem.RightsCheckKey);
				}
			}
			catch (Exception exc)
			{
				Trace.Write(exc);
			}
		}

		/// <summary>
		/// First tries the XPath as given, which is case-sensitive. For navigateurl or value
		/// expressions it then scans every treenode and compares without regard to case. It accepts
		/// a full match or a match on the part before '?'. The first node in document order wins.
		/// For example "Users.aspx?id=3" matches a node "Users.aspx".
		/// </summary>
		public static XmlNode SelectSingleNode(XmlDocument xdAppTree, string sXPathExpr)
		{
			XmlNode xNode = xdAppTree.DocumentElement.SelectSingleNode(sXPathExpr);
			if(xNode != null)
			{
				return xNode;
			}

			string[] saAttributes = new string[] { "navigateurl", "value" };
			foreach (string sAttribute in saAttributes)
			{
				string sXPathPrefix = "//treenode[@" + sAttribute + "='";
				string sXPathPostfix = "']";

				if (sXPathExpr.StartsWith(sXPathPrefix, StringComparison.OrdinalIgnoreCase) && sXPathExpr.EndsWith(sXPathPostfix))
				{
					string sAttributeValue = sXPathExpr.Substring(sXPathPrefix.Length, sXPathExpr.Length - sXPathPrefix.Length - sXPathPostfix.Length);
					string sBasePath = sAttributeValue.Split('?')[0];

					XmlNodeList xnList = xdAppTree.DocumentElement.SelectNodes("//treenode");
					foreach (XmlNode xNode1 in xnList)
					{
						XmlAttribute attr = xNode1.Attributes[sAttribute];
						if (attr == null) continue;
						string sAttributeNodeValue = attr.Value;

						if (string.Equals(sAttributeNodeValue, sAttributeValue, StringComparison.OrdinalIgnoreCase))
						{
							return xNode1;
						}
						if(string.Equals(sAttributeNodeValue.Split('?')[0], sBasePath, StringComparison.OrdinalIgnoreCase))
						{
							return xNode1;
						}
					}

					return null;
				}
			}

			return null;
		}

		/// <summary>
		/// Based on the query string, returns the FROMLISTTYPE value provided,
		/// or builds a FROMLISTTYPE value based on the WFTYPE value in case the current web page is workflow.aspx.
		/// In case no value found it returns null.
		/// </summary>
		/// <param name="sOriginalRequestPath">The original request path.</param>
		/// <param name="nvcQueryString">The query string parameters collection.</param>
		/// <returns>The value of the FROMLISTTYPE or built-up value based on other available values.</returns>
		public static string FromListTypeOrWfType(string sOriginalRequestPath, NameValueCollection nvcQueryString)
		{
			// FROMLISTTYPE takes precedence over WFTYPE. WFTYPE is only read on workflow.aspx,
			// where "DOCUMENT" becomes "WORKFLOW|DOCUMENT".
			string type = nvcQueryString["FROMLISTTYPE"];
			if (type == null && CommonWeb.GetWebPageName(sOriginalRequestPath) == "workflow.aspx")
			{
				type = nvcQueryString["WFTYPE"];
				if (type != null)
				{
					type = string.Concat("WORKFLOW|", type);
				}
			}
			if (type != null)
			{
				type = Sanitizer.GetSafeHtmlFragment(type);
			}
			return type;
		}

		/// <summary>
		/// Returns an empty string when nothing can be derived or on an exception. The caller then
		/// appends nothing to the XPath value.
		/// </summary>
		private static string GetTypeFromItemKey(App app, string sItemKey, PageType oPageTypeContainer, NameValueCollection nvcQueryString)
		{
			string sType = string.Empty;
			string sProfTypeParam = string.Empty;

			string sReturn = string.Empty;

			try
			{
				if (sItemKey != string.Empty)
				{
					if (oPageTypeContainer == PageType.ITEMPROFILES)
					{
						sProfTypeParam = DornenoProfile.GetItemProfileType(sItemKey, app);
						if (String.Compare(DornenoProfile.GetDefaultProfileByType(sProfTypeParam), sItemKey, true) == 0)
						{
							sProfTypeParam = "DEFAULT";
						}
					}
					else
					{
						sType = app.Item.GetItemType(sItemKey);
					}

					if (sType.Length > 0 || oPageTypeContainer == PageType.ITEMPROFILES)
					{
						if (String.Compare(sType, "CONTAINER", true) == 0)
						{
							sProfTypeParam = app.Item.GetItemType2(sItemKey);
						}
						else if (String.Compare(sType, "DESTRUCTIONLIST", true) == 0 && oPageTypeContainer == PageType.DESTRUCTIONLIST)
						{
							sReturn = Sanitizer.GetSafeHtmlFragment(nvcQueryString["DlType"]);
							if (!String.IsNullOrEmpty(sReturn))
							{
								// A destruction list uses the DlType query value rather than a
								// profile type, for example "DestructionList.aspx?DlType=ACTIVE".
								// Quotes are removed because the value goes into the XPath
								// literal.
								sReturn = "DestructionList.aspx?DlType=" + sReturn.Replace("'", string.Empty);
							}
						}
						else if (String.Compare(sType, "WORKFLOW", true) == 0 && oPageTypeContainer != PageType.ITEMPROFILES)
						{
							sProfTypeParam = app.Item.GetItemParent(sItemKey);
							// This assumes the parent key contains "WORKFLOW". Without it, IndexOf
							// returns -1 and Substring throws, and the catch then yields an empty
							// result.
							sProfTypeParam = sProfTypeParam.Substring(0, sProfTypeParam.IndexOf("WORKFLOW"));
						}

						if (sProfTypeParam.Length > 0)
						{
							switch (oPageTypeContainer)
							{
								case PageType.BOOK:
									sReturn = "Book.aspx?proftype=";
									break;

								case PageType.ITEMPROFILES:
									sReturn = "itemprofile.aspx?proftype=";
									break;

								case PageType.WORKFLOW:
									sReturn = "workflow.aspx?Wftype=";
									break;
							}

							if (sReturn.Length > 0)
							{
								sReturn += sProfTypeParam;
							}
						}
					}
				}
				else
				{
					// Without an item key, the page's overview node is used instead of a specific
					// profile type.
					switch (oPageTypeContainer)
					{
						case PageType.BOOK:
							sReturn = "ONDERHOUDMENU";
							break;

						case PageType.ITEMPROFILES:
							sReturn = "_ITEMPROFILES";
							break;

						case PageType.WORKFLOW:
							sReturn = "_WORKFLOWS";
							break;
					}
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc);
			}

			return sReturn;
		}
		#endregion
	}
}
