/*
 * Setup prepares the book item, its ZTC mapping, the case type's XML and an organisational unit.
 * Run then creates a case folder with a document, file, workflow instance and step in that book.
 * The folder is mapped to a Zaak and a case-type URL, and a partial Zaak body is applied back,
 * committed and read again from the database. Run ends with a status, a zaakobject stored and
 * mapped, a lookup of the closest version in a small DataSet, and a ValidatieFout built from a
 * model state. Setup must run first because the mappers read the mapping it stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Backend;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Dorneno.Zgw.Base.Models;
using Dorneno.Zgw.Drc.Mappers;
using Dorneno.Zgw.Zrc.Interfaces;
using Dorneno.Zgw.Zrc.Mappers;
using Newtonsoft.Json;

namespace Examples
{
    // J43: what the ZGW API host does with 022's mappers, on the test database of DornenoAdmin.ini.
    // A case-type book with its ZTC mapping and case type, a case in it → ZaakMapper.ToZaak → JSON;
    // a Zaak body → ToGaltaNia → the item's fields; StatusMapper, ZaakobjectenMapper, GetZaakTypeUrl,
    // 026's closest file version and 021's ValidatieFout from a model state.
    public static class ZgwMappers
    {
        /// <summary>
        /// Used as the book's item key and as casetype_id in the mapping, which ties folders in
        /// this book to that mapping.
        /// </summary>
        private const string Book = "ZGWEXAMPLEBOOK";
        /// <summary>
        /// Used as ztcid in the mapping, as VersionId in the case-type XML and as the key it is
        /// stored under, so all three stay equal.
        /// </summary>
        private const string CaseTypeVersion = "6f1c0e52-3c1e-4a57-9d1b-0a3b2c4d5e6f";

        public static void Run(string[] args)
        {
            var app = new App(App.GetDornenoAdminIniPath());
            Setup(app);
            // These root URLs are the ones passed to every mapper call below.
            var uriDict = new Dictionary<string, string>
            {
                ["zrcRootUri"] = "http://localhost/dorneno/v1/zrcapi",
                ["zaaktypenUrl"] = "http://localhost/ztc/api/v1",
                ["brcRootUri"] = "http://localhost/dorneno/v1/brcapi"
            };

            // a case in the book, with a document that has a file and a workflow step for its status
            var folder = (OGaltaNiaFolder)New(app, Book, "FOLDER");
            // Per the field map written in Setup: TEXT1 is identificatie, SUBJECT1 omschrijving,
            // DATE1 startdatum, TEXT2 status and TEXT4 the confidentiality field.
            folder.ItemDataRow["TEXT1"] = "ZAAK-2024-0001";
            folder.ItemDataRow["SUBJECT1"] = "Omgevingsvergunning Dorpsstraat 1";
            folder.ItemDataRow["DATE1"] = new DateTime(2024, 3, 1);
            // Equal to one Status Description in the case-type XML and to the step's TITLE set
            // below.
            folder.ItemDataRow["TEXT2"] = "In behandeling";
            folder.ItemDataRow["TEXT4"] = "beperkt openbaar";
            // The same code as the ORGUNIT row Setup writes.
            folder.ItemDataRow["SALUTATION"] = "BURGERZAKEN";
            folder.Commit();
            // Creates a document under the folder and a file under that document.
            New(app, New(app, folder.ItemKey, "DOCUMENT").ItemKey, "BLOB");
            // A workflow instance under the folder, and a step under the instance.
            var wfi = New(app, folder.ItemKey, "WORKFLOWINSTANCE");
            var step = New(app, wfi.ItemKey, "WORKFLOWLINKINSTANCE");
            step.ItemDataRow["TITLE"] = "In behandeling";
            step.Commit();

            // The folder is used through IGaltaNiaFolder, the type the ToZaak and ToStatus calls
            // are made on.
            ZaakExpanded zaak = ((IGaltaNiaFolder)folder).ToZaak(app, uriDict);
            // Null properties are left out of the printed JSON.
            Console.WriteLine("ToZaak:\n" + JsonConvert.SerializeObject(zaak, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            Console.WriteLine("GetZaakTypeUrl: " + ZaakMapper.GetZaakTypeUrl(folder, app, uriDict));

            // a PATCH body → the item's fields (the host commits)
            var body = JsonConvert.DeserializeObject<Zaak>(@"{""omschrijving"":""Omgevingsvergunning Dorpsstraat 1a"",""einddatumGepland"":""2024-06-30"",
                ""archiefnominatie"":""blijvend_bewaren"",""kenmerken"":[{""kenmerk"":""ZAAK-2024-0001"",""bron"":""MijnZaken#""},{""kenmerk"":""BV-77"",""bron"":""Bouwloket""}],
                ""zaakgeometrie"":{""type"":""Point"",""coordinates"":[5.12,52.09]}}");
            // With a partial update, the fields in the body map through the field map:
            // omschrijving to SUBJECT1, einddatumGepland to DATE3, archiefnominatie to TEXT5,
            // kenmerken to TEXT6 and bron to TEXT7. The host commits afterwards, so Commit is
            // called here.
            body.ToGaltaNia(folder, isPartialUpdate: true);
            folder.Commit();
            // A fresh item read by key shows what was stored, not the in-memory row.
            DataRow dr = GaltaNia.GetIGaltaNiaFromKey(folder.ItemKey, app).ItemDataRow;
            // ConvertNullToDate turns an empty DATE3 into a date value that can be formatted.
            Console.WriteLine("ToGaltaNia: SUBJECT1=" + dr["SUBJECT1"] + " DATE3=" + DornenoGlobal.ConvertNullToDate(dr["DATE3"]).ToString("yyyy-MM-dd")
                + " TEXT5=" + dr["TEXT5"] + " TEXT6=" + dr["TEXT6"] + " TEXT7=" + dr["TEXT7"] + " XMLDATA=" + dr["XMLDATA"]);

            StatusExpanded status = ((IGaltaNiaFolder)folder).ToStatus(app, uriDict);
            Console.WriteLine("ToStatus:\n" + JsonConvert.SerializeObject(status, Formatting.Indented));

            // A COBJECT item under the folder receives the zaakobject, with the folder key as its
            // case id. MEMO keeps the object's JSON, and the item is committed before it is mapped
            // back.
            var obj = New(app, folder.ItemKey, "COBJECT");
            var zaakObject = new ZaakObject { Object = new Uri("https://bag.example/api/panden/0363100012345678") };
            zaakObject.ToGaltaNia(obj, new Guid(folder.ItemKey));
            obj.ItemDataRow["MEMO"] = JsonConvert.SerializeObject(zaakObject);
            obj.Commit();
            Console.WriteLine("ZaakobjectenMapper: " + JsonConvert.SerializeObject(obj.ToZaakenObject(app, uriDict)));

            // A table with LastModified and Version columns. The three rows are one, two and three
            // versions apart in time.
            var versions = new DataSet();
            versions.Tables.Add().Columns.Add("LastModified", typeof(DateTime));
            versions.Tables[0].Columns.Add("Version", typeof(int));
            versions.Tables[0].Rows.Add(new DateTime(2024, 3, 1, 9, 0, 0), 1);
            versions.Tables[0].Rows.Add(new DateTime(2024, 3, 1, 11, 0, 0), 2);
            versions.Tables[0].Rows.Add(new DateTime(2024, 3, 2, 9, 0, 0), 3);
            // The time asked for lies one hour after version 1 and one hour before version 2, on
            // the same day.
            Console.WriteLine("GetVersionFileRowByClosestModifiedDate(2024-03-01 10:00) → version " + versions.GetVersionFileRowByClosestModifiedDate(new DateTime(2024, 3, 1, 10, 0, 0))["Version"]);

            // One error is given as a message and one as an exception, so both forms reach
            // ValidatieFout.
            var modelState = new System.Web.Http.ModelBinding.ModelStateDictionary();
            modelState.AddModelError("body.bronorganisatie", "Dit veld is vereist.");
            modelState.AddModelError("zaaktype", new FormatException("Geen geldige URL."));
            // Status, Code, Title, Detail and Instance are set after the constructor has read the
            // model state.
            Console.WriteLine("ValidatieFout: " + JsonConvert.SerializeObject(new ValidatieFout(modelState) { Status = 400, Code = "invalid", Title = "Invalid input.", Detail = "", Instance = "urn:uuid:" + Guid.NewGuid() }));
        }

        /// <summary>
        /// Creates an item of the given type under parent through the type factory. It throws
        /// InvalidOperationException when NewItem returns false, so callers never get an item that
        /// was not created.
        /// </summary>
        private static OGaltaNia New(App app, string parent, string type)
        {
            var item = (OGaltaNia)GaltaNia.GetIGaltaNiaFromType(type);
            item.Application = app;
            if (!item.NewItem(parent, type))
                throw new InvalidOperationException("could not create a " + type);
            return item;
        }

        // the book, its ZTC mapping (case type, field map), the case type's XML and an organisational unit
        private static void Setup(App app)
        {
            // The book is inserted only when its key has no item type, so running again does not
            // add it twice.
            if (app.Item.GetItemType(Book).Length == 0)
                ParamSql.Exec(app, "INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, TITLE) VALUES (@p0, 'CONTAINERMENU', 'CONTAINER', 'Omgevingsvergunningen')", Book);
            // One casetype element, then one fieldmap for each "zgw=dornenofield" pair, applied to
            // every case type ("*"). For example, "status=TEXT2" becomes zgwfield="status"
            // dornenofield="TEXT2".
            string map = "<mapping><casetype casetype_id=\"" + Book + "\" ztcid=\"" + CaseTypeVersion + "\"/>";
            foreach (var f in new[] { "identificatie=TEXT1", "omschrijving=SUBJECT1", "startdatum=DATE1", "einddatumGepland=DATE3", "status=TEXT2",
                "resultaat=TEXT3", "vertrouweiljkheidaanduiding=TEXT4", "archiefnominatie=TEXT5", "kenmerken=TEXT6", "bron=TEXT7",
                "zaak=TEXT1", "object=SUBJECT2", "objectType=TEXT8" })
                map += "<fieldmap casetype_id=\"*\" zgwfield=\"" + f.Split('=')[0] + "\" dornenofield=\"" + f.Split('=')[1] + "\"/>";
            // The whole ZTCMAPPING memo is replaced on each run.
            app.Config.SetGlobalMemo("ZTCMAPPING", map + "</mapping>", false);
            // The case type has three statuses, and one of them matches the folder's TEXT2 and the
            // step title.
            ZtcCommon.InsertZtcXmlIntoGlobalMemo(app, new Guid(CaseTypeVersion), "<xmldata><CaseType VersionId=\"" + CaseTypeVersion + "\"><Statusses>"
                + "<Status Description=\"Ontvangen\" Id=\"0b0d7a1e-0000-4000-8000-000000000001\"/><Status Description=\"In behandeling\" Id=\"0b0d7a1e-0000-4000-8000-000000000002\"/>"
                + "<Status Description=\"Afgehandeld\" Id=\"0b0d7a1e-0000-4000-8000-000000000003\"/></Statusses></CaseType></xmldata>");
            // REPLACE lets a rerun overwrite the unit instead of adding another one.
            app.DataConn.SqlExec("REPLACE INTO ORGUNIT (OU_CODE, OU_NAME, OU_RSIN) VALUES ('BURGERZAKEN', 'Burgerzaken', '002220647')");
        }
    }
}
