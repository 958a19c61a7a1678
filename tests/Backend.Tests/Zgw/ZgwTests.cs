/*
 * Checks, against the test database, how a folder case maps to and from a ZGW case (zaak), its
 * status and its field map, and how queued ZGW item events become notifications. The constructor
 * sets up shared state that every test needs: a book item, the global memo that maps ZGW fields to
 * item columns, the ZTC XML of one case type version with two statuses, and an organisation unit
 * with an RSIN. The Case helper creates and commits a folder in that book, and Fresh reloads it so
 * that assertions read stored values. The notification test sets the worker's private fields
 * through Set, skipping its licence check, and calls its private per-event method directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Dorneno.BackgroundServices.ContinuousBackgroundServices;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Dorneno.Zgw.Base;
using Dorneno.Zgw.Base.Clients;
using Dorneno.Zgw.Base.Services;
using Dorneno.Zgw.Common;
using Dorneno.Zgw.Drc.Mappers;
using Dorneno.Zgw.Events;
using Dorneno.Zgw.Exceptions;
using Dorneno.Zgw.Zrc.Interfaces;
using Dorneno.Zgw.Zrc.Mappers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Zgw
{
    // 022's mappers and 012's ZGW notifications on the test database: a case-type book ZGWTESTBOOK with
    // its ZTC mapping (global memo ZTCMAPPING) and case type. One class: the settings are shared.
    public class ZgwTests
    {
        private const string Book = "ZGWTESTBOOK";
        private const string Version = "a1c3e5f7-0000-4000-8000-00000000000a";
        private readonly App m_App = new App(App.GetDornenoAdminIniPath());
        private readonly Dictionary<string, string> m_Uris = new Dictionary<string, string> { ["zrcRootUri"] = "http://h/zrc", ["zaaktypenUrl"] = "http://h/ztc" };

        /// <summary>
        /// xUnit builds a new instance for each test, so each setup step must be repeatable without
        /// side effects.
        /// </summary>
        public ZgwTests()
        {
            // The book is inserted only when GetItemType returns an empty string, so a second run
            // does not try to insert the same key again.
            if (m_App.Item.GetItemType(Book).Length == 0)
                ParamSql.Exec(m_App, "INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY) VALUES (@p0, 'CONTAINERMENU', 'CONTAINER')", Book);
            // For identificatie the memo holds a wildcard row to TEXT2 and a book row to TEXT1.
            // FieldMapPrefersTheBookAndFallsBackToColumns expects TEXT1. The other fields map
            // status to TEXT3, resultaat to TEXT4, einddatumGepland to DATE3, kenmerken to TEXT6,
            // bron to TEXT7 and confidentiality to TEXT5.
            m_App.Config.SetGlobalMemo("ZTCMAPPING", "<mapping><casetype casetype_id=\"" + Book + "\" ztcid=\"" + Version + "\"/>"
                + "<fieldmap casetype_id=\"*\" zgwfield=\"identificatie\" dornenofield=\"TEXT2\"/><fieldmap casetype_id=\"" + Book + "\" zgwfield=\"identificatie\" dornenofield=\"TEXT1\"/>"
                + "<fieldmap casetype_id=\"*\" zgwfield=\"status\" dornenofield=\"TEXT3\"/><fieldmap casetype_id=\"*\" zgwfield=\"resultaat\" dornenofield=\"TEXT4\"/><fieldmap casetype_id=\"*\" zgwfield=\"einddatumGepland\" dornenofield=\"DATE3\"/>"
                + "<fieldmap casetype_id=\"*\" zgwfield=\"kenmerken\" dornenofield=\"TEXT6\"/><fieldmap casetype_id=\"*\" zgwfield=\"bron\" dornenofield=\"TEXT7\"/>"
                + "<fieldmap casetype_id=\"*\" zgwfield=\"vertrouweiljkheidaanduiding\" dornenofield=\"TEXT5\"/></mapping>", false);
            // ToStatus looks up the case's status text among these two statuses, "Nieuw" and
            // "Klaar". A status text outside them makes it throw.
            ZtcCommon.InsertZtcXmlIntoGlobalMemo(m_App, new Guid(Version), "<xmldata><CaseType VersionId=\"" + Version + "\"><Statusses>"
                + "<Status Description=\"Nieuw\" Id=\"a1c3e5f7-0000-4000-8000-000000000001\"/><Status Description=\"Klaar\" Id=\"a1c3e5f7-0000-4000-8000-000000000002\"/></Statusses></CaseType></xmldata>");
            // REPLACE keeps the row unique across runs. Its RSIN 123456782 is the bronorganisatie
            // that maps back to OU code ZGWTESTOU.
            m_App.DataConn.SqlExec("REPLACE INTO ORGUNIT (OU_CODE, OU_RSIN) VALUES ('ZGWTESTOU', '123456782')");
        }

        /// <summary>
        /// Creates and commits a folder in the book, with TEXT1 as identificatie and TEXT3 as
        /// status. The Assert.True calls make a failed create or commit stop the test at once.
        /// </summary>
        private OGaltaNia Case(string identificatie = "Z-1", string status = "Nieuw")
        {
            var f = (OGaltaNia)GaltaNia.GetIGaltaNiaFromType("FOLDER");
            f.Application = m_App;
            Assert.True(f.NewItem(Book, "FOLDER"));
            f.ItemDataRow["TEXT1"] = identificatie;
            f.ItemDataRow["TEXT3"] = status;
            Assert.True(f.Commit());
            return f;
        }

        /// <summary>
        /// Loads the item again by key, so values are read back from the database and not from the
        /// in-memory row.
        /// </summary>
        private IGaltaNiaFolder Fresh(OGaltaNia f) => (IGaltaNiaFolder)GaltaNia.GetIGaltaNiaFromKey(f.ItemKey, m_App);

        [Fact] // J43
        public void CaseMapsToZaakAndBack()
        {
            var f = Case();
            f.ItemDataRow["TEXT5"] = "beperkt openbaar";
            // The case type URL is zaaktypenUrl plus "/zaaktypen/" plus the version that the
            // mapping gives the book. The case URL is zrcRootUri plus "/zaken/" plus the item key
            // parsed as a Guid.
            ZaakExpanded zaak = ((IGaltaNiaFolder)f).ToZaak(m_App, m_Uris);
            Assert.Equal("Z-1", zaak.Identificatie);
            Assert.Equal(ZaakVertrouwelijkheidaanduiding.beperkt_openbaar, zaak.Vertrouwelijkheidaanduiding);
            Assert.Equal("http://h/ztc/zaaktypen/" + Version, zaak.Zaaktype);
            Assert.Equal("http://h/zrc/zaken/" + new Guid(f.ItemKey), zaak.Url);

            // Newtonsoft accepts single-quoted JSON. Only three properties are sent.
            var body = JObject.Parse("{'bronorganisatie':'123456782','einddatumGepland':'2024-06-30','zaakgeometrie':{'type':'Point','coordinates':[5,52]}}").ToObject<Zaak>();
            // Because isPartialUpdate is true, identificatie and status, which are absent from the
            // body, keep their values. The RSIN resolves to ZGWTESTOU in SALUTATION, and the
            // planned end date goes to DATE3.
            body.ToGaltaNia(f, isPartialUpdate: true);
            Assert.True(f.Commit());
            var again = Fresh(f);
            Assert.Equal("ZGWTESTOU", again.ItemDataRow["SALUTATION"]);
            Assert.Equal(new DateTime(2024, 6, 30), again.ItemDataRow["DATE3"]);
            Assert.Equal("Point", (string)again.ToZaak(m_App, m_Uris).Zaakgeometrie["type"]);

            // a second geometry replaces the stored one
            JObject.Parse("{'zaakgeometrie':{'type':'Point','coordinates':[6,53]}}").ToObject<Zaak>().ToGaltaNia(f, isPartialUpdate: true);
            Assert.True(f.Commit());
            // Coordinate 6 rather than 5 shows the second geometry replaced the first.
            Assert.Equal(6, (int)Fresh(f).ToZaak(m_App, m_Uris).Zaakgeometrie["coordinates"][0]);
        }

        [Fact] // J24
        public void NotificationsAreSentAndEventsDeleted()
        {
            // the worker's run stops at the licence check
            string id = DornenoGlobal.DornenoGetUID();
            // Runs the service by process id. The status text read back afterwards shows where the
            // run stopped.
            ParamSql.Exec(m_App, "INSERT INTO BACKGROUNDPROCESS (PROCESS_ID, PROCESS_NAME) VALUES (@p0, 'DECOSZGWNOTIFICATIONSERVICE')", id);
            new DornenoContinuousBackgroundProcessStarter().RunBackgroundProcessFromGuid(id);
            Assert.Equal("NOT_ENABLED", ParamSql.First(m_App, "SELECT STATUS_TEXT FROM BACKGROUNDPROCESS WHERE PROCESS_ID = @p0", id));

            // behind the check: the licensed branch of Initialize, then the work of Work's loop
            foreach (var kv in new Dictionary<string, string> { ["ZGWNRCAPIROOTURL"] = "http://127.0.0.1:5051/api/v1", ["ZGWTOKENURL"] = "http://127.0.0.1:5051/token",
                ["ZGWNRCCLIENTID"] = "dorneno-zgw", ["ZGWZTCAPIROOTURL"] = "http://h/ztc", ["ZGWNRCCLIENTSECRET"] = "nrc-standin-secret" })
                ParamSql.Exec(m_App, "REPLACE INTO GLOBAL_VAR VALUES (@p0, @p1)", kv.Key, kv.Value);
            // A new App is created after the global variables are written, so its configuration
            // holds the NRC and ZTC roots set above.
            var app = new App(App.GetDornenoAdminIniPath());
            var process = new DornenoContinuousProcessZgwNotifications();
            var http = new HttpService();
            var token = new TokenService();
            var items = new ZgwItemService(new ZtcClient(http, token));
            // Only these private fields are set. Set throws MissingFieldException if a name does
            // not match.
            items.InitServiceFromController(new ServiceContext { App = app });
            Set(process, "m_App", app);
            Set(process, "m_tokenSvc", token);
            Set(process, "m_nrcClient", new NrcClient(app.Config, http));
            Set(process, "m_zgwItemSvc", items);

            var f = Case();
            // Two valid events for the new case: a create, and an update whose data names TEXT3
            // (the status column) with value Klaar. A third event carries an item key that cannot
            // be parsed as a Guid.
            string ok1 = Event("Create", f.ItemKey, null), ok2 = Event("Update", f.ItemKey, "x\u0002TEXT3\u0003Klaar\u0002SUBJECT1\u0003y"), bad = Event("Update", "NOTAGUID", null);
            var queue = new ItemEvent(app);
            // Keeps only the three events created here, so other queued rows are neither processed
            // nor deleted.
            foreach (DataRow row in queue.GetItemEvents().Rows.Cast<DataRow>().Where(r => new[] { ok1, ok2, bad }.Contains((string)r["ITEMEVENT_KEY"])))
            {
                bool sent = (bool)process.GetType().GetMethod("ProcessNotificationEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(process, new object[] { row });
                // The expected result is true for both valid events and false for the one with a
                // bad key.
                Assert.Equal((string)row["ITEMEVENT_KEY"] != bad, sent);
                // Each event is deleted after processing whatever the result. That is why the
                // count below is 0, while the bad event still leaves a failure row.
                queue.Delete((string)row["ITEMEVENT_KEY"]);
            }

            Assert.Equal("0", ParamSql.First(app, "SELECT COUNT(*) FROM ZGWITEMEVENT WHERE ITEMEVENT_KEY IN (@p0, @p1, @p2)", ok1, ok2, bad));
            Assert.Contains("Guid", ParamSql.First(app, "SELECT FAILED_REASON FROM ZGWITEMEVENTFAILED WHERE ITEMEVENT_KEY = @p0", bad));
            // Reads one JSON message per line and keeps those whose hoofdObject ends with this
            // case's Guid.
            var sentForCase = File.ReadAllLines("/tmp/nrcapi-notifications.jsonl").Select(JObject.Parse).Where(m => ((string)m["hoofdObject"]).EndsWith(new Guid(f.ItemKey).ToString())).ToList();
            // Takes the second-to-last segment of resourceUrl. For example ".../zaken/{guid}"
            // gives "zaken", which is then joined with the actie. The order expected is the
            // create, then a status notification and a case notification for the update.
            Assert.Equal(new[] { "zaken/Create", "statussen/Update", "zaken/Update" }, sentForCase.Select(m => Enumerable.Reverse(((string)m["resourceUrl"]).Split('/')).Skip(1).First() + "/" + m["actie"]));
            // This expected case type URL carries a "/v1/" segment that the ToZaak URL in
            // CaseMapsToZaakAndBack does not.
            Assert.Equal("http://h/ztc/v1/zaaktypen/" + Version, (string)sentForCase[0]["kenmerken"]["zaaktype"]);

            // a status notification that the NRC does not take leaves the event failed
            ParamSql.Exec(m_App, "REPLACE INTO GLOBAL_VAR VALUES ('ZGWNRCAPIROOTURL', 'http://127.0.0.1:1/api/v1')");
            Set(process, "m_nrcClient", new NrcClient(new App(App.GetDornenoAdminIniPath()).Config, http));
            string unsent = Event("Update", f.ItemKey, "x\u0002TEXT3\u0003Klaar");
            DataRow unsentRow = queue.GetItemEvents().Rows.Cast<DataRow>().Single(r => (string)r["ITEMEVENT_KEY"] == unsent);
            // With the changed root the status update is expected to fail, and one failure row to
            // be written for it.
            Assert.False((bool)process.GetType().GetMethod("ProcessNotificationEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(process, new object[] { unsentRow }));
            Assert.Equal("1", ParamSql.First(app, "SELECT COUNT(*) FROM ZGWITEMEVENTFAILED WHERE ITEMEVENT_KEY = @p0", unsent));
        }

        /// <summary>
        /// Adds a FOLDER event with the current timestamp to ZGWITEMEVENT and returns its new key.
        /// A null data value is passed through as given.
        /// </summary>
        private string Event(string type, string itemKey, string data)
        {
            string key = DornenoGlobal.DornenoGetUID();
            ParamSql.Exec(m_App, "INSERT INTO ZGWITEMEVENT (ITEMEVENT_KEY, EVENTTYPE_KEY, ITEMTYPE_KEY, ITEM_KEY, EVENT_TIMESTAMP, EVENT_DATA) VALUES (@p0, @p1, 'FOLDER', @p2, @p3, @p4)",
                key, type, itemKey, DornenoGlobal.TimestampString(), data);
            return key;
        }

        private static void Set(object o, string field, object value)
        {
            // Reflection does not return private fields declared on base classes when asked
            // through a derived type, so the loop tries each type up the chain.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) { fi.SetValue(o, value); return; }
            }
            throw new MissingFieldException(field);
        }

        [Fact]
        public void FieldMapPrefersTheBookAndFallsBackToColumns()
        {
            var f = Case("Z-2");
            // "identificatie" has a wildcard row and a book row, and the book row wins.
            Assert.Equal("TEXT1", f.GetDornenoFieldFromFieldMap("identificatie"));      // the book's row over "*"
            // A name with no map row that is a column name is returned unchanged. A name that is
            // neither gives "", a null value, or a BadRequestException when the field is required.
            Assert.Equal("ITEM_CREATED", f.GetDornenoFieldFromFieldMap("ITEM_CREATED"));
            Assert.Equal("", f.GetDornenoFieldFromFieldMap("omschrijving"));
            Assert.Null(f.GetStringDornenoFieldValueFromFieldMap("omschrijving"));
            Assert.Throws<BadRequestException>(() => f.GetStringDornenoFieldValueFromFieldMap("omschrijving", fieldIsRequired: true));
        }

        [Fact]
        public void PartialUpdateKeepsUnsentFieldsAndIgnoreEmptyFalseClears()
        {
            var f = Case();
            f.ItemDataRow["DATE3"] = new DateTime(2024, 1, 1);
            // A partial update with a null value leaves DATE3 at 2024-01-01. A full update with
            // ignoreEmpty false clears it to DBNull.
            f.SetItemFieldForFieldMap(null, "einddatumGepland", isPartialUpdate: true, ignoreEmpty: false);
            Assert.Equal(new DateTime(2024, 1, 1), f.ItemDataRow["DATE3"]);
            f.SetItemFieldForFieldMap(null, "einddatumGepland", isPartialUpdate: false, ignoreEmpty: false);
            Assert.Equal(DBNull.Value, f.ItemDataRow["DATE3"]);
        }

        [Fact]
        public void UnknownRsinIsABadRequest()
        {
            var f = Case();
            // No organisation unit has RSIN 999999999, so the mapping throws BadRequestException.
            Assert.Throws<BadRequestException>(() => new Zaak { Bronorganisatie = "999999999" }.ToGaltaNia(f, false));
        }

        [Fact]
        public void KenmerkWithTheZgwMarkIsSkipped()
        {
            var f = Case();
            // The first kenmerk is expected to be skipped, so TEXT6 and TEXT7 take K9 and Loket
            // from the second.
            new Zaak { Kenmerken = new List<ZaakKenmerk> { new ZaakKenmerk { Kenmerk = "Z-1", Bron = "MijnZaken#" }, new ZaakKenmerk { Kenmerk = "K9", Bron = "Loket" } } }.ToGaltaNia(f, true);
            Assert.Equal("K9", f.ItemDataRow["TEXT6"]);
            Assert.Equal("Loket", f.ItemDataRow["TEXT7"]);
        }

        [Fact]
        public void StatusNotInTheCaseTypeIsABadRequest()
        {
            // "Onbekend" is not a status of the case type. In the second call, the id of "Klaar"
            // is passed for a case whose status is "Nieuw", and that too is expected to throw.
            Assert.Throws<BadRequestException>(() => ((IGaltaNiaFolder)Case(status: "Onbekend")).ToStatus(m_App, m_Uris));
            Assert.Throws<BadRequestException>(() => ((IGaltaNiaFolder)Case()).ToStatus(m_App, m_Uris, "a1c3e5f7-0000-4000-8000-000000000002"));
        }

        [Fact]
        public void StatusDateComesFromTheLastMatchingAuditRecord()
        {
            var f = Case(status: "Klaar");
            // Two modify audit records that both name TEXT3 = Klaar, on 2024-05-01 and 2024-05-03
            // at 10:00. The status date is expected from the later one.
            foreach (var day in new[] { 1, 3 })
                ParamSql.Exec(m_App, "INSERT INTO AUDIT (AUDIT_KEY, AUDIT_DATE, AUDIT_TYPE, AUDIT_RECORD_KEY, AUDIT_DETAILS) VALUES (@p0, @p1, 'AUDIT_MODIFY', @p2, @p3)",
                    DornenoGlobal.DornenoGetUID(), new DateTime(2024, 5, day, 10, 0, 0), f.ItemKey, "TEXT1=x\u0001TEXT3 = Klaar");
            StatusExpanded status = ((IGaltaNiaFolder)f).ToStatus(m_App, m_Uris);
            Assert.Equal(new DateTime(2024, 5, 3, 10, 0, 0), status.DatumStatusGezet.DateTime);
            Assert.True(status.IndicatieLaatstGezetteStatus);
        }

        [Fact]
        public void ClosestVersionRowTiesGoToTheLaterRow()
        {
            var ds = new DataSet();
            DataTable dt = ds.Tables.Add();
            dt.Columns.Add("LastModified", typeof(DateTime));
            dt.Rows.Add(new DateTime(2024, 1, 1, 9, 0, 0));
            dt.Rows.Add(new DateTime(2024, 1, 1, 11, 0, 0));
            // The 10:00 target is one hour from both 09:00 and 11:00. On a tie the later row,
            // index 1, is returned. A DataSet with no tables gives null.
            Assert.Same(dt.Rows[1], ds.GetVersionFileRowByClosestModifiedDate(new DateTime(2024, 1, 1, 10, 0, 0)));
            Assert.Null(new DataSet().GetVersionFileRowByClosestModifiedDate(DateTime.Now));
        }
    }
}
