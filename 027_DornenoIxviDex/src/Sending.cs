using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using AngleSharp;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoNetwork;
using Dorneno.DornenoNetwork.Mime;
using Attachment = Dorneno.DornenoNetwork.Mime.Attachment;
using Newtonsoft.Json;
using PreMailer.Net;

namespace Dorneno.IxviDex {

    public class Sending : IDisposable {
        private Dorneno.DornenoApp.App m_App;                               // Pointer to our parent
        private FileSystemWatcher m_Watch;                              // File watcher
        public bool SendHTMLAttachmentAsBody = false;
        private bool m_bHTMLOverview = false;
        private string OutBoxPath {
            get {
                // The outbox path is reread from configuration when it is unset or no longer lies
                // under DocRoot, and the old watcher is then disposed. The watcher is not
                // recreated here; InitializeFileSystemWatcher does that.
                if (m_sOutBoxPath.Length == 0 || !m_sOutBoxPath.StartsWith(m_App.Config.DocRoot)) {
                    m_sOutBoxPath = m_App.Config.OutboxDirectory;
                    ResetFileSystemWatcher();
                }
                return m_sOutBoxPath;
            }
        }
        // The "custom stationary" path is: 
        // email\stationary\<from_email> (for the 'from' reply to field)
        // email\stationary\default (for the DEFAULT email)
        // That directory contains a file called stationary.html that contains all the concerning stuff.
        private string m_sOutBoxPath = string.Empty;
        private void ResetFileSystemWatcher() {
            if (m_Watch != null) {
                try {
                    m_Watch.Dispose();
                } catch(Exception ex2) {
                    Trace.Write(ex2);
                }
                m_Watch = null;
            }
        }

        private ConcurrentDictionary<string, Int32>     m_dicCurrentlyProcessedFiles;
        private DataTable                               m_dtEmails;                 //complete list of all available emails (to prevent subsequent calls to the database)

        public Sending(Dorneno.DornenoApp.App app) {
            if (!ConfigDornenoOnline.IsDornenoOnlineServer) {
                Trace.WriteLine("New sending object created");
            }
            m_App = app;
            Dorneno.DornenoNetwork.Core.DebugSocket = m_App.Config.IsProfiling;

            m_dicCurrentlyProcessedFiles = new ConcurrentDictionary<string, Int32>();

            // Blocks the constructor until the database is reachable and the watcher is running,
            // retrying every 13 seconds without limit, unless the app was started only for DBU
            // work.
            bool bKeepGoing = true;
            int iCounter = 0;
            while (bKeepGoing) {
                iCounter++;
                if ((app.DataConn.ValidConnection() && InitializeFileSystemWatcher())
                    || App.InitializationFlags == App.InitFlags.DBU) {
                    // We are up and running, or there is no connection made and we are just going to do DBU work
                    bKeepGoing = false;
                } else {
                    // We are not able to yet initialize our file system watcher 
                    int iTimeOutSeconds = 13;
                    Trace.WriteLine(string.Format("InitializeFileSystemWatcher failed, we'll try again in {0} seconds, count {1}", iTimeOutSeconds, iCounter), "WARNING");
                    for (int i = 0; i < iTimeOutSeconds; i++) {
                        System.Threading.Thread.Sleep(1000); // every second
                    }
                }
            }
        }

        public bool InitializeFileSystemWatcher() {
            // On an online server no watcher is ever created, and that counts as successful
            // initialization.
            bool bInitialized = ConfigDornenoOnline.IsDornenoOnlineServer;
            try {
                if (Directory.Exists(OutBoxPath) && m_Watch == null && !ConfigDornenoOnline.IsDornenoOnlineServer) {
                    // Created and Changed share one handler, because a file is often reported as
                    // created while still empty and only becomes processable when a later change
                    // arrives.
                    m_Watch = new FileSystemWatcher(OutBoxPath, "*.txt");
                    m_Watch.Created += new FileSystemEventHandler(m_Watch_Created);
                    m_Watch.Changed += new FileSystemEventHandler(m_Watch_Created);
                    m_Watch.EnableRaisingEvents = true;
                    Trace.WriteLine("FileSystemWatcher initialized...");
                    bInitialized = true;
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
            }

            return bInitialized;
        }

        public void EnableOrDisableFileSystemWatcher(bool bEnable) {
            try {
                if (m_Watch != null) {
                    Console.WriteLine($"{(bEnable ? "Enabling" : "Disabling")} FileSystemWatcher");
                    m_Watch.EnableRaisingEvents = bEnable;
                } else {
                    Console.WriteLine("FileSystemWatcher can not be enabled or disabled, as it is not initialized");
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
            }
        }

        public void SendEmail() {
            // Dit method zou de timed method van onze service zijn wanneer
            // deze class ook de Watched kant zou demonstreren.
            SendTextFiles();
        }

        /// <summary>
        /// Picks the stationary in order of rising priority: the default file if allowed, then the
        /// sender-specific file, then the notifications folder. The last found wins. Note that the
        /// notification result is a directory, not a stationary.html file. An empty result means
        /// none was found.
        /// </summary>
        private string FindStationary(string sFromEmail, bool bAllowDefault, bool bUseNotificationStationary = false) {
            string sStationaryFullFileName = string.Empty;
            try {
                string sRelativeStationaryPath = "email\\stationary";
                string sAbsoluteStationaryPath = DornenoGlobal.AssemblePath(m_App.Config.DocRoot, sRelativeStationaryPath);

                if (DornenoFSO.DirectoryExists(sAbsoluteStationaryPath)) {
                    //If desired, try to get "the DEFAULT stationary" (common to all outgoing mails) first (as a fallback) 
                    if (bAllowDefault) {
                        string sDefaultDir = DornenoGlobal.AssemblePath(sAbsoluteStationaryPath, "default\\stationary.html");
                        if (DornenoFSO.FileExists(sDefaultDir)) {
                            sStationaryFullFileName = sDefaultDir;
                        }
                    }

                    //Overrule the DEFAULT stationary, in case a specific one (matching the senders' email adress) is found.
                    string sEmailSpecificDir = DornenoGlobal.AssemblePath(sAbsoluteStationaryPath, sFromEmail + "\\stationary.html");
                    if (DornenoFSO.FileExists(sEmailSpecificDir)) {
                        sStationaryFullFileName = sEmailSpecificDir;
                    }

                    //email\stationary\notifications = new location
                    if (bUseNotificationStationary) {
                        string sNotificationStationary = DornenoGlobal.AssemblePath(sAbsoluteStationaryPath, "Notifications");
                        if (DornenoFSO.DirectoryExists(sNotificationStationary)) {
                            sStationaryFullFileName = sNotificationStationary;
                        }
                    }

                }
            } catch (Exception ex) {
                Trace.Write(ex);
            }
            return sStationaryFullFileName;
        }

        private void SendTextFiles() {
            //Get all outbox items : look for matching email address to initialize smtp server...
            //Sent out mail top > bottom...
            //Status of the sent mail is populated in the dni_salog
            string sOutBoxPath = OutBoxPath;

            // No mail is sent while the database connection is known to be down, because saving
            // sent mails depends on it.
            if (m_App.DataConn.ConnectionProblem) {
                Trace.WriteLine("Database connection problem detected in IxviDexSending.SendTextFiles (1)");
                return;
            }
            if (DornenoFSO.DirectoryExists(sOutBoxPath)) {

                // Only files that GetEmailFiles returns for the current time are sent, in the
                // order it returns them.
                string[] aFiles = DornenoFSO.GetEmailFiles(sOutBoxPath, "mail*.txt", DateTime.Now);

                for (int iIdx = 0; iIdx < aFiles.Length; iIdx++) {
                    try {
                        string sThisFile = aFiles[iIdx];
                        if (ProcessTextFile(sThisFile)) {

                            // Check database connection status after e-mail has been processed.
                            // This is necessary because "data.CreateITEM" will not report an error then if the database is not
                            // running, even if attachments are added with "data.CreateAttachment" later, in this very same processing round.
                            // As the biggest parts of processing an e-mail are taken up by file and database actions, there is a huge chance that this just happened.
                            // (As the "data.CheckConnection" call is probably "heavier" than the ConnectionProblem flag check, we use both ways here)
                            if (m_App.DataConn.ConnectionProblem) {
                                Trace.WriteLine("Database connection problem detected in IxviDexSending.SendTextFiles (2)");
                                // The remaining files stay in the outbox for the next run.
                                break;
                            }
                        }
                    } catch (Exception ex) {
                        Trace.WriteLine("Error on send text file : ", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// DoImages
        /// </summary>
        /// <param name="sImagePath">path to stationary images</param>
        /// <param name="xnNode">Current node</param>
        private void DoImages(ref OutgoingMessage o, string sImagePath, XmlNode xnNode) {
            DoImages(ref o, sImagePath, xnNode, true);
        }

        /// <summary>
        /// DoImages: Create dni_attachment records for images inside the body that are not inside a 'A' tag.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="sImagePath"></param>
        /// <param name="xnNode"></param>
        /// <param name="bAddImages">If false, related message alreay is part of outgoing mail</param>
        private void DoImages(ref OutgoingMessage o, string sImagePath, XmlNode xnNode, bool bAddImages) {
            try {
                if (xnNode == null) {
                    return;
                }

                // Embed all images 
                XmlNodeList xnImagesList = xnNode.SelectNodes("img");
                Attachment oAttachment = null;

                if (xnImagesList != null) {
                    foreach (XmlNode xnImage in xnImagesList) {
                        if (xnImage.Attributes != null) {
                            XmlNode xnAttr = xnImage.Attributes.GetNamedItem("src");
                            if (xnAttr != null) {
                                try {
                                    // Any image has a src property.  Only images of the JOIN user wrapper have a class="userwrapperuser" property
                                    XmlNode xnClass = xnImage.Attributes.GetNamedItem("class");
                                    // Images of the JOIN user wrapper are taken from the userphoto
                                    // folder under DocRoot; if the photo is absent, nophoto.png
                                    // from the stationary folder is used instead. This is skipped
                                    // when images are not being added.
                                    if (xnClass != null && xnClass.Value.Contains("userwrapperuser") && bAddImages) {
                                        string sUserPhotoPath = Path.Combine(m_App.Config.DocRoot, "userphoto");
                                        if (!DornenoFSO.FileExists(DornenoGlobal.AssemblePath(sUserPhotoPath, xnAttr.Value))) {
                                            xnAttr.Value = "cid:" + AddRelatedAttachments(ref o, "nophoto.png", sImagePath, false);
                                        } else {
                                            xnAttr.Value = "cid:" + AddRelatedAttachments(ref o, xnAttr.Value, sUserPhotoPath, false);
                                        }
                                    }
                                } catch (Exception ex) {
                                    Trace.Write(ex);
                                }

                                // An image already rewritten to "cid:" above, or in the source, is
                                // left alone. Otherwise it is either attached or, when bAddImages
                                // is false, matched by file name, ignoring case, to a stationary
                                // attachment that is already present. An image with no match keeps
                                // its original src.
                                if (!xnAttr.Value.StartsWith("cid:")) {
                                    if (bAddImages) {
                                        xnAttr.Value = "cid:" + AddRelatedAttachments(ref o, xnAttr.Value, sImagePath, false);
                                    } else {
                                        // CID is already set
                                        oAttachment = null;
                                        foreach (Attachment oTempAttachment in o.StationaryAttachments) {
                                            if (String.Compare(oTempAttachment.FileName, Path.GetFileName(xnAttr.Value), true) == 0) {
                                                oAttachment = oTempAttachment;
                                                break;
                                            }
                                        }
                                        if (oAttachment != null) {
                                            xnAttr.Value = "cid:" + oAttachment.CID;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Embed all text backgrounds
                foreach (XmlNode xnChildNode in xnNode.ChildNodes) {
                    if (xnChildNode.Name.ToUpper() != "IMG") {
                        if (xnChildNode.Attributes != null) {
                            XmlNode xnBackgroundAttr = xnChildNode.Attributes.GetNamedItem("background");
                            if (xnBackgroundAttr != null) {
                                if (!xnBackgroundAttr.Value.StartsWith("cid:")) {
                                    xnBackgroundAttr.Value = "cid:" + AddRelatedAttachments(ref o, xnBackgroundAttr.Value, sImagePath, false);
                                }
                            }
                        }
                        DoImages(ref o, sImagePath, xnChildNode, bAddImages);
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Depth-first search that applies the XPath relative to each node in turn, because a
        /// relative path only matches direct children.
        /// </summary>
        private XmlNode FindNode(XmlNode xnNode, string sXPath) {
            XmlNode xnFound = xnNode.SelectSingleNode(sXPath);
            if (xnFound != null) {
                return xnFound;
            }
            foreach (XmlNode xnNestedNode in xnNode.ChildNodes) {
                xnFound = FindNode(xnNestedNode, sXPath);
                if (xnFound != null) {
                    return xnFound;
                }
            }
            return null;
        }

        /// <summary>
        /// FillTextMessage.
        /// </summary>
        /// <param name="sTextMessage"></param>
        /// <param name="stationary"></param>
        private void FillTextMessage(ref OutgoingMessage o, string sTextMessage, string sStationary) {
            try {
                XmlDocument xdDoc = new XmlDocument();
                xdDoc.Load(sStationary);
                DoImages(ref o, Path.GetDirectoryName(sStationary), xdDoc.DocumentElement);
                XmlNode xnMail = FindNode(xdDoc.DocumentElement, "div[@id='mail']");
                if (xnMail != null) {
                    // The marker is a fresh UID between '#' signs, so it cannot clash with
                    // template text.
                    string sMailId = "#" + DornenoGlobal.DornenoGetUID() + "#";
                    xnMail.InnerXml += sMailId;
                    string outstr = xdDoc.OuterXml;

                    // Contains actual message body
                    string sHtmlBodyNode = string.Empty;

                    // In case of a HTML overview, we can not allow the customer's stationary's body tag!
                    string sRelevantStyleNode = string.Empty;

                    // If actual body was specified, get body and style node
                    if (o.Html != null && o.Html.Length > 0) {
                        string sHtml = o.Html.ToLower();

                        // For HTML overviews the message's first style block is carried over into
                        // the template head, while its body tag is dropped.
                        if (m_bHTMLOverview) {
                            // Get the Headers style node
                            int iStyleNodeStart = sHtml.IndexOf("<style");
                            int iStyleNodeEnd = sHtml.IndexOf("</style>", iStyleNodeStart + 1);
                            if ((iStyleNodeStart >= 0) && (iStyleNodeEnd > iStyleNodeStart)) {
                                sRelevantStyleNode = o.Html.Substring(iStyleNodeStart, iStyleNodeEnd - iStyleNodeStart + "</style>".Length);
                            }
                        }

                        //Set body tags indexes
                        int iSearchedIndex = sHtml.IndexOf("<body");

                        // Find the body begin tag
                        if (iSearchedIndex >= 0) {
                            // The body content starts after the '>' that closes the opening tag,
                            // so attributes on the body element are skipped.
                            iSearchedIndex = sHtml.IndexOf('>', iSearchedIndex);
                        }

                        // Find the body end tag
                        if (iSearchedIndex > 0) {
                            iSearchedIndex++;

                            //*** 7.1.971.Build where IndexOf("body") result was -1 because we searched for 
                            //*** "body" and not for "<body", "body" occure twice in our AggregatedHtmlReport.html template"
                            int iTempIndex = sHtml.IndexOf("</body>", iSearchedIndex);
                            if (iTempIndex > iSearchedIndex) {
                                sHtmlBodyNode = o.Html.Substring(iSearchedIndex, iTempIndex - iSearchedIndex);
                            } else {
                                Trace.WriteLine("Did not find </body> tag in o.Html");
                            }
                        } else {
                            //Body tag not found
                            sHtmlBodyNode = o.Html;
                        }

                        // Default font may not be embedded in body node !!!
                        //because the user must be able to change then entire body with the default style from within the outlook style editor...
                        string sDefaultStyleNode = DornenoGlobal.DefaultMemoFontStyle("Arial", 10);
                        // The editor's default font style is removed so that the template's or the
                        // reader's style applies.
                        sHtmlBodyNode = sHtmlBodyNode.Replace(sDefaultStyleNode, string.Empty);
                    }
                    if (sHtmlBodyNode.Length == 0) {
                        // With no HTML body, the text is encoded and line breaks become
                        // "&nbsp;<br>"; the "&nbsp;" keeps empty lines from collapsing.
                        sHtmlBodyNode = DornenoGlobal.FixTextLinks(DornenoGlobal.HtmlEncode(sTextMessage).Replace("\r\n", "&nbsp;<br>"));
                    }
                    o.Html = outstr.Replace("</head>", sRelevantStyleNode + "</head>").Replace(sMailId, sHtmlBodyNode);
                    return;
                }
            } catch (Exception ex) {
                Trace.Write(ex);
            }
            sTextMessage = DornenoGlobal.HtmlEncode(sTextMessage).Replace("\r\n", "&nbsp;<br>");
            sTextMessage = DornenoGlobal.FixTextLinks(sTextMessage);
            o.Html = "<html><body style='font-family: Courier New; font-size: 10pt;'>" + sTextMessage + "</body></html>";
        }

        /// <summary>
        /// Inserts the plain text at the top of an HTML file's body, in a span styled like the
        /// editor's body control, and then applies the overview template.
        /// </summary>
        private void SetTextHtml(ref OutgoingMessage o, string sTextMessage, byte[] sHTMLFile) {
            try {
                // The HTML bytes are decoded as Windows-1252.
                string sHTMLBody = Encoding.GetEncoding(1252).GetString(sHTMLFile);
                int iExpr1 = sHTMLBody.IndexOf("QB1", StringComparison.InvariantCultureIgnoreCase);
                int iExpr2 = sHTMLBody.IndexOf("QH2", StringComparison.InvariantCultureIgnoreCase);
                var sBodyControlStyles = string.Empty;
                // The style is taken from the last "{...}" block between the "QB1" and "QH2"
                // markers, which are matched ignoring case; without that block it falls back to
                // Arial 10pt.
                if (iExpr1 != -1 && iExpr2 != -1 && iExpr2 > iExpr1) {
                    int iLength = iExpr2 - iExpr1;
                    string sQTagList = sHTMLBody.Substring(iExpr1, iLength);
                    iExpr1 = sQTagList.LastIndexOf("{") + 1;
                    iExpr2 = sQTagList.IndexOf("}");
                    if (iExpr1 != -1 && iExpr2 != -1 && iExpr2 > iExpr1) {
                        iLength = iExpr2 - iExpr1;
                        sBodyControlStyles = sQTagList.Substring(iExpr1, iLength);
                    }
                }
                int iStart = -1;
                int iEnd = -1;
                iStart = sHTMLBody.IndexOf("<BODY", StringComparison.InvariantCultureIgnoreCase);
                if (iStart != -1) {
                    if (sBodyControlStyles.Length == 0) {
                        sBodyControlStyles = "font-size: " + 10 + "pt; font-family: Arial";
                    }
                    iEnd = sHTMLBody.IndexOf(">", iStart + 1);
                    if (iEnd != -1) {
                        sHTMLBody = sHTMLBody.Substring(0, iEnd + 1) + $"<span style='{sBodyControlStyles}'>"
                            + DornenoGlobal.HtmlEncode(sTextMessage).Replace("\r\n", "&nbsp;<br>") + @"<br/></span>" + sHTMLBody.Substring(iEnd + 1);
                    }
                }
                SetHtmlOverviewStationary(ref o, sHTMLBody);
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// The template is only applied for HTML overviews, taken from the htmloverviews stationary
        /// folder; otherwise the HTML is used as it is.
        /// </summary>
        private void SetHtmlOverviewStationary(ref OutgoingMessage o, string sHTML) {
            o.Html = sHTML;
            string sTemplatePath = string.Empty;
            if (m_bHTMLOverview) {
                sTemplatePath = FindStationary(HTMLOVERVIEWSUBDIR, false, false);
            }
            if (sTemplatePath.Length > 0) {
                // Also embed the message text in the custom template where the 'message' DIV is reserved for.
                FillTextMessage(ref o, string.Empty, sTemplatePath);
            }
        }

        /// <summary>
        /// GetValidEMailAddess : Retrieves a list of valid email addresses.
        /// </summary>
        /// <param name="aEmailAddress">Semicolon separated list of email addresses or telephonenumbers.</param>
        /// <param name="sCase"></param>
        /// <returns></returns>
        private void GetValidEMailAddress(ref OutgoingMessage o, string[] aEmailAddress, string sCase) {
            try {
                bool bFound = false;
                string sAddress = string.Empty;
                string sAddr = string.Empty;
                string sListId;
                string[] sAddresses;
                string sListAddress = string.Empty;
                // The address table is loaded once and then cached. The watcher clears it on every
                // new file, so that changes to the list are picked up.
                if (m_dtEmails == null) {
                    m_dtEmails = m_App.Email.GetAllEmailAddresses();
                }

                for (int i = 0; i < aEmailAddress.Length; i++) {
                    sAddress = DornenoGlobal.ConvertNullAndTrim(aEmailAddress[i]);

                    if (sAddress != null && sAddress.Length > 0) {
                        bFound = false;
                        sListAddress = sAddress;

                        if (GetAndCheckValidEmailId(sAddress, ref sListAddress)) {
                            bFound = true;
                        } else {
                            sListAddress = string.Empty;

                            // Check for the e-mail address in the Email Addresses list 
                            for (int j = 0; j < m_dtEmails.Rows.Count; j++) {
                                if (String.Compare(DornenoGlobal.ConvertNullAndTrim(m_dtEmails.Rows[j]["TEXT1"]), sAddress, true) == 0) {
                                    sListId = DornenoGlobal.ConvertNullAndTrim(m_dtEmails.Rows[j]["ITEM_KEY"]);
                                    if (sListId.Length > 0) {
                                        // A key containing "SMTP:" is kept whole instead of being
                                        // split on ';'.
                                        if (sListId.IndexOf("SMTP:") > -1) {
                                            sAddresses = new string[] { sListId };
                                        } else {
                                            sAddresses = sListId.Split(';');
                                        }

                                        // Found the requested email address in the email addresses list 
                                        for (int k = 0; k < sAddresses.Length; k++) {
                                            sAddr = string.Empty;
                                            if (DornenoGlobal.ConvertNullAndTrim(sAddresses[k]).Length > 0) {
                                                if (GetAndCheckValidEmailId(DornenoGlobal.ConvertNullAndTrim(sAddresses[k]), ref sAddr)) {
                                                    // The actual SMTP address from the smtp mail server 
                                                    DornenoGlobal.AddStringToList(ref sListAddress, sAddr, ";");
                                                } else {
                                                    Trace.WriteLine("Error: Invalid e-mail [" + DornenoGlobal.ConvertNullAndTrim(sAddresses[k]) + "] address was used in addressing the mail <" + sAddress + ">");
                                                }
                                            }
                                        }
                                        // The first matching name ends the search, even if none of
                                        // its addresses were valid.
                                        bFound = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (bFound && sListAddress.Length > 0) {
                            string[] aTempAddr = null; ;
                            if (sListAddress.IndexOf(";") != -1) {
                                aTempAddr = sListAddress.Split(';');
                            } else {
                                aTempAddr = new string[] { sListAddress };
                            }
                            switch (sCase) {
                                case "TO":
                                    o.To.AddRange(aTempAddr);
                                    break;
                                case "CC":
                                    o.Cc.AddRange(aTempAddr);
                                    break;
                                case "BCC":
                                    o.Bcc.AddRange(aTempAddr);
                                    break;
                            }
                        } else {
                            if (!bFound) {
                                Trace.WriteLine("Error: Invalid e-mail address was used in addressing the mail <" + sAddress + ">");
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Returns true and sets sRet to the SMTP address when one can be extracted; telephone
        /// numbers and other non-addresses give false and leave sRet unchanged.
        /// </summary>
        private bool GetAndCheckValidEmailId(string sEmailAddr, ref string sRet) {
            string address = string.Empty;
            bool bRetVal = false;

            try {
                if (sEmailAddr.Length > 0) {
                    address = sEmailAddr;

                    // An own check is done here because smtp address can only start at the beginning of the text
                    // The function GetEmailIdFromSMTP is just checking the text as a whole.
                    if (!m_App.Email.GetEmailIdFromSMTP(sEmailAddr, ref address)) {
                        address = m_App.Email.GetSmtpFromEmailAddress(sEmailAddr);

                        // Check if it is a valid email address
                        if (Email.ValidEmailAddress(address)) {
                            sRet = address;
                            bRetVal = true;
                        } else {
                            // Value is maybe telephonenr or something like that
                            bRetVal = false;
                        }
                    } else {
                        sRet = address;
                        bRetVal = true;
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }

            return bRetVal;
        }

        /// <summary>
        /// Sends a single outbox file. It always returns false, so the connection check after each
        /// file in SendTextFiles never runs from this path.
        /// </summary>
        public bool ProcessTextFile(string sFile) {
            bool bProcessedByCurrentThread = false;

            try {
                // Data files share the "mail" prefix and would match the "mail*.txt" scan, so they
                // are excluded here by name.
                if (Path.GetFileName(sFile).ToLower().StartsWith("maildata")) {
                    // Ignore data files
                    return false;
                }
                if (!DornenoFSO.FileExists(sFile)) {
                    return false;
                }
                // A file that another process still has open, for example while it is being
                // written, is skipped; a later scan or Changed event retries it.
                if (!DornenoFSO.CanBeOpened(sFile, FileShare.ReadWrite)) {
                    return false;
                }

                //If no locks are present, the GetOrAdd callback will be executed. It won't get called if the Key is already present.
                var addedValue = m_dicCurrentlyProcessedFiles.GetOrAdd(sFile, key => {
                    bProcessedByCurrentThread = true;
                    return m_dicCurrentlyProcessedFiles.Count;
                });

                //What means there is no need for a "TryRemove" call if we do not want to start processing the file.
                if (!bProcessedByCurrentThread) {
                    Trace.WriteLine($"Skip {sFile} since it is already being processed");
                    return false;
                }

                string sLocalFile = sFile;
                string sLocalPath = m_App.Config.TempPath;
                string sErrors = string.Empty;

                m_App.Email.ProcessNotificationFile(sFile);
                OutgoingMessage o = GetOutgoingMessage(sFile);
                // A null result covers both a rejected or unreadable file and a header that does
                // not match the file name. In every case the file stays where it is.
                if (o == null) {
                    // Message may not be send yet. In that case message file should be left intact
                    return false;
                }

                // A mail without any valid recipient can never succeed, so it goes straight to the
                // failed folder instead of being retried on every scan.
                if (o.To.Count == 0 && o.Cc.Count == 0 && o.Bcc.Count == 0) {
                    // Mail does not contain recipients.  Move it to failed folder and don't bother trying to send
                    Trace.WriteLine("Mail contains no recipients.", "WARNING");
                    MoveFileToFailedFolder(ref sLocalFile, o);
                    return false;
                }

                // Check if it is scheduled resend or group action time
                if (o.ResendAfter > DateTime.Now || o.GroupSendAfter > DateTime.Now) {
                    Trace.WriteLine("File does not have to be sent yet");
                    return false;
                }

                // Delete temporary subdirectory if it is empty
                CleanTempSubdirectory(sLocalFile);

                Trace.WriteLine("File OK, sending ...");
                // A ".busy" file left behind by an earlier interrupted run would block the rename
                // below, so it is removed first.
                if (DornenoFSO.FileExists(sLocalFile + ".busy")) {
                    DornenoFSO.DeleteFile(sLocalFile + ".busy");
                }
                // Renaming to ".busy" before sending takes the file out of the "mail*.txt" pattern
                // and the "*.txt" watcher filter, so neither the timed scan nor the watcher picks
                // it up again while it is being sent. Any stale ".busy" file is deleted first so
                // that the move cannot fail on an existing target.
                DornenoFSO.MoveFile(sLocalFile, sLocalFile + ".busy");

                if (o.Send()) {
                    Trace.WriteLine("File sent, saving in Decos...");

                    // Save or delete outgoing mail
                    if (o.MessageDataFile.Length == 0) {
                        if (m_App.Email.SaveSentMail(o.FromEmail)) {
                            Trace.WriteLine("Saving mail...");
                            o.SaveInDorneno();
                        } else {
                            Trace.WriteLine("Mail does not need to be saved");
                        }
                    }

                    Trace.WriteLine("Deleting sent files...");
                    //Cleanup the .txt file(s) - this file has already been sent so we can remove it no problem
                    try {
                        // Deletion happens only after a successful send, so a failure in this
                        // block leaves a sent mail's leftovers behind instead of causing it to be
                        // sent again.
                        DornenoFSO.DeleteFile(sLocalFile + ".busy");

                        if (!string.IsNullOrEmpty(o.HtmlBodyPath) && DornenoFSO.FileExists(o.HtmlBodyPath)) {
                            DornenoFSO.DeleteFile(o.HtmlBodyPath);
                        }
                        if (!string.IsNullOrEmpty(o.MessageDataFile) && DornenoFSO.FileExists(o.MessageDataFile)) {
                            DornenoFSO.DeleteFile(o.MessageDataFile);
                        }
                        // Attachment files may exist both in the temp path and in the outbox; both
                        // copies are removed.
                        foreach (string sTempName in o.TempFiles) {
                            DornenoFSO.DeleteFile(DornenoGlobal.AssemblePath(sLocalPath, sTempName));
                            if (DornenoFSO.FileExists(DornenoGlobal.AssemblePath(OutBoxPath, sTempName))) {
                                DornenoFSO.DeleteFile(DornenoGlobal.AssemblePath(OutBoxPath, sTempName));
                            }
                        }
                    } catch (Exception ex) {
                        Trace.Write("Error while deleting files");
                        Trace.Write(ex);
                    }
                } else {
                    if (o.SMTPConnectionError) {
                        Trace.WriteLine("Connection to smtp server failed when attempting to send " + Path.GetFileName(sLocalFile));
                        // A connection failure is treated as temporary: the mail is rescheduled
                        // into a new outbox file, and the ".busy" original is deleted. TempFiles
                        // is cleared so that the attachments the rescheduled file still refers to
                        // survive the cleanup loop below.
                        if (InsertResendStamp(sLocalFile, sLocalFile)) {
                            DornenoFSO.DeleteFile(sLocalFile + ".busy");
                            o.TempFiles.Clear();
                        } else {
                            // The rewrite failed, so the ".busy" file is renamed to ".busy.failed"
                            // in place. The slot search in InsertResendStamp treats that name as
                            // occupied.
                            sLocalFile += ".busy";
                            // The second argument is evaluated after the first, so the file moves
                            // from "X.busy" to "X.busy.failed", and sLocalFile ends up holding the
                            // new name.
                            DornenoFSO.MoveFile(sLocalFile, sLocalFile += ".failed");
                        }
                    } else {
                        Trace.WriteLine("File sending failed, renaming to .failed");
                        // Any other send error is final. The mail file, its HTML body and its data
                        // file are moved to email\failed, and the collected error text is written
                        // into the moved mail file.
                        string sFileFailed = MoveFileToFailedFolder(ref sLocalFile, o);
                        AddErrorToString(ref sErrors, o.ErrorMessage);
                        WriteFailure(sFileFailed, sErrors);
                    }
                    // On failure only the temp-path copies are removed. Outbox copies are deleted
                    // only after a successful send.
                    foreach (string sTempName in o.TempFiles) {
                        if (DornenoFSO.FileExists(DornenoGlobal.AssemblePath(sLocalPath, sTempName))) {
                            DornenoFSO.DeleteFile(DornenoGlobal.AssemblePath(sLocalPath, sTempName));
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            } finally {
                //Only remove the key if it has been processed by "this" thread
                if (bProcessedByCurrentThread) {
                    // Only the owning thread may remove the key; a caller that was skipped must
                    // leave it alone, or it would release a file that another thread is still
                    // sending.
                    m_dicCurrentlyProcessedFiles.TryRemove(sFile, out var addedValue);
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the mail file, plus its HTML body and data file when present, to email\failed
        /// under DocRoot, creating that folder if needed. It returns the new path of the mail file
        /// and updates sLocalFile to the name that was actually moved.
        /// </summary>
        private string MoveFileToFailedFolder(ref string sLocalFile, OutgoingMessage o) {
            //When the sending fails, the file can still have the .busy extension. We need the original file name for the rename operation below.
            if (!DornenoFSO.FileExists(sLocalFile)) {
                sLocalFile += ".busy";
            }

            //Move to the Failed folder
            string sDocRoot = DornenoGlobal.AssemblePath(m_App.Config.DocRoot, "email");
            string sFailedFolder = DornenoGlobal.AssemblePath(sDocRoot, "failed");
            if (!DornenoFSO.DirectoryExists(sFailedFolder)) {
                DornenoFSO.CreateDirectory(sFailedFolder);
            }

            // A timestamp prefix keeps repeated failures of the same file name from colliding in
            // the failed folder.
            string sFileFailed = DornenoGlobal.AssemblePath(sFailedFolder, GetFreeFailedSlot(Path.GetFileName(sLocalFile) + ".failed"));
            DornenoFSO.MoveFile(sLocalFile, sFileFailed);

            //Move the failed files to the failed folder (we can for example try to manually extract this info for debugging purpose)
            if (!string.IsNullOrEmpty(o.HtmlBodyPath) && DornenoFSO.FileExists(o.HtmlBodyPath)) {
                string sFileFailedBodyHtml = DornenoGlobal.AssemblePath(sFailedFolder, GetFreeFailedSlot(Path.GetFileName(o.HtmlBodyPath) + ".failed"));
                DornenoFSO.MoveFile(o.HtmlBodyPath, sFileFailedBodyHtml);
            }

            if (!string.IsNullOrEmpty(o.MessageDataFile) && DornenoFSO.FileExists(o.MessageDataFile)) {
                string sFileFailedData = DornenoGlobal.AssemblePath(sFailedFolder, GetFreeFailedSlot(Path.GetFileName(o.MessageDataFile) + ".failed"));
                DornenoFSO.MoveFile(o.MessageDataFile, sFileFailedData);
            }

            return sFileFailed;
        }

        /// <summary>
        /// Removes the folder named after the mail file, if it exists and is empty; a folder with
        /// files is kept.
        /// </summary>
        private static void CleanTempSubdirectory(string sLocalFile) {
            try {
                string sTempDir = Path.Combine(Path.GetDirectoryName(sLocalFile), Path.GetFileNameWithoutExtension(sLocalFile));
                if (Directory.Exists(sTempDir) && Directory.GetFiles(sTempDir).Length == 0) {
                    Directory.Delete(sTempDir, true);
                }
            } catch (Exception ex) {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// GetOutgoingMessage.
        /// </summary>
        /// <param name="sLocalFile"></param>
        /// <returns></returns>
        internal OutgoingMessage GetOutgoingMessage(string sLocalFile) {
            if (!DornenoFSO.FileExists(sLocalFile)) {
                return null;
            }
            bool bSkip = false;
            bool bSendNotificationStationary = false;
            string sLocalPath = Path.GetDirectoryName(sLocalFile);
            string sErrorMessage = string.Empty;
            OutgoingMessage o = new OutgoingMessage(m_App);

            //* This means that by default a message is not sent after mail instigation...see recipients page "Wachten met versturen" Default = 10 Minutes of in minuten...
            o.GroupSendAfter = DateTime.MinValue;
            o.ResendAfter = DateTime.MinValue;

            // Important: create a read/write lock for the reading of email input file. 
            // Otherwise other process (DocCreatorDotNET.NET) might alter or write in the same folder! => FILE DOC MISSING!!!!!!!!!!!!!!!!!!!!!
            using (Stream inputstream = Dorneno.DornenoDoc.DornenoGlobal.FileSystem.File.Open(sLocalFile, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite)) {
                // Mail files are read as Windows-1252, the same code page InsertResendStamp uses
                // when it writes them.
                using (var sr = new StreamReader(inputstream, Encoding.GetEncoding(1252))) {
                    Trace.WriteLine("Processing text file " + sLocalFile);
                    bool bHTMLAsAttachment = false;
                    // This flag is per message but lives in a field, because FillTextMessage and
                    // SetHtmlOverviewStationary read it. It is reset for every file so that a
                    // previous mail's value does not leak into this one.
                    m_bHTMLOverview = false;
                    try {
                        bool bFirstLine = true;
                        string sHTMLBodyFile = string.Empty;
                        while (sr.Peek() != -1) {
                            string sLine = sr.ReadLine();
                            // The split stops at the first '=', so values such as subjects or
                            // addresses may themselves contain '='. A line without '=' gives a
                            // one-element array, so reading sTemp[1] throws and the catch below
                            // rejects the whole file.
                            string[] sTemp = sLine.Split(new char[] { '=' }, 2);
                            // The first line must be the "ixvidex" header. Any other file is
                            // rejected without reading the rest of it.
                            if (bFirstLine) {
                                bFirstLine = false;
                                if (sTemp[0].ToUpper() != "IXVIDEX") {
                                    bSkip = true;
                                    break;
                                }
                            }

                            // If profiling is enabled log what tags are being processed by this service... the senders code is just here and being developped.
                            // Only when profiling: by default this would log about a million lines.
                            if (m_App.Config.IsProfiling) {
                                Trace.WriteLine("Processing tag " + sTemp[0]);
                            }
                            switch (sTemp[0].ToUpper()) {
                                case "SENDSECURELY":
                                    bool bSecureEmail = Convert.ToBoolean(sTemp[1]);             //get the "sendsecurely" status flag sent by caller
                                    // A secure mail overrides the server, port, user and password
                                    // with the configured secure settings.
                                    if (bSecureEmail) {
                                        //overrule the settings in case of a "safe email"...
                                        o.m_sServer = m_App.Config.SecureServerName + ":" + m_App.Config.SecurePortNumber.ToString();
                                        o.m_sSmtpUser = m_App.Config.SecureUserName;
                                        o.m_sSmtpPassword = m_App.Config.SecurePassword;
                                        o.SecureEmail = true;
                                    }
                                    break;
                                case "HTMLBODY": {
                                        string sBodyFilePath = Path.Combine(sLocalPath, sTemp[1]);
                                        if (sBodyFilePath.Length == 0) {
                                            if (sTemp[1].Length > 0) {
                                                // Actual file name not empty but not returning a file =>  error !
                                                string sText = "HTML body file not found: " + sTemp[1];
                                                AddErrorToString(ref sErrorMessage, sText);
                                                Trace.WriteLine(sText);
                                                bSkip = true;
                                            } else {
                                                AddErrorToString(ref sErrorMessage, "");
                                            }
                                            bSkip = true;
                                            break;
                                        } else {
                                            // HTML body file exists
                                            string sExtension = Path.GetExtension(sBodyFilePath).ToUpper();
                                            if (sExtension.EndsWith(".HTM") || sExtension.EndsWith(".HTML")) {
                                                // Send HTML attachment as Html body text and attachments seperately (not as rel attachments)
                                                if (!SendHTMLAttachmentAsBody) {
                                                    // When HTML attachments are not turned into the
                                                    // body, the HTML file is sent as a normal attachment
                                                    // and added to TempFiles so that it is cleaned up
                                                    // after a successful send.
                                                    bSkip = !AddAttachment(ref o, sTemp[1], sLocalPath);
                                                    if (!bSkip) {
                                                        o.TempFiles.Add(sTemp[1]);
                                                    }
                                                } else {
                                                    sHTMLBodyFile = sBodyFilePath;
                                                    bHTMLAsAttachment = true;
                                                }
                                            } else {
                                                // A body file that is not .htm or .html is still
                                                // read as HTML and used as the message HTML.
                                                SetHtmlOverviewStationary(ref o, GetHTMLBody(sBodyFilePath, string.Empty, false));
                                            }
                                        }
                                        // Recorded so that the file is deleted after sending or
                                        // moved along with the mail on failure.
                                        o.HtmlBodyPath = sBodyFilePath;
                                        break;
                                    }
                                case "DATA":
                                    // Save files related to outgoing mail
                                    o.MessageDataFile = Path.Combine(sLocalPath, sTemp[1]);
                                    if (o.MessageDataFile.Length == 0) {
                                        AddErrorToString(ref sErrorMessage, "");
                                        bSkip = true;
                                        break;
                                    }
                                    break;
                                // The header value must match the file name without its extension,
                                // compared case-insensitively. This prevents a file copied or
                                // renamed in the outbox from being sent under a header that
                                // belongs to another slot.
                                case "IXVIDEX": {
                                        string sFilename = Path.GetFileNameWithoutExtension(sLocalFile).ToUpper().Replace(".TXT", "");
                                        string sParam = sTemp[1].ToUpper();
                                        bSkip = sParam != sFilename;
                                        break;
                                    }
                                case "TO": {
                                        string[] sEmails = sTemp[1].Split(';');
                                        GetValidEMailAddress(ref o, sEmails, sTemp[0].ToUpper());
                                        break;
                                    }
                                case "CC": {
                                        string[] sEmails = sTemp[1].Split(';');
                                        GetValidEMailAddress(ref o, sEmails, sTemp[0].ToUpper());
                                        break;
                                    }
                                case "BCC": {
                                        string[] sEmails = sTemp[1].Split(';');
                                        GetValidEMailAddress(ref o, sEmails, sTemp[0].ToUpper());
                                        break;
                                    }
                                case "FROM":
                                    if (sTemp[1].IndexOf("<") > -1) {
                                        // Something like a display name followed by <address>
                                        string[] sFrom;
                                        // The "<DECOSMAILBOX>" placeholder, spaces ignored, is
                                        // replaced by the configured mailbox sender in "Name
                                        // <address>" form.
                                        if (sTemp[1].ToUpper().Replace(" ", "") == "<DECOSMAILBOX>") {
                                            sFrom = m_App.Email.DornenoMailboxFrom().Split('<');
                                        } else {
                                            sFrom = sTemp[1].Split('<');
                                        }
                                        o.FromName = sFrom[0].Trim();

                                        // Remove extra quotes: store the from name without added quotes
                                        if (o.FromName.StartsWith("\"") && o.FromName.EndsWith("\"")) {
                                            o.FromName = o.FromName.Substring(1, o.FromName.Length - 2);
                                        }
                                        o.FromEmail = sFrom[1].Replace(">", "");
                                    } else {
                                        o.FromName = sTemp[1];
                                        o.FromEmail = sTemp[1];
                                    }
                                    break;
                                case "SUBJECT":
                                    o.Subject = sTemp[1];
                                    break;
                                case "REPLYTO":
                                    o.ReplyTo = sTemp[1];
                                    break;
                                case "ATTACHMENT":
                                    bSkip = !AddAttachment(ref o, sTemp[1], sLocalPath);
                                    if (bSkip) {
                                        break;
                                    }
                                    o.TempFiles.Add(sTemp[1]);
                                    break;
                                case "RELATTACHMENT":
                                    if (!SendHTMLAttachmentAsBody) {
                                        bSkip = !AddAttachment(ref o, sTemp[1], sLocalPath);
                                        if (bSkip) {
                                            break;
                                        }
                                        o.TempFiles.Add(sTemp[1]);
                                    } else {
                                        // With HTML-as-body on, related attachments become inline
                                        // images read from the outbox and are removed after a successful send.
                                        AddRelatedAttachments(ref o, sTemp[1], OutBoxPath, false);
                                        if (!sTemp[1].StartsWith("cid:")) {
                                            o.TempFiles.Add(sTemp[1].LastIndexOf('|') > 0 ? sTemp[1].Substring(0, sTemp[1].LastIndexOf('|')) : sTemp[1]);
                                        }
                                    }
                                    break;
                                case "GROUPSENDAFTER":
                                    o.GroupSendAfter = DornenoDate.StringToDate(sTemp[1]);
                                    break;
                                case "RESENDAFTER":
                                    o.ResendAfter = DornenoDate.StringToDate(sTemp[1]);
                                    break;
                                case "DOCKEY":
                                    o.ItemKey = sTemp[1];
                                    break;
                                case "HTMLOVERVIEW":
                                    m_bHTMLOverview = (sTemp[1].Trim() == "1");
                                    break;
                                case "SENDNOTIFICATIONSTATIONARY":
                                    bSendNotificationStationary = DornenoGlobal.ConvertNullToBool(sTemp[1]);
                                    break;
                                // "body" is always the last key. Everything after it, including
                                // lines that look like keys, is taken as message text.
                                case "BODY":
                                    // Gets the body and sets the stationary.
                                    string sBody = sr.ReadToEnd().Trim();
                                    o.Text = sBody;
                                    if (!bHTMLAsAttachment) {
                                        string sTextParam = sBody;
                                        // When an HTML body was already set by an earlier key,
                                        // that HTML is used as the text input instead of the plain
                                        // body.
                                        if (o.Html != null && o.Html.Length > 0) {
                                            sTextParam = o.Html;
                                        }
                                        bool bTreatedAsEditorCodes = false;
                                        // The attached HTML is turned into the body only for a
                                        // single attachment, when the option to send HTML
                                        // attachments as the body is on, and only for HTML
                                        // overviews.
                                        if ((o.Attachments.Count == 1) && SendHTMLAttachmentAsBody && m_bHTMLOverview) {
                                            // We have collected the attachments
                                            Attachment oAttachment = null;
                                            try {
                                                oAttachment = (Attachment)(o.Attachments[0]);
                                            } catch {
                                                //Do nothing, if an error occurred just leave oAttachment null to leave <bTreatedAsEditorCodes> to false.
                                            }
                                            // 4194304 bytes is 4 MB. Larger attachments are not
                                            // merged into the body; a localized notice is appended
                                            // to the plain text instead.
                                            bool bAttachmentIsNotTooBig = oAttachment.FileData.Length <= 4194304;
                                            if ((oAttachment != null)
                                                && (oAttachment.FileName.ToUpper().EndsWith(".HTML")
                                                    || oAttachment.FileName.ToUpper().EndsWith(".HTM"))
                                                && bAttachmentIsNotTooBig) {
                                                bTreatedAsEditorCodes = true;
                                                SetTextHtml(ref o, sTextParam, oAttachment.FileData);
                                            } else if (!bAttachmentIsNotTooBig) {
                                                if (!string.IsNullOrEmpty(sBody)) {
                                                    sBody += "\r\n\r\n";
                                                }
                                                sBody += m_App.LoadString("EMAIL_HTMLOVERVIEWTOOLONG");
                                            }
                                        }
                                        if (!bTreatedAsEditorCodes) {
                                            string sTemplatePath;
                                            //Use the default stationary for the aggregated page HTML overview...
                                            if (m_bHTMLOverview) {
                                                sTemplatePath = FindStationary(HTMLOVERVIEWSUBDIR, false, bSendNotificationStationary);
                                            } else {
                                                sTemplatePath = FindStationary(o.FromEmail, true, bSendNotificationStationary);
                                            }
                                            // A notification stationary path is a folder, not a
                                            // file, so instead of being wrapped in a template, the
                                            // message's own HTML has its images embedded from that
                                            // folder.
                                            if (bSendNotificationStationary && !string.IsNullOrEmpty(sTemplatePath)) {
                                                try {
                                                    XmlDocument xdDoc = new XmlDocument();
                                                    if (!string.IsNullOrEmpty(o.Html)) {
                                                        // XmlDocument does not know the HTML entity
                                                        // "&nbsp;", so it is rewritten as the numeric
                                                        // character reference "&#160;" before parsing.
                                                        xdDoc.LoadXml(o.Html.Replace("&nbsp;", "&#160;"));
                                                    } else if (o.Text.StartsWith("<")) {
                                                        xdDoc.LoadXml(o.Text);
                                                        o.Text = string.Empty;
                                                    }
                                                    DoImages(ref o, sTemplatePath, xdDoc.DocumentElement);
                                                    o.Html = xdDoc.OuterXml;
                                                } catch (Exception ex) {
                                                    Trace.WriteLine(ex);
                                                }
                                            } else if (sTemplatePath.Length > 0) {
                                                FillTextMessage(ref o, sBody, sTemplatePath);
                                            } else if (o.Html == null || o.Html.Length == 0) {
                                                sBody = DornenoGlobal.HtmlEncode(sBody).Replace("\r\n", "&nbsp;<br>");
                                                sBody = DornenoGlobal.FixTextLinks(sBody);
                                                o.Html = "<html>\r\n<body style='font-family: Courier New; font-size: 10pt;'>\r\n" + sBody + "\r\n</body>\r\n</html>";
                                            }
                                            // These two run on every body path except the
                                            // HTML-attachment one. Images are stripped first, then
                                            // editor CSS is inlined.
                                            RemoveMissingHtmlImages(o);
                                            AddHtmlEditorFontStyles(o);
                                        }
                                    }
                                    break;
                            }
                        }
                        // Create HTML overview or 'report' attachment for remaining attachments
                        if (bHTMLAsAttachment && sHTMLBodyFile.Length > 0) {
                            o.Text = DornenoGlobal.HTMLToText(o.Text, false);
                            string sHtml = GetHTMLBody(sHTMLBodyFile, DornenoGlobal.XmlEncode(o.Text), true);
                            if (sHtml.Length > 0) {
                                XmlDocument xdDoc = new XmlDocument();
                                try {
                                    xdDoc.LoadXml(sHtml);
                                    // Passing false reuses the CIDs of related attachments that
                                    // were already added, instead of attaching the images again.
                                    DoImages(ref o, OutBoxPath, xdDoc.DocumentElement, false);
                                    SetHtmlOverviewStationary(ref o, xdDoc.OuterXml);
                                } catch (Exception ex) {
                                    Trace.WriteLine(ex.Message);
                                }
                            }
                        }
                    } catch (Exception ex) {
                        Trace.WriteLine("Error while sending " + sLocalFile);
                        Trace.WriteLine(ex);
                        o.AddErrorMessage(ex.Message);
                        bSkip = true;
                    }
                }
            }
            // Every skip case returns null, and the caller then leaves the file in the outbox.
            if (bSkip) {
                return null;
            }
            return o;
        }

        private bool AddHtmlEditorFontStyles(OutgoingMessage o) {
            try {
                if (!string.IsNullOrEmpty(o.Html)) {
                    var css = Dorneno.DornenoApp.DornenoQuill.CoreCss(m_App)
                        + Dorneno.DornenoApp.DornenoQuill.FontsCss(m_App, DornenoQuill.FontsCssStyle.Css);

                    //Extra css added on decosnet old^^
                    css = AddParagraphCss(css);

                    // CSS is inserted just before the first closing style tag, so it lands inside
                    // an existing block and needs no tags of its own.
                    var fStyleNodeIdx = o.Html.IndexOf("</style>", StringComparison.OrdinalIgnoreCase);
                    var insertIdx = fStyleNodeIdx;
                    if (fStyleNodeIdx < 0) {
                        // Html contained no style nodes yet. Add style node to end of html-head node
                        css = $"<style>{css}</style>";
                        // Find head tag
                        var fHeadNodeIdx = o.Html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                        insertIdx = fHeadNodeIdx;

                        if (fHeadNodeIdx < 0) {
                            // Could not find </head> so try fallback to <body node
                            insertIdx = o.Html.IndexOf("<body");
                            if (insertIdx < 0) {
                                // Html has no text nodes at all
                                o.Html = $"<html><body>{o.Html}</body></html>";
                                insertIdx = o.Html.IndexOf("<body");
                            }
                            // Index 0 would put the new head in front of everything, so only a
                            // body tag after the start counts as a place to insert.
                            if (insertIdx > 0) {
                                // Add head node
                                css = $"<head>{css}</head>";
                            } else {
                                // No suitable location found, stop with error
                                Trace.WriteLine($"Cannot insert style node into HTML: \r\n{o.Html}", "WARNING");
                                return false;
                            }
                        }
                    }

                    // Insert CSS-string after idx
                    o.Html = o.Html.Substring(0, insertIdx) + Environment.NewLine + css + o.Html.Substring(insertIdx);

                    try {
                        using (var pm = new PreMailer.Net.PreMailer(o.Html)) {
                            // PreMailer's failure is ignored, and the mail then keeps its style
                            // block.
                            var result = pm.MoveCssInline(true, null, null, true, true, null, false);
                            o.Html = result.Html;
                        }
                    } catch (Exception ex) {
                        Trace.Write(ex);
                        // Ignore
                    }

                    return true;
                }
            } catch (Exception ex) {
                Trace.Write(ex);
            } finally {
                // A full collection is forced after every call.
                GC.Collect();
            }
            return false;
        }

        private void RemoveMissingHtmlImages(OutgoingMessage o) {
            try {
                if (!string.IsNullOrEmpty(o.Html)) {
                    //JOIN footer has images
                    if (o.Html.IndexOf("userwrapperuser") >= 0 || o.Html.IndexOf("img src=\"JOIN") >= 0) {
                        // Remove images with unconverted src
                        int iStart = o.Html.IndexOf("<img ");
                        while (iStart >= 0) {
                            int iEnd = o.Html.IndexOf('>', iStart);
                            int iTemp = o.Html.IndexOf("src=\"cid:", iStart);
                            if (iTemp < 0 || iTemp > iEnd) {
                                iTemp = o.Html.IndexOf("></img>", iStart);
                                if (iTemp == iEnd) {
                                    iEnd += "></img>".Length - 1;
                                }
                                // After a removal the search continues at the same index, because
                                // the text has shifted.
                                o.Html = o.Html.Substring(0, iStart) + o.Html.Substring(iEnd + 1);
                                iEnd = iStart;
                            }
                            iStart = o.Html.IndexOf("<img ", iEnd);
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Returns the remote file path, or a local copy when bRemote is set, and records the name
        /// for later removal. A missing file gives an empty string.
        /// </summary>
        private string GetRemoteOrLocalFile(string sTargetFile, bool bRemote, string sRemotePath, string sLocalPath, ref ArrayList alRemoveFiles) {
            string sFile = DornenoGlobal.AssemblePath(sRemotePath, sTargetFile);
            try {
                if (!DornenoFSO.FileExists(sFile)) {
                    sFile = string.Empty;
                } else {
                    if (bRemote) {
                        string sLocalFile = DornenoGlobal.AssemblePath(sLocalPath, sTargetFile);
                        DornenoFSO.CopyFile(sFile, sLocalFile, true);
                        // is a copy
                        sFile = sLocalFile;
                    }
                    alRemoveFiles.Add(sTargetFile);
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
            }
            return sFile;
        }

        /// <summary>
        /// AddRelatedImages
        /// </summary>
        /// <param name="oMessage"></param>
        /// <param name="sImage"></param>
        /// <returns>unique ID for added image</returns>
        private string AddRelatedAttachments(ref OutgoingMessage oMessage, string sImage, string sImagePath, bool bDeleteOnSuccess) {
            string sCID = string.Empty;
            try {
                // Resolves an image reference to a content ID and returns it for use as "cid:" in
                // the HTML. A "cid:" value is returned as it is. "name|id" uses the part after the
                // last pipe as the ID, for example "logo.png|abc" gives file "logo.png" with CID
                // "abc". Anything else gets a new unique ID.
                if (sImage != null && sImage.Length > 0) {
                    if (sImage.StartsWith("cid:")) {
                        sCID = sImage.Substring(4);
                    } else {
                        int iPipeIndex = sImage.LastIndexOf('|');
                        // A pipe at position 0 does not count as a separator, so such a name gets
                        // a generated ID.
                        if (iPipeIndex > 0) {
                            sCID = sImage.Substring(iPipeIndex + 1);
                            sImage = sImage.Substring(0, iPipeIndex);
                        } else {
                            sCID = DornenoGlobal.DornenoGetUID();
                        }
                        string sFile = DornenoGlobal.AssemblePath(sImagePath, sImage);
                        // A missing file still yields a CID but adds no attachment, which leaves a
                        // dangling "cid:" reference in the HTML.
                        if (DornenoGlobal.FileSystem.File.Exists(sFile)) {
                            // The attachment is built from an open stream inside the using block,
                            // before the file may be deleted below.
                            using(Stream stream = DornenoGlobal.FileSystem.File.OpenRead(sFile)) {
                                Attachment oAttachment = new Attachment(sFile, stream);
                                oAttachment.CID = sCID;
                                oMessage.StationaryAttachments.Add(oAttachment);
                            }
                            if (bDeleteOnSuccess) {
                                DornenoFSO.DeleteFile(sFile);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
            return sCID;
        }

        /// <summary>
        /// Returns false only when adding fails outside the catch handlers. A file over
        /// MAX_ATTACHMENT_SIZE bytes is recorded as missing and still returns true, and a failed
        /// load also returns true after recording the error, so neither skips the mail.
        /// </summary>
        private bool AddAttachment(ref OutgoingMessage oMessage, string sAttachmentFile, string sLocalPath) {
            bool bAdded = false;
            try {
                string realPath = DornenoGlobal.AssemblePath(sLocalPath, sAttachmentFile);

                // Check sum of attachment sizes for their max size
                string sMaxAttachmentSizes = ConfigurationSettings.AppSettings.Get("MAX_ATTACHMENT_SIZE");
                if (sMaxAttachmentSizes != null && sMaxAttachmentSizes.Length > 0) {
                    try {
                        long iMaxSize = long.Parse(sMaxAttachmentSizes);
                        long iSize = DornenoFSO.FileLength(realPath);
                        if (iSize > iMaxSize) {
                            oMessage.MissingAttachments.Add(sAttachmentFile);
                            Trace.WriteLine(string.Format("Attachment {0} is too large ({1}/{2})", sAttachmentFile, iSize, iMaxSize));
                            return true;
                        }
                    } catch (Exception ex) {
                        Trace.WriteLine("Exception while determining attachment size: " + sAttachmentFile);
                        Trace.Write(ex);
                    }
                }
                Trace.WriteLine("Adding attachment " + realPath);
                Attachment attachment = new Attachment(realPath);
                oMessage.Attachments.Add(attachment);
                bAdded = true;
            } catch (Exception ex) {
                Trace.WriteLine("Exception while adding attachment " + DornenoGlobal.AssemblePath(sLocalPath, sAttachmentFile));
                Trace.WriteLine(ex);
                oMessage.AddErrorMessage(ex.Message);
                bAdded = true;
            }
            return bAdded;
        }

        /// <summary>
        /// GetHTMLBody
        /// </summary>
        /// <returns></returns>
        private string GetHTMLBody(string sFilePath, string sDefaultText, bool bAddOnlyBody) {
            string sHTML, sStyle;
            sHTML = sStyle = string.Empty;

            try {
                if (sFilePath != null && sFilePath.Length > 0 && DornenoFSO.FileExists(sFilePath)) {
                    Encoding oCoding = DornenoGlobal.GetFileEncoding(sFilePath);
                    //* The body text from the document (orderconfirmation) is wrong formatted for control characters, 
                    //* that's why we use HTMLEncode, that solves the problem and prevents malformed xml propblems...
                    sHTML = DornenoGlobal.HtmlEntityEncode(DornenoFSO.ReadAllText(sFilePath, oCoding));

                    if (bAddOnlyBody) {
                        int iStart = -1, iEnd = -1;
                        // The arguments are swapped on purpose: iEnd receives the body open index
                        // and iStart the closing tag index, so the substring below lies between
                        // them.
                        GetBodyTagIndex(sHTML, ref iEnd, ref iStart);

                        if (iStart > iEnd) {
                            // We found the body tag
                            sHTML = sHTML.Substring(iEnd + 1, iStart - iEnd - 1);
                        }

                        sStyle = "<style>" + Environment.NewLine;
                        sStyle = sStyle + "\t" + "SPAN.Title { font-family: Tahoma; font-size: 14pt; font-weight: bold; }" + Environment.NewLine;
                        sStyle = sStyle + "\t" + "SPAN.Subtitle { font-family: Tahoma; font-size: 9pt; }" + Environment.NewLine;
                        //!!!Both attribute names (Class and class) must be in lower case else the outlook's image check feature fails...
                        sStyle = sStyle + "\t" + ".img0 { display:block;border-width:0px }" + Environment.NewLine;
                        // img0 and img1 show or hide images; both class names must stay lower
                        // case.
                        sStyle = sStyle + "\t" + ".img1 { display:none;border-width:0px }" + Environment.NewLine;
                        sStyle = sStyle += "</style>";

                        if (sDefaultText.Length > 0) {
                            sDefaultText += "<hr/>";
                        }
                        // OutlooK's image safety feature does NOT work if the Class attribute start with an uppercase!!!
                        sHTML = "<html>" + Environment.NewLine + "<head>" + sStyle + Environment.NewLine + "</head>"
                            + "<body>" + sDefaultText + sHTML + "</body></html>";
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
            return sHTML;
        }

        /// <summary>
        /// On return, iEndBody holds the index of "&lt;/BODY&gt;" and iStartBody the index of the
        /// '&gt;' that ends the opening tag, or -1 if not found. The names are reversed relative to
        /// what they hold.
        /// </summary>
        private void GetBodyTagIndex(string sHtmlText, ref int iStartBody, ref int iEndBody) {
            // Get the body element.
            iStartBody = iEndBody = -1;
            iEndBody = sHtmlText.IndexOf("<BODY", StringComparison.InvariantCultureIgnoreCase);
            if (iEndBody != -1) {
                iStartBody = sHtmlText.IndexOf('>', iEndBody + 1);
                if (iStartBody != -1) {
                    iEndBody = sHtmlText.IndexOf("</BODY>", StringComparison.InvariantCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Prefixing a timestamp keeps names in the failed folder unique between runs.
        /// </summary>
        private string GetFreeFailedSlot(string sFailedFile) {
            return DornenoGlobal.TimestampString() + sFailedFile;
        }

        /// <summary>
        /// Writes a .failreason field details.
        /// </summary>
        /// <param name="sFile">This is the destination file, the source file is always a tempfile</param>
        /// <param name="sText">Failreason text</param>
        /// <returns></returns>
        private bool WriteFailure(string sFile, string sText) {
            // The failure reason is written into a temporary file and then swapped in for the
            // original, so the "failreason=" line can be inserted right after the header.
            try {
                string sTempFile = System.IO.DornenoTempFile.GetTempFileName(m_App.Config.TempPath);
                using (StreamWriter sw = new StreamWriter(sTempFile)) {
                    using (StreamReader sr = DornenoGlobal.OpenStreamReaderWithEncoding(sFile)) {
                        // We specify the encoding (null = auto) which is important for the re-temp'd mail to be understood correctly
                        try {
                            string sFirst = sr.ReadLine();
                            // Only files whose first line starts with "ixvidex=" are copied. For
                            // any other file the temporary stays empty, and the original is still
                            // replaced by it below.
                            if (sFirst.StartsWith("ixvidex=")) {
                                sw.WriteLine(sFirst);
                                sw.WriteLine("failreason=" + sText);
                                // The header text is removed from the rest of the file because it
                                // would otherwise appear twice.
                                sFirst = sr.ReadToEnd().Replace(sFirst, "");
                                sw.Write(sFirst);
                            }
                        } catch (Exception ex) {
                            Trace.Write(ex);
                        }
                        sr.Close();
                    }
                    sw.Close();
                }
                DornenoFSO.DeleteFile(sFile);
                DornenoFSO.MoveFile(sTempFile, sFile);
                return true;
            } catch (Exception ex) {
                Trace.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// AddErrorString
        /// </summary>
        /// <param name="sErrorMessage"></param>
        /// <param name="sError"></param>
        private void AddErrorToString(ref string sErrorMessage, string sError) {
            sError = sError.Trim();
            if (sError.Length > 0) {
                if (sErrorMessage.Length == 0) {
                    sErrorMessage = sError;
                } else {
                    sErrorMessage = sErrorMessage + "; " + sError;
                }
            }
        }

        /// <summary>
        /// Looks at the current file we are trying to send.
        /// </summary>
        /// <param name="sSrcFile">Source file, the actual name of the file including .busy if it exists</param>
        /// <param name="sTargetFile">Target file, is always without .busy</param>
        /// <returns>If the method was succesfull, ie we could rename the file while the watcher is disabled</returns>
        private bool InsertResendStamp(string sSrcFile, string sTargetFile) {
            //Add busy, if file does not exists and file with .busy added does exist
            if ((!File.Exists(sSrcFile)) && File.Exists(sSrcFile + ".busy")) {
                sSrcFile += ".busy";
            }

            using (StreamReader sr = DornenoGlobal.OpenStreamReaderWithEncoding(sSrcFile)) {
                //Look at existing files for now and secondly use last slot if nothing's free
                bool bFound = true;
                //On success Set this to true and return it
                bool bSuccess = false;
                bool bOldWatcherState = false;
                if (m_Watch != null) {
                    //Save the watcher state
                    bOldWatcherState = m_Watch.EnableRaisingEvents;
                }
                try {
                    if (DornenoFSO.FileExists(sTargetFile)) {
                        // Only when the target name is still in use is a new slot searched for;
                        // otherwise the original name is reused.
                        for (int i = 1; i <= 9999; i++) {
                            // Looks for the first free name from mail0001.txt to mail9999.txt. A
                            // slot counts as taken if the plain, ".busy" or ".busy.failed" variant
                            // exists, so a rescheduled mail never overwrites one that is in flight
                            // or has failed. For example, i = 7 gives "mail0007.txt".
                            sTargetFile = DornenoGlobal.AssemblePath(OutBoxPath, "mail" + i.ToString().PadLeft(4, '0') + ".txt");
                            if (!File.Exists(sTargetFile) && !File.Exists(sTargetFile + ".busy") && !File.Exists(sTargetFile + ".busy.failed")) {
                                bFound = false;
                                break;
                            }
                        }
                    } else {
                        bFound = false;
                    }
                    if (m_Watch != null) {
                        // The watcher is switched off while the rewritten file is created, so the
                        // half-written copy does not raise Created or Changed events and get
                        // processed before it is complete. The finally block restores whatever
                        // state it had before.
                        m_Watch.EnableRaisingEvents = false;
                    }
                    if (!bFound) {
                        // While the file is being recreated and re-saved, make sure the client won't remove it on us
                        // Due to inconsistencies while encoding stuff in text files (binary/text)
                        // We have to create a new temp file and send it if we ever get older/wider mails....
                        string sTempFile = GetEmailLocalTempFile();
                        // Copying the placeholder reserves the target name before the slow
                        // rewrite, so a concurrent slot search in the outbox sees it as taken.
                        DornenoFSO.CopyFile(sTempFile, sTargetFile);
                        // The dotnet copy mechanism doesn't seems to work correctly with text files...
                        //need to use a regular text stream to copy a text file...                
                        using (Stream outputstream = DornenoGlobal.FileSystem.File.Open(sTempFile, FileMode.Truncate, FileAccess.Write,
                            FileShare.None)) {
                            using (var ss = new StreamWriter(outputstream, Encoding.GetEncoding(1252))) {
                                if (ss != null && sr != null) {
                                    while (sr.Peek() != -1) {
                                        string sLine = sr.ReadLine();
                                        // ensure we delete resendafter section
                                        string[] sTemp = sLine.Split('=');

                                        // We do not want to re-save empty lines if we encounter them
                                        bool bWriteLine = true;
                                        switch (sTemp[0].ToUpper()) {
                                            // The resend stamp is written just before the first
                                            // "body" or "data" line. Since everything after "body"
                                            // is read as the raw body, placing it later would make
                                            // it part of the message text. After the stamp, the
                                            // original line is still written out.
                                            case "BODY":
                                            case "DATA":
                                                // The last fields
                                                string sResend = new DornenoDate(System.DateTime.Now.AddHours(1)).yyyymmddhhmmss();
                                                ss.WriteLine("resendafter=" + sResend);
                                                Trace.WriteLine(string.Format("{0} is scheduled to be resent at {1}.", Path.GetFileName(sTargetFile), sResend));
                                                break;
                                            case "IXVIDEX":
                                                // This is the first field
                                                ss.WriteLine("ixvidex=" + Path.GetFileNameWithoutExtension(sTargetFile));
                                                bWriteLine = false;
                                                break;
                                            // Any earlier resend stamp is dropped so that only the
                                            // freshly written one remains.
                                            case "RESENDAFTER":
                                                // Remove the original command line
                                                bWriteLine = false;
                                                break;
                                        }
                                        if (bWriteLine) {
                                            ss.WriteLine(sLine);
                                        }
                                    }
                                }
                            } // Close the destination stream now
                        }
                        // The finished content replaces the reserved target, and only then is the
                        // temporary file deleted.
                        DornenoFSO.CopyFile(sTempFile, sTargetFile);
                        DornenoFSO.DeleteFile(sTempFile);
                        bSuccess = true;
                    }
                    return bSuccess;
                } catch (Exception ex) {
                    Trace.Write("Error while updating file for resend time stamp.");
                    Trace.Write(ex);
                    return false;
                } finally {
                    if (m_Watch != null) {
                        //Restore to old state
                        m_Watch.EnableRaisingEvents = bOldWatcherState;
                    }
                }
            }
        }

        private void m_Watch_Created(object sender, FileSystemEventArgs e) {
            if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed) {
                try {
                    // Empty files are ignored; the Changed event raised once content is written
                    // triggers processing.
                    if (DornenoFSO.FileLength(e.FullPath) > 0L) {
                        // Reset e-mail addresses list in object
                        m_dtEmails = null;

                        // This check is only a shortcut, since ProcessTextFile itself claims the
                        // file atomically.
                        if (!m_dicCurrentlyProcessedFiles.TryGetValue(e.FullPath, out int value)) {
                            Trace.WriteLine("Found new e-mail file through FileSystemWatcher: " + e.FullPath);
                            ProcessTextFile(e.FullPath);
                        } else {
                            Trace.WriteLine("Found new e-mail file through FileSystemWatcher: " + e.FullPath + ". Skipping it since it is already in process");
                        }
                    } else {
                        Trace.WriteLine("New file [" + e.FullPath + "] found through FileSystemWatcher is 0 bytes, ignored for now.");
                    }
                } catch (Exception ex) {
                    Trace.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// GetEmailLocalPath.
        /// </summary>
        /// <returns></returns>
        private string GetEmailLocalPath() {
            string sLocalPath = string.Empty;

            try {
                sLocalPath = m_App.Config.TempPath;
                //Store in my own temporary directory
                sLocalPath = DornenoGlobal.AssemblePath(sLocalPath, "IxviDexService");
                if (!Directory.Exists(sLocalPath)) {
                    Directory.CreateDirectory(sLocalPath);
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
            }

            return sLocalPath;
        }

        /// <summary>
        /// GetEmailLocalTempFile.
        /// </summary>
        /// <returns></returns>
        private string GetEmailLocalTempFile() {
            string sFile = string.Empty;

            try {
                // The temporary file gets placeholder content; InsertResendStamp truncates and
                // rewrites it. On error an empty path is returned.
                sFile = DornenoTempFile.GetTempFileName(GetEmailLocalPath());

                using (StreamWriter sw = new StreamWriter(sFile)) {
                    sw.WriteLine("Dummy text...");
                    sw.Close();
                }
            } catch {
            }

            return sFile;
        }

        /// <summary>
        /// Install default stationary templates in DOC directory
        /// </summary>
        public void InstallStationary() {
            if (DornenoGlobal.FileSystem.Directory.Exists(m_App.Config.DocRoot)) {
                string sPath = DornenoGlobal.AssemblePath(m_App.Config.DocRoot, "email\\stationary\\notifications");
                if (!DornenoFSO.DirectoryExists(sPath)) {
                    DornenoFSO.CreateDirectory(sPath);
                }

                InstallStationary(sPath, "Decos_logo.png", new DateTime(2016, 3, 14)); // file version 1.0
                InstallStationary(sPath, "GotoNoti_EN.png", new DateTime(2016, 3, 30)); // file version 1.0
                InstallStationary(sPath, "GotoNoti_NL.png", new DateTime(2016, 3, 31)); // file version 1.0
                InstallStationary(sPath, "JOIN_EN.png", new DateTime(2016, 3, 30)); // file version 1.0
                InstallStationary(sPath, "JOIN_NL.png", new DateTime(2016, 3, 30)); // file version 1.0
                InstallStationary(sPath, "nophoto.png", new DateTime(2015, 3, 20)); // file version 1.9                
            }
        }

        /// <summary>
        /// Creates the template resource and time-stamps it
        /// </summary>
        /// <param name="sPath"></param>
        /// <param name="sFileName"></param>
        /// <param name="dtFileDate"></param>
        /// <returns></returns>
        private bool InstallStationary(string sPath, string sFileName, DateTime dtFileDate) {
            bool bUpdated = false;
            try {
                sPath = DornenoGlobal.AssemblePath(sPath, sFileName);
                if (DornenoGlobal.FileSystem.File.Exists(sPath)) {
                    if (DornenoGlobal.FileSystem.File.GetLastWriteTimeUtc(sPath) < dtFileDate) {
                        Trace.WriteLine(string.Format("{0} is outdated (last modified before {1:dd MMM yyyy}).", sPath, dtFileDate));
                    } else {
                        return true;
                    }
                }
                // Create or update the PNG
                string sTempFile = sPath + ".tmp";
                using (Stream stream = EmailResourceStream(sFileName)) {
                    if (stream != null) {
                        using (Stream file = DornenoGlobal.FileSystem.File.Create(sTempFile)) {
                            byte[] acBuffer = new byte[64 * 1024];
                            int cb;
                            while ((cb = stream.Read(acBuffer, 0, acBuffer.Length)) > 0) {
                                file.Write(acBuffer, 0, cb);
                            }
                        }
                    }
                }

                if (DornenoGlobal.FileSystem.File.Exists(sTempFile)) {
                    // Set timestamp to the given file date, plus two hours offset to ensure it is not considered outdated
                    DornenoGlobal.FileSystem.File.SetLastWriteTimeUtc(sTempFile, dtFileDate.AddHours(2.0));
                    if (DornenoGlobal.FileSystem.File.Exists(sPath)) {
                        DornenoGlobal.FileSystem.File.Delete(sPath);
                    }
                    DornenoGlobal.FileSystem.File.Move(sTempFile, sPath);
                    Trace.WriteLine("Created or updated " + sPath);
                    bUpdated = true;
                    return true;
                }
            } catch {
                Trace.WriteLine("Failed to update files in DOC directory.");
            }

            return bUpdated;
        }

        /// <summary>
        /// Get resource from source file
        /// </summary>
        /// <param name="sResourceName">Name of resource file</param>
        /// <returns>stream or null</returns>
        internal static Stream EmailResourceStream(string sResourceName) {
            try {
                // Resource object subscript is case-sensitive.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dorneno.IxviDex.Resources." + sResourceName);
                if (stream != null) {
                    return stream;
                }
                Trace.WriteLine("Resource not found: IxviDex.Resources." + sResourceName);
            } catch (Exception ex) {
                Trace.Write(ex);
            }
            return null;
        }

        #region IDisposable Members

        public void Dispose() {
            ResetFileSystemWatcher();
        }

        #endregion
        private const string STATIONARYFILENAME = "stationary.html";
        private const string HTMLOVERVIEWSUBDIR = "htmloverviews";

        private string AddParagraphCss(string sCss) {
            return sCss + " p { margin : 0;}";
        }
    }
}
