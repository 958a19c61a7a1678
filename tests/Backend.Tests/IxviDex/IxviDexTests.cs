/*
 * Runs the IxviDex mail service against the test database, a live IMAP mailbox and an SMTP sink.
 * The sink stores each delivered mail as an .eml file with the recipients in an X-Sink-Rcpt-To
 * header. Reception tests load messages into IMAP with MailKit, run ReceiveEmail, and then check
 * the ITEM and EMAILFOLDER rows and the sink. Sending tests write outbox files in the key=value
 * form that Sending reads, run SendEmail or ProcessTextFile, and then check the sink, the outbox
 * and the documents saved for sent mail. Each test starts with NewApp, which rewrites the shared
 * settings and empties the outbox.
 */
using System;
using System.IO;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Email;
using Dorneno.DornenoDoc;
using Dorneno.DornenoNetwork;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Dorneno.IxviDex;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

namespace Backend.Tests.IxviDex
{
    // 027's mail service on the test database, dovecot's test mailbox (.ci/services/dovecot.sh,
    // 127.0.0.1:143) and the SMTP stand-in (.ci/services/smtpsink.sh, 127.0.0.1:2525, /tmp/smtpsink).
    // One class: the tests share the settings SMTPSERVER and OUTBOXDIRECTORY and the mailbox.
    public class IxviDexTests
    {
        private const string MAILBOX = "ixvidex@dorneno.test";

        /// <summary>
        /// The settings go into GLOBAL_VAR, and a new App is then built from the admin ini so its
        /// Config reads them; the first App is used only to write them.
        /// </summary>
        private static App NewApp(string smtpServer)
        {
            App app = Backend.Tests.GaltaNias.ItemModelTests.NewApp();
            ParamSql.Exec(app, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('SMTPSERVER', @p0), ('IMAPPORT', '143'), ('OUTBOXDIRECTORY', @p1)",
                smtpServer, Path.Combine(app.Config.DocRoot, "email", "outbox-test"));
            app = new App(App.GetDornenoAdminIniPath());
            // The outbox is recreated empty, so files left by another test are not sent or counted
            // in this one.
            if (Directory.Exists(app.Config.OutboxDirectory))
                Directory.Delete(app.Config.OutboxDirectory, true);
            Directory.CreateDirectory(app.Config.OutboxDirectory);
            return app;
        }

        /// <summary>
        /// Builds a mail to MAILBOX; when an attachment is named, it holds the two lines "one" and
        /// "two".
        /// </summary>
        private static MimeMessage Mail(string from, string subject, string id, string text, string html = null, string attachment = null)
        {
            MimeMessage mm = new MimeMessage { Subject = subject, MessageId = id };
            mm.From.Add(MailboxAddress.Parse(from));
            mm.To.Add(MailboxAddress.Parse(MAILBOX));
            BodyBuilder bb = new BodyBuilder { TextBody = text, HtmlBody = html };
            if (attachment != null)
                bb.Attachments.Add(attachment, System.Text.Encoding.UTF8.GetBytes("one\ntwo\n"));
            mm.Body = bb.ToMessageBody();
            return mm;
        }

        // the stored mail (path) that holds the text
        private static string SinkMail(string text)
        {
            // Returns the first stored mail that contains the text, or null when none does; the
            // run ids in the texts keep matches to this run.
            return Directory.GetFiles("/tmp/smtpsink", "*.eml").FirstOrDefault(f => File.ReadAllText(f).Contains(text));
        }

        private static string WriteOutbox(App app, string name, string lines)
        {
            string path = Path.Combine(app.Config.OutboxDirectory, name + ".txt");
            // The first line must be "ixvidex=" plus the file name without extension, and lines
            // end in CRLF in Windows-1252.
            File.WriteAllText(path, "ixvidex=" + name + "\r\n" + lines.Replace("\n", "\r\n"), System.Text.Encoding.GetEncoding(1252)); // as Sending reads it
            return path;
        }

        [Fact] // J32
        public void ReceptionRegistersMailSkipsKnownAndAnswersRefusedSender()
        {
            App app = NewApp("127.0.0.1:2525");
            string run = Guid.NewGuid().ToString("N");
            string book = ItemModelTestsNew(app);
            // Removing every EMAIL item leaves this test's mailbox as the only one configured.
            app.DataConn.SqlExec("DELETE FROM ITEM WHERE ITEMTYPE_KEY = 'EMAIL'");
            // TEXT1 to TEXT3 hold the host, login and password used for IMAP below, TEXT4 the book
            // that receives the documents, and TEXT8 the allowed senders.
            ParamSql.Exec(app, "INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, EMAIL1, TEXT1, TEXT2, TEXT3, TEXT4, TEXT8, BOL1, BOL3) VALUES (@p0, 'EMAIL', @p1, " +
                "'127.0.0.1', 'ixvidex', 'ixvidex-secret', @p2, '@allowed.test', '1', '1')", "EMAIL" + run.Substring(0, 20), MAILBOX, book);
            uint lastUid;
            using (ImapClient imap = new ImapClient())
            {
                imap.Connect("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
                imap.Authenticate("ixvidex", "ixvidex-secret");
                imap.Inbox.Open(FolderAccess.ReadWrite);
                // Mail from earlier runs is deleted, so the inbox holds exactly the four messages
                // appended here.
                if (imap.Inbox.Count > 0)
                {
                    imap.Inbox.AddFlags(imap.Inbox.Search(MailKit.Search.SearchQuery.All), MessageFlags.Deleted, true);
                    imap.Inbox.Expunge();
                }
                imap.Inbox.Append(Mail("alice@allowed.test", "J32 html " + run, "a1." + run + "@allowed.test", "Hello", "<p>Hello <b>there</b></p>"));
                imap.Inbox.Append(Mail("bob@allowed.test", "J32 attachment " + run, "b2." + run + "@allowed.test", "See list", null, "list.txt"));
                // This copy reuses the first mail's Message-ID, so Reception must skip it as
                // already registered.
                imap.Inbox.Append(Mail("alice@allowed.test", "J32 copy " + run, "a1." + run + "@allowed.test", "Hello again"));
                UniqueId? last = imap.Inbox.Append(Mail("mallory@other.test", "J32 refused " + run, "m3." + run + "@other.test", "Not for you"));
                // The UID of the last appended mail is what EMAILFOLDER.LAST_UID must hold
                // afterwards.
                lastUid = last.Value.Id;
                imap.Disconnect(true);
            }

            Reception reception = new Reception(app);
            Assert.True(reception.ShouldReceiveEmails);
            reception.ReceiveEmail();

            string doc1 = Reception.ExistsInDatabase(app, MAILBOX, "<a1." + run + "@allowed.test>");
            string doc2 = Reception.ExistsInDatabase(app, MAILBOX, "<b2." + run + "@allowed.test>");
            // Two documents are expected, the HTML mail and the one with an attachment; the copy
            // is skipped and the refused sender's mail is not registered.
            Assert.Equal("2", ParamSql.First(app, "SELECT COUNT(*) FROM ITEM WHERE ITEMTYPE_KEY = 'DOCUMENT' AND IT_PARENT_KEY = @p0", book));
            Assert.Equal("J32 html " + run, ParamSql.First(app, "SELECT SUBJECT1 FROM ITEM WHERE ITEM_KEY = @p0", doc1));
            // The HTML body is stored as an .htm blob, and the attachment as a blob titled with
            // its file name.
            Assert.EndsWith(".htm", ParamSql.First(app, "SELECT TITLE FROM ITEM WHERE ITEMTYPE_KEY = 'BLOB' AND IT_PARENT_KEY = @p0", doc1));
            Assert.Equal("list.txt", ParamSql.First(app, "SELECT TITLE FROM ITEM WHERE ITEMTYPE_KEY = 'BLOB' AND IT_PARENT_KEY = @p0", doc2));
            Assert.Single(reception.SkippedAlreadyRegisteredMessages);
            // The reply to the refused sender is found in the sink by the refused mail's subject
            // text.
            Assert.Contains("X-Sink-Rcpt-To: mallory@other.test", File.ReadAllText(SinkMail("J32 refused " + run)));
            Assert.Equal(lastUid.ToString(), ParamSql.First(app, "SELECT LAST_UID FROM EMAILFOLDER WHERE FOLDER_NAME = 'INBOX' AND EMAIL_KEY = @p0", "EMAIL" + run.Substring(0, 20)));
        }

        [Fact] // J32 with fetched mail deleted: each folder deletes only the UIDs it registered, so the
               // refused mail that shares a registered mail's UID in the other folder stays
        public void DeletedMailIsTakenOnlyFromItsOwnFolder()
        {
            App app = NewApp("127.0.0.1:2525");
            string run = Guid.NewGuid().ToString("N"), mailbox = "EMAIL" + run.Substring(0, 20);
            app.DataConn.SqlExec("DELETE FROM ITEM WHERE ITEMTYPE_KEY = 'EMAIL'");
            // Same mailbox setup as the previous test, but with BOL2 set where that test sets
            // BOL3.
            ParamSql.Exec(app, "INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, EMAIL1, TEXT1, TEXT2, TEXT3, TEXT4, TEXT8, BOL1, BOL2) VALUES (@p0, 'EMAIL', @p1, " +
                "'127.0.0.1', 'ixvidex', 'ixvidex-secret', @p2, '@allowed.test', '1', '1')", mailbox, MAILBOX, ItemModelTestsNew(app));
            // INBOX is not fetched here; folders A and B are, both starting from LAST_UID 0.
            ParamSql.Exec(app, "INSERT INTO EMAILFOLDER (EMAIL_KEY, FOLDER_NAME, FETCH_FOLDER, LAST_UID) VALUES (@p0, 'INBOX', '0', 0), (@p0, @p1, '1', 0), (@p0, @p2, '1', 0)",
                mailbox, "A" + run, "B" + run);
            using (ImapClient imap = new ImapClient())
            {
                imap.Connect("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
                imap.Authenticate("ixvidex", "ixvidex-secret");
                IMailFolder root = imap.GetFolder(imap.PersonalNamespaces[0]);
                IMailFolder a = root.Create("A" + run, true), b = root.Create("B" + run, true);
                // The appends are crossed: A gets the registered mail first and the refused one
                // second, B the reverse. Each folder's registered mail thus sits where the other
                // folder's refused mail sits.
                a.Append(Mail("alice@allowed.test", "J32 folder A " + run, "fa." + run + "@allowed.test", "Registered"));
                a.Append(Mail("mallory@other.test", "J32 folder A refused " + run, "ma." + run + "@other.test", "Refused, kept"));
                b.Append(Mail("mallory@other.test", "J32 folder B refused " + run, "mb." + run + "@other.test", "Refused, kept"));
                b.Append(Mail("alice@allowed.test", "J32 folder B " + run, "fb." + run + "@allowed.test", "Registered"));
                imap.Disconnect(true);
            }

            new Reception(app).ReceiveEmail();

            Assert.NotNull(Reception.ExistsInDatabase(app, MAILBOX, "<fa." + run + "@allowed.test>"));
            Assert.NotNull(Reception.ExistsInDatabase(app, MAILBOX, "<fb." + run + "@allowed.test>"));
            using (ImapClient imap = new ImapClient())
            {
                imap.Connect("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
                imap.Authenticate("ixvidex", "ixvidex-secret");
                foreach (IMailFolder folder in new[] { imap.GetFolder("A" + run), imap.GetFolder("B" + run) })
                {
                    folder.Open(FolderAccess.ReadOnly);
                    // Each folder must hold only its own refused mail; the first letter of
                    // folder.Name picks the A or B subject.
                    Assert.Equal(new[] { "J32 folder " + folder.Name.Substring(0, 1) + " refused " + run }, folder.Fetch(0, -1, MessageSummaryItems.Envelope).Select(m => m.Envelope.Subject));
                    folder.Close();
                    // The folders are deleted so later runs start without them.
                    folder.Delete();
                }
                imap.Disconnect(true);
            }
        }

        private static System.Data.DataRow EmptyItemRow(App app)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            // WHERE 1 = 0 loads no rows but gives the table ITEM's columns, so NewRow yields an
            // empty ITEM row that is not added to the table.
            app.DataConn.SqlQuery("SELECT * FROM ITEM WHERE 1 = 0", ds, "ITEM");
            return ds.Tables["ITEM"].NewRow();
        }

        private static string ItemModelTestsNew(App app)
        {
            // Creates a container item and returns its key, which the tests use as the book that
            // mails are filed under.
            return Backend.Tests.GaltaNias.ItemModelTests.New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER").ItemKey;
        }

        [Fact] // J33
        public void OutboxFileIsSentSavedAndRemoved()
        {
            App app = NewApp("127.0.0.1:2525");
            string run = Guid.NewGuid().ToString("N");
            // The HTML part and the attachment are separate files in the outbox, named in the mail
            // file by htmlbody= and attachment=.
            File.WriteAllText(Path.Combine(app.Config.OutboxDirectory, "mail0001.html"), "<html><body><p>HTML <b>part</b> " + run + "</p></body></html>");
            File.WriteAllText(Path.Combine(app.Config.OutboxDirectory, "list0001.txt"), "one\ntwo\n");
            // body= comes last and everything after it is the text; the "SMTP:" before an address
            // is dropped, as the sink's recipient header shows.
            string file = WriteOutbox(app, "mail0001", "from=Sender <sender@allowed.test>\nto=alice@allowed.test;SMTP:bob@allowed.test\nsubject=J33 " + run +
                "\nhtmlbody=mail0001.html\nattachment=list0001.txt\nbody=\nHello " + run + ", Grüße aus Köln");
            using (Sending sending = new Sending(app) { SendHTMLAttachmentAsBody = true })
                sending.SendEmail();

            string stored = SinkMail("J33 " + run), sent = File.ReadAllText(stored);
            // MimeKit decodes the stored text body, so the umlauts must survive both the
            // Windows-1252 file and the send.
            Assert.Contains("Grüße aus Köln", MimeMessage.Load(stored).TextBody); // sent as 8bit UTF-8, stored unchanged
            Assert.Contains("X-Sink-Rcpt-To: alice@allowed.test, bob@allowed.test", sent);
            Assert.Contains("filename=list0001.txt", sent);
            Assert.Contains("text/html", sent);
            // After sending, the mail file, its HTML part and its attachment are all gone from the
            // outbox.
            Assert.Empty(Directory.GetFiles(app.Config.OutboxDirectory));
            // The sent mail is saved as a document with ITEMPROFILE_KEY2 'EMAIL' and a blob named
            // mail.eml.
            string doc = ParamSql.First(app, "SELECT ITEM_KEY FROM ITEM WHERE ITEMPROFILE_KEY2 = 'EMAIL' AND SUBJECT1 = @p0", "J33 " + run);
            Assert.Equal("mail.eml", ParamSql.First(app, "SELECT TITLE FROM ITEM WHERE ITEMTYPE_KEY = 'BLOB' AND IT_PARENT_KEY = @p0", doc));
        }

        [Fact] // SMTP down: the file is rewritten with a resend time an hour on, and waits for it
        public void ConnectionFailureReschedulesInAnHour()
        {
            // Port 1 on localhost normally has no listener, so the send fails at connect.
            App app = NewApp("127.0.0.1:1");
            string file = WriteOutbox(app, "mail0002", "to=alice@allowed.test\nsubject=retry\nbody=\nHello");
            using (Sending sending = new Sending(app))
            {
                sending.ProcessTextFile(file);
                string[] lines = File.ReadAllLines(file);
                // The rewritten file keeps its header line first, so it still matches its file
                // name.
                Assert.Equal("ixvidex=mail0002", lines[0]);
                DateTime resend = DornenoDate.StringToDate(lines.Single(l => l.StartsWith("resendafter=")).Substring(12));
                // Checks for one hour on, with a few minutes of slack either side for the test's
                // own run time.
                Assert.InRange(resend, DateTime.Now.AddMinutes(55), DateTime.Now.AddMinutes(61));
                // resendafter= must come before body=, or it would be read as part of the body
                // text.
                Assert.True(Array.IndexOf(lines, "body=") > Array.FindIndex(lines, l => l.StartsWith("resendafter=")));
                Assert.False(File.Exists(file + ".busy"));
                // A second pass within the hour leaves the file waiting in the outbox.
                sending.ProcessTextFile(file);
                Assert.True(File.Exists(file));
            }
        }

        [Fact] // J33: a mail whose send time has not come keeps its inline images in the outbox
        public void InlineImagesWaitWithTheirMail()
        {
            App app = NewApp("127.0.0.1:2525");
            // The inline image is named in relattachment= as file|content id.
            string image = Path.Combine(app.Config.OutboxDirectory, "logo0006.png");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            string file = WriteOutbox(app, "mail0006", "to=alice@allowed.test\nsubject=later\nrelattachment=logo0006.png|logo6\ngroupsendafter=" +
                new DornenoDate(DateTime.Now.AddHours(1)).yyyymmddhhmmss() + "\nbody=\nHello");
            // groupsendafter= lies an hour ahead, so the pass sends nothing and both the mail file
            // and its image stay.
            using (Sending sending = new Sending(app) { SendHTMLAttachmentAsBody = true })
                sending.ProcessTextFile(file);
            Assert.True(File.Exists(file));
            Assert.True(File.Exists(image));
        }

        [Fact] // a mail without a valid recipient goes to DocRoot/email/failed, not back to the outbox
        public void MailWithoutRecipientsGoesToFailedFolder()
        {
            App app = NewApp("127.0.0.1:2525");
            // "not-an-address" leaves the mail with no valid recipient.
            string file = WriteOutbox(app, "mail0003", "to=not-an-address\nsubject=failed\nbody=\nHello");
            string failed = Path.Combine(app.Config.DocRoot, "email", "failed");
            // Earlier runs may have left failed copies, and the moved file gets a prefix, hence
            // the count taken before and the leading * in the pattern.
            int before = Directory.Exists(failed) ? Directory.GetFiles(failed, "*mail0003.txt.failed").Length : 0;
            using (Sending sending = new Sending(app))
                sending.ProcessTextFile(file);
            Assert.False(File.Exists(file));
            Assert.Equal(before + 1, Directory.GetFiles(failed, "*mail0003.txt.failed").Length);
        }

        [Fact] // outbox parsing: header must match the file name, addresses checked, '=' in values, body taken whole
        public void OutboxFileIsParsed()
        {
            App app = NewApp("127.0.0.1:2525");
            string run = Guid.NewGuid().ToString("N");
            string other = Path.Combine(app.Config.OutboxDirectory, "mail0005.txt");
            // Its header names mail0004 while the file is mail0005, so it must not be sent.
            File.WriteAllText(other, "ixvidex=mail0004\r\nto=a@x.test\r\nsubject=other " + run + "\r\nbody=\r\nx");
            using (Sending sending = new Sending(app))
            {
                // The entry 0612345678 is dropped as no address. The subject keeps everything
                // after the first '=', and the line cc=... after body= is body text, not a header.
                sending.ProcessTextFile(WriteOutbox(app, "mail0004", "to=a@x.test;SMTP:b@y.test;0612345678\nsubject=a=b " + run + "\nbody=\nline one\ncc=c@z.test"));
                sending.ProcessTextFile(other);
            }
            MimeMessage sent = MimeMessage.Load(SinkMail("a=b " + run));
            Assert.Equal(new[] { "a@x.test", "b@y.test" }, sent.To.Mailboxes.Select(m => m.Address));
            Assert.Empty(sent.Cc);
            Assert.Equal("line one\ncc=c@z.test", sent.TextBody.Replace("\r\n", "\n").TrimEnd());
            Assert.Null(SinkMail("other " + run));
        }

        [Fact] // external id: MD5(address) + MD5(message id), both upper-cased, so found whatever the case
        public void RegisteredMessageIsFoundByExternalIdIgnoringCase()
        {
            App app = NewApp("127.0.0.1:2525");
            string id = Guid.NewGuid().ToString("N") + "@allowed.test";
            System.Data.DataRow dr = EmptyItemRow(app);
            dr["ITEM_KEY"] = "EMAILEXTIDTEST";
            dr["EMAIL1"] = "Box@Dorneno.Test";
            // EMAIL1 is mixed case here; the lookup below uses lower case and an upper-cased
            // Message-ID.
            EmailAddress ea = new EmailAddress(null, dr);
            GaltaNiaDocument di = new GaltaNiaDocument { Application = app };
            Assert.True(di.NewItem(ItemModelTestsNew(app), "DOCUMENT"));
            Message msg = new Message(7, Mail("alice@allowed.test", "ext id", id, "x"), "127.0.0.1");
            Assert.True(Reception.RegisterMessageData(msg, di, ea, "INBOX"));
            Assert.Equal(di.ItemKey, Reception.ExistsInDatabase(app, "box@dorneno.test", "<" + id.ToUpperInvariant() + ">"));
            Assert.Equal((DornenoGlobal.MD5("BOX@DORNENO.TEST") + DornenoGlobal.MD5("<" + id.ToUpperInvariant() + ">")).ToUpperInvariant(),
                ParamSql.First(app, "SELECT IT_EXTID FROM ITEM WHERE ITEM_KEY = @p0", di.ItemKey));
            // The Message built from the MimeMessage holds temporary files, which are removed at
            // the end.
            msg.RemoveTempFiles();
        }

        [Fact] // refused senders: allowed list by address or domain; one reply per message ID, kept in SENTDENYMSGIDS
        public void DenyRulesAndRepliedIdsAreKept()
        {
            App app = NewApp("127.0.0.1:2525");
            System.Data.DataRow dr = EmptyItemRow(app);
            dr["ITEM_KEY"] = "EMAILDENYTEST";
            dr["TEXT8"] = "@allowed.test; boss@other.test";
            EmailAddress ea = new EmailAddress(null, dr);
            Assert.True(ea.IsSenderAllowed("x@ALLOWED.test"));
            Assert.True(ea.IsSenderAllowed("boss@other.test"));
            Assert.False(ea.IsSenderAllowed("x@other.test"));
            dr["TEXT8"] = "";
            // An empty list allows every sender.
            Assert.True(new EmailAddress(null, dr).IsSenderAllowed("anyone@any.test"));

            string id = "<" + Guid.NewGuid().ToString("N") + "@other.test>";
            Reception r = new Reception(app);
            // Each check records the value it is given: false the first time, true after that.
            Assert.False(r.SentDenyMessageForID(id));
            Assert.True(r.SentDenyMessageForID(id));
            Assert.False(r.SentDenyMessageToAddress("x@other.test"));
            Assert.True(r.SentDenyMessageToAddress("x@other.test"));
            // Only message ids are saved, so the new Reception still knows the id but has
            // forgotten the address.
            r.SaveDenyMessageIDs();
            Reception r2 = new Reception(app);
            Assert.True(r2.SentDenyMessageForID(id));
            Assert.False(r2.SentDenyMessageToAddress("x@other.test"));
        }
    }
}
