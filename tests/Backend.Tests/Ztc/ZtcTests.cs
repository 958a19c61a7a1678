/*
 * Runs the ZTC sync service and the case-result form against a database that Reset reloads from a
 * script before each test. Sync calls the service's private Process method. OpenForm injects the
 * App into the form and shows it, and Get and Call reach the form's private fields and handlers
 * through reflection. The tests then check the case type XML stored in global memos and the result
 * columns the form writes on the sample cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.Ztc.D5SyncService;
using SetCaseResultProperties;
using Xunit;

namespace Backend.Tests.Ztc
{
    // 011's ZTC sync service and 031's SetCaseResultProperties on the test database (Data/Ztc/ztc-cases.sql:
    // cases ZTCTCASE1..4) against the ZTC stand-in stubs/ZtcService (.ci/services/ztc.sh, 127.0.0.1:5071).
    // WinForms under xvfb-run (.ci/test).
    public class ZtcTests
    {
        private const string VersionA = "7d1f0a00-0000-4000-8000-0000000000a1";

        private static App Reset()
        {
            App app = new App(App.GetDornenoAdminIniPath());
            Assert.True(app.DataConn.SqlExec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Ztc", "ztc-cases.sql"))) >= 0);
            // The assertion only requires that the script run did not return a negative count.
            return new App(App.GetDornenoAdminIniPath()); // reads the settings the script wrote
        }

        /// <summary>
        /// A fresh service instance is created on each call, so no service state carries over
        /// between passes.
        /// </summary>
        private static void Sync(App app) => typeof(D5SyncService).GetMethod("Process", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new D5SyncService(), new object[] { app });

        private static object Get(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        private static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        /// <summary>
        /// Field values are compared as strings, so an unset column is checked as "".
        /// </summary>
        private static string Field(App app, string key, string field) => app.Item.QueryField(field, key);

        private static frmProcessResults OpenForm(App app)
        {
            // The static flags are read before Show and written back after it, so their value
            // after OpenForm matches the value before.
            App.InitFlags flags = App.InitializationFlags;
            frmProcessResults form = new frmProcessResults();
            form.GetType().GetField("m_App", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, app);
            form.Show(); // Load: the case types under ROOTCASETYPEKEY and "All"
            App.InitializationFlags = flags;
            return form;
        }

        [Fact] // J06
        public void ConsolePassStoresCaseTypesOfTheMapping()
        {
            App app = Reset();
            Sync(app);
            // After one pass, both mapped case type versions have their XML in a global memo.
            Assert.True(ZtcCommon.GetZtcXmlFromGlobalMemo(app, new Guid(VersionA), out string xml));
            Assert.StartsWith("<xmldata><CaseType VersionId=\"" + VersionA + "\"", xml);
            Assert.True(ZtcCommon.GetZtcXmlFromGlobalMemo(app, new Guid("7d1f0a00-0000-4000-8000-0000000000b1"), out xml));
        }

        [Fact]
        public void UnknownCustomerGetsNothingStored()
        {
            App app = Reset();
            app.DataConn.SqlExec("UPDATE GLOBAL_VAR SET SESSION_VALUE = '00000000-0000-4000-8000-000000000bad' WHERE SESSION_VARIABLE = 'ZTCCUSTOMERID'");
            // Sync gets a new App so that it reads the changed customer id.
            Sync(new App(App.GetDornenoAdminIniPath()));
            Assert.False(ZtcCommon.GetZtcXmlFromGlobalMemo(app, new Guid(VersionA), out _));
        }

        [Fact] // J30
        public void ProcessGivesFinishedCasesTheirResultAndShowsTotals()
        {
            App app = Reset();
            Sync(app);
            frmProcessResults form = OpenForm(app);
            string shown = null;
            // A WinForms timer ticks on the UI thread while the modal message box pumps messages,
            // so it can find the box, copy the private string field that holds "processed" and
            // close it. Without the timer, the click call would block.
            Timer t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (box == null) return;
                shown = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(box) as string).FirstOrDefault(x => x != null && x.Contains("processed"));
                box.Close();
            };
            t.Start();
            Call(form, "btnProcess_Click", form, EventArgs.Empty); // "All"
            t.Stop();
            form.Close();

            // Three case types, since "All" counts as one, with two cases processed and none
            // failed.
            Assert.Equal("Total no of case types: 3  \n 2 case(s) processed \n 0 case(s) failed", shown); // "All" counts as a case type
            Assert.Equal(new[] { "Verleend", "Vernietigen", "2", "Selectielijst gemeenten 2020, 1.1.2" }, new[] { "FUNCTION", "EMAIL2", "PHONE3", "TEXT2" }.Select(f => Field(app, "ZTCTCASE1", f)));
            Assert.StartsWith("2024-04-12", Convert.ToDateTime(Field(app, "ZTCTCASE1", "DATE3")).ToString("yyyy-MM-dd")); // decision's DATE2 + 42 days
            // Case 2's expected date is today plus 28 days, so this assertion depends on the day
            // of the run.
            Assert.Equal("Toegestaan|5|" + DateTime.Today.AddDays(28).ToString("yyyy-MM-dd"), Field(app, "ZTCTCASE2", "FUNCTION") + "|" + Field(app, "ZTCTCASE2", "PHONE3") + "|" + Convert.ToDateTime(Field(app, "ZTCTCASE2", "DATE3")).ToString("yyyy-MM-dd"));
            Assert.Equal("oude lijst", Field(app, "ZTCTCASE3", "TEXT2")); // handled already
            Assert.Equal("", Field(app, "ZTCTCASE4", "FUNCTION")); // not finished
        }

        [Fact]
        public void ReprocessTakesHandledCasesWhoseText2IsNotLikeTheFilter()
        {
            App app = Reset();
            Sync(app);
            // Marks case 1 as handled with a TEXT2 that matches the filter, so reprocessing should
            // leave it alone.
            app.DataConn.SqlExec("UPDATE ITEM SET `FUNCTION` = 'Verleend', EMAIL2 = 'x', PHONE3 = '9', TEXT2 = 'Selectielijst oud' WHERE ITEM_KEY = 'ZTCTCASE1'");
            frmProcessResults form = OpenForm(app);
            ((CheckBox)Get(form, "cbCasesWithEmail2Phone3")).Checked = true;
            ((CheckBox)Get(form, "cbIReprocesResult")).Checked = true;
            // Calls the private worker for book ZTCTBOOKA directly instead of through the button,
            // so no message box opens.
            Call(form, "GetMemoFiedForResult", "ZTCTBOOKA", "FUNCTION");
            form.Close();

            // Only case 3 is processed, because its TEXT2 "oude lijst" does not match the filter.
            Assert.Equal(1, (int)Get(form, "m_iProcessedCase"));
            Assert.Equal("Geweigerd|Bewaren|2|Selectielijst gemeenten 2020, 1.1.3", string.Join("|", new[] { "FUNCTION", "EMAIL2", "PHONE3", "TEXT2" }.Select(f => Field(app, "ZTCTCASE3", f))));
            Assert.Equal("9", Field(app, "ZTCTCASE1", "PHONE3")); // TEXT2 like %selectielijst%: left alone
        }

        [Fact]
        public void SelectionTableResultRoundsTermUpAndDatesObjectionFromLowestTerm()
        {
            App app = Reset();
            // A table value item whose result Verleend has retention term 25, and decisions with
            // reaction terms 0, 42 and 28.
            ParamSql.Exec(app, "INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, SUBJECT1, XMLDATA) VALUES ('ZTCTTABLEVALUE', 'ZTCTTABLE', 'TABLECON', 'Verleend', @p0)",
                "<Result><Checklists><Checklist><Result Description=\"Verleend\" RetentionType=\"Bewaren\" RetentionTerm=\"25\" SelectionList=\"Lijst 3\"/></Checklist></Checklists>"
                + "<CaseTypeDecisions><CaseTypeDecision><Decision Id=\"d1\" ReactionTerm=\"0\"/></CaseTypeDecision><CaseTypeDecision><Decision Id=\"d2\" ReactionTerm=\"42\"/></CaseTypeDecision>"
                + "<CaseTypeDecision><Decision Id=\"d3\" ReactionTerm=\"28\"/></CaseTypeDecision></CaseTypeDecisions></Result>");
            ZtcCommon.InsertZtcXmlIntoGlobalMemo(app, new Guid(VersionA), "<xmldata><CaseType VersionId=\"" + VersionA + "\"/></xmldata>");
            // The action class is created from the form's assembly with the App as its constructor
            // argument.
            object action = Activator.CreateInstance(typeof(frmProcessResults).Assembly.GetType("SetCaseResultProperties.CopieComputerAction"), app);
            // The second argument is a random Guid, and the last two are empty strings.
            Assert.True((bool)action.GetType().GetMethod("ProcessResult").Invoke(action, new object[] { "ZTCTCASE1", Guid.NewGuid().ToString(), "ZTCTTABLEVALUE", "", "" }));

            Assert.Equal("3", Field(app, "ZTCTCASE1", "PHONE3")); // 25 months
            // Of the terms 0, 42 and 28, the date uses 28 and not 0. 2024-03-01 plus 28 days is
            // 2024-03-29.
            Assert.Equal("2024-03-29", Convert.ToDateTime(Field(app, "ZTCTCASE1", "DATE3")).ToString("yyyy-MM-dd")); // DATE2 2024-03-01 + 28
        }
    }
}
