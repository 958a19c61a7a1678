/*
 * Runs a Windows Forms tool that loads the case-type folders under a configured root and then
 * re-runs result processing for the case folders of one or all of those types. The load handler
 * opens the application object and fills the combo box with an extra "All" row at the top. The
 * Process button picks the result column name by database provider and calls GetMemoFiedForResult
 * for the selected key, or for every row of the combo table. GetMemoFiedForResult gets its case
 * query from GetSQlCasesFromCaseType and follows each case to its workflow instance and link
 * instance. It then passes that link instance's invoked memo to ProcessResult, except that in
 * reprocess mode cases that already have a result go to CorrectText2. The processed and failed
 * counters are shared fields that these methods raise; they are shown in the summary and then
 * cleared in the click handler's finally block.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Exchange;
using Dorneno.DornenoApp.Exchange.Generic;
using Dorneno.Ztc.ComputerActions;
using Dorneno.DornenoApp.Workflow;
using static Dorneno.DornenoApp.Item;
using Dorneno.DornenoApp.Workflow;
using Dorneno.GaltaNia;


namespace SetCaseResultProperties
{
    /// <summary>
    /// All database work runs synchronously inside the Process click handler on the UI thread, and
    /// each query and computer action goes through m_App.
    /// </summary>
    public class frmProcessResults : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created once in the load handler from the admin ini path, with the AppId set right after
        /// construction.
        /// </summary>
        private Dorneno.DornenoApp.App m_App;
        /// <summary>
        /// Case-type count shown in the summary. After a load or an "All" run it is the table's row
        /// count, which includes the "All" row; for a single case type it is 1.
        /// </summary>
        int iTotalCasesTypes = 0;
        /// <summary>
        /// Case-type rows (ITEM_KEY, TEXT1) bound to the combo box, with a made-up "All" row
        /// inserted at index 0.
        /// </summary>
        DataSet m_dsCaseTypes;
        /// <summary>
        /// Raised when a result action returns true, and also by CorrectText2 when TEXT2 changes;
        /// the click handler's finally resets it to zero after the summary is shown.
        /// </summary>
        private int m_iProcessedCase = 0;
        /// <summary>
        /// Raised when ProcessResult returns false; a case whose memo is empty is counted in
        /// neither counter.
        /// </summary>
        private int m_iFailedCases = 0;

        private System.ComponentModel.IContainer components;
        private ProgressBar pbRetentionProgressBar;
        private Button btnProcess;
        private Label label1;
        private ComboBox cmbSourceBooks;
        private CheckBox cbCasesWithEmail2Phone3;
        private TextBox tbTEXT2NotLike;
        private Label label2;
        private CheckBox cbIReprocesResult;

        /// <summary>
        /// Value/text pair whose ToString returns the text, so a ComboBox holding it shows Text.
        /// </summary>
        private class ComboBoxItem
        {
            private string m_value;
            private string m_text;
            public string Value { set { m_value = value; } get { return m_value; } }
            public string Text { set { m_text = value; } get { return m_text; } }
            public override string ToString()
            {
                return this.m_text;
            }
        };

        public frmProcessResults()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Sets up tracing and the application object, then fills the case-type combo; any
        /// exception is traced and reported in a message box.
        /// </summary>
        private void frmProcessResults_Load(object sender, System.EventArgs e)
        {
            try
            {
                DbSession.LogSqlInConsole = false;
                // Configure tracing
                App.ConfigureTracing("SetCaseResultProperties", AppDomain.CurrentDomain.BaseDirectory);

                // Minimal initialization flags must be set before the App instance below is
                // constructed.
                App.InitializationFlags = Dorneno.DornenoApp.App.InitFlags.Minimal;
                Trace.WriteLine("Set Case Result Properties Tool Started...");
                // The null check keeps a second Load from creating another App.
                if (m_App == null)
                {
                    m_App = new Dorneno.DornenoApp.App(Dorneno.DornenoApp.App.GetDornenoAdminIniPath());
                    m_App.AppId = "SetCaseResultProperties";
                }
                // With no database the handler returns early and leaves the combo box unbound and
                // empty.
                if (m_App.DataConn.DatabaseConnectionError)
                {
                    Trace.WriteLine(String.Format("Database is not available: {0}", m_App.DataConn.DatabaseConnectionErrorMessage));
                    return;
                }
                if (m_App != null)
                {
                    // With no ROOTCASETYPEKEY configured, the combo stays empty and nothing can be
                    // processed.
                    string sCaseFolderKey = m_App.Config.GetGlobalConfigVar("ROOTCASETYPEKEY", string.Empty);
                    if (!string.IsNullOrEmpty(sCaseFolderKey))
                    {
                        cmbSourceBooks.DisplayMember = "TEXT1";
                        cmbSourceBooks.ValueMember = "ITEM_KEY";
                        m_dsCaseTypes = new DataSet();
                        // Case types are the undeleted container folders directly under the root
                        // key, sorted by their display text.
                        string sSql = " SELECT ITEM_KEY,TEXT1 FROM ITEM WHERE IT_PARENT_KEY = " + m_App.DataConn.SqlEncode(sCaseFolderKey) + " AND ITEMTYPE_KEY = 'CONTAINER' AND ITEMTYPE_KEY2 = 'FOLDER' AND ITEM_DELETED IS NULL ORDER BY TEXT1 ";
                        m_App.DataConn.SqlQuery(sSql, m_dsCaseTypes, "ITEM",Dorneno.DornenoApp.Db.Index.ITEM_CONTAINERITEMS);
                        if (m_dsCaseTypes.Tables != null && m_dsCaseTypes.Tables.Count > 0 && m_dsCaseTypes.Tables[0].Rows.Count > 0)
                        {
                            // The "All" row is added only when at least one case type exists, and
                            // its ITEM_KEY "All" is what the click handler tests for.
                            DataRow drTemp = m_dsCaseTypes.Tables[0].NewRow();
                            (drTemp)["TEXT1"] = "All";
                            (drTemp)["ITEM_KEY"] = "All";
                            m_dsCaseTypes.Tables[0].Rows.InsertAt(drTemp, 0);
                            cmbSourceBooks.DataSource = m_dsCaseTypes.Tables[0];
                            cmbSourceBooks.SelectedIndex = 0;
                            // For example, three case types plus "All" give 4 here.
                            iTotalCasesTypes = m_dsCaseTypes.Tables[0].Rows.Count;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                MessageBox.Show("Error while loading Casetypes ", "Process Result", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// Locks the inputs, processes one or all case types while stepping the progress bar, shows
        /// the totals, and then always unlocks the form and resets the counters in finally.
        /// </summary>
        private void btnProcess_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty selection skips all work, but finally still runs.
                string sSelectedValue = DornenoGlobal.ConvertNullAndTrim(cmbSourceBooks.SelectedValue);
                if (!string.IsNullOrEmpty(sSelectedValue))
                {
                    btnProcess.Enabled = false;
                    cmbSourceBooks.Enabled = false;
                    // The per-case result column is named DFUNCTION on SqlClient and FUNCTION on
                    // other providers; it is passed down into the SQL and used to read the reader
                    // row.
                    string sFunction = "FUNCTION";
                    if (m_App.DataConn.DbType == Dorneno.DornenoApp.Db.DbProvider.SqlClient)
                    {
                        sFunction = "DFUNCTION";
                    }
                    pbRetentionProgressBar.Value = 0;
                    pbRetentionProgressBar.Step = 1;
                    pbRetentionProgressBar.Visible = true;    
                    string sItemKey = string.Empty;
                    // Case-insensitive match on the "All" row's key.
                    if ((string.Compare(sSelectedValue, "All",true) == 0))
                    {
                        if (m_dsCaseTypes.Tables != null && m_dsCaseTypes.Tables.Count > 0 && m_dsCaseTypes.Tables[0].Rows.Count > 0)
                        {
                            // Maximum is the full row count, so the bar fills one step per row,
                            // the "All" row included.
                            pbRetentionProgressBar.Maximum = m_dsCaseTypes.Tables[0].Rows.Count;
                            iTotalCasesTypes = m_dsCaseTypes.Tables[0].Rows.Count;
                            // Every row is visited, the "All" row too, whose key "All" is passed
                            // to GetMemoFiedForResult like any other key.
                            foreach( DataRow dr in m_dsCaseTypes.Tables[0].Rows)
                            {
                                sItemKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                                if (!string.IsNullOrEmpty(sItemKey))
                                {
                                     // Each call adds to the shared counters, so the summary holds
                                     // totals over all case types.
                                     GetMemoFiedForResult(sItemKey, sFunction);                            
                                }
                                pbRetentionProgressBar.PerformStep(); 
                            }
                            pbRetentionProgressBar.Value = pbRetentionProgressBar.Maximum;
                        }
                    }
                    else
                    {
                        // A single case type uses a bar with one step.
                        pbRetentionProgressBar.Maximum = 1;
                        iTotalCasesTypes = 1;
                        sItemKey = DornenoGlobal.ConvertNullAndTrim(cmbSourceBooks.SelectedValue);
                        if (!string.IsNullOrEmpty(sItemKey))
                        {
                            GetMemoFiedForResult(sItemKey, sFunction);                            
                        }
                        pbRetentionProgressBar.PerformStep();
                        pbRetentionProgressBar.Value = pbRetentionProgressBar.Maximum; 
                    }
                    // Counters are read here before finally clears them.
                    MessageBox.Show
                        (
                        string.Format
                            (
                            "Total no of case types: {0}  \n {1} case(s) processed \n {2} case(s) failed",
                            DornenoGlobal.ConvertNullAndTrim(iTotalCasesTypes),
                            DornenoGlobal.ConvertNullAndTrim(m_iProcessedCase),
                            DornenoGlobal.ConvertNullAndTrim(m_iFailedCases)
                            ),
                         "Process Result",
                         MessageBoxButtons.OK,
                         MessageBoxIcon.Information
                         );
                 }
                return;
            
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
                return;
            }
            finally
            {
                // The controls are re-enabled and the counters reset even when an exception was
                // traced.
                btnProcess.Enabled = true;
                cmbSourceBooks.Enabled = true;
                pbRetentionProgressBar.Visible = false;
                pbRetentionProgressBar.Value = 0;
                m_iProcessedCase = 0;
                m_iFailedCases = 0;
            }
        }

        /// <summary>
        /// Pulls the workflow key, result item key, origin and intervention key out of the memo
        /// text and runs the Ztc result action with them. It returns that action's result, or false
        /// when anything throws.
        /// </summary>
        private bool ProcessResult(string sMemoXml)
        {
            string[] sArrElements;
            string sWFKey = string.Empty;
            string sItemKey = string.Empty; 
            string sInterventionKey = string.Empty;
            string sOrigin = string.Empty;
            bool blResult = false;        
            try
            {
                Trace.WriteLine(string.Format("sMemoXml : {0} ", sMemoXml ));

                // Splitting on braces and commas puts the values inside the first brace group at
                // index 1 onward; for example "x{'a','b','c','d','e'}" gives "'a'" at 1, "'b'" at
                // 2, "'c'" at 3 and "'e'" at 5.
                sArrElements = sMemoXml.Split(new char[] { '{', '}', ',' });
                if (sArrElements != null && sArrElements.Length > 0)
                {
                    // Index 4 is skipped. A memo with fewer than six pieces throws here, and the
                    // catch below turns that into a false result.
                    sWFKey = sArrElements[1].Replace("'", "");
                    sItemKey = sArrElements[2].Replace("'", "");
                    sOrigin = sArrElements[3].Replace("'", "");
                    sInterventionKey = sArrElements[5].Replace("'", "");
          
                    Trace.WriteLine("Result Id : {0}",sItemKey);

                    // Installs a new HttpContext whose response goes to a StringWriter, so
                    // HttpContext.Current is not null while the action runs.
                    HttpContext.Current = new HttpContext(new SimpleWorkerRequest(string.Empty, string.Empty, String.Empty, null, new StringWriter()));
                    ZtcComputerAction objZtcComputerAction = new ZtcComputerAction(m_App);
                    // The fourth argument is always empty.
                    blResult = objZtcComputerAction.ProcessResult(sWFKey, sItemKey, sOrigin, String.Empty,sInterventionKey);
                }
            }
            catch (Exception ex)
            {
                // The click handler's finally also re-enables these controls.
                Trace.Write(ex);
                btnProcess.Enabled = true;
                cmbSourceBooks.Enabled = true; 
            }
           return blResult;
        }

        /// <summary>
        /// Runs the case query for one case type and, for each case, follows case → workflow
        /// instance → workflow definition → its result-choice link → the instance's link for that
        /// result, then processes the chosen link instance's invoked memo. Errors in one case are
        /// traced and the loop goes on; a failing query is traced by the outer catch.
        /// </summary>
        private void GetMemoFiedForResult(string sCaseItemKey, string sFunction)
        {
            try
            {
                string sSQLGetCases = GetSQlCasesFromCaseType(sCaseItemKey, sFunction);
                IDataReader dbReader = null;
                SqlCommandParam objCommandParam = new SqlCommandParam();
                objCommandParam.Sql = sSQLGetCases;
                objCommandParam.IndexHint = Dorneno.DornenoApp.Db.Index.ITEM_CONTAINERITEMS;
                // The using block disposes the reader even if the loop throws.
                using (dbReader = m_App.DataConn.SqlQueryDataReader(objCommandParam))
                {
                    if (dbReader == null) return;
                    string sResultKey = string.Empty;
                    string sWFLInstanceKey = string.Empty;
                    string sSqlWFLInstance = string.Empty;
                    string sSqlWFKey = string.Empty;
                    string sWFInstanceItemKey = string.Empty;
                    int iSequence = 0;
                    string sNxtLinkInstanceKey = string.Empty;
                    string sMemoXml = string.Empty;
                    string sSqlResult = string.Empty;
                    IGaltaNiaWFLinkInstance objWFlinkInstance = null;
                    string sResultDesc = string.Empty;


                    // The working variables are reset at the top of each case so that values from
                    // the previous case cannot leak into later steps.
                    while (dbReader.Read())
                    {
                        try
                        {
                            sResultKey = string.Empty;
                            sWFLInstanceKey = string.Empty;
                            sSqlWFLInstance = string.Empty;
                            sSqlWFKey = string.Empty;
                            sWFInstanceItemKey = string.Empty;
                            iSequence = 0;
                            sNxtLinkInstanceKey = string.Empty;
                            string sItemKey = DornenoGlobal.ConvertNullAndTrim(dbReader["ITEM_KEY"]);
                            Trace.WriteLine(string.Format("Processing case : {0}", sItemKey ));

                            String sItemTypeKeyToArchive = m_App.Item.GetItemType(sItemKey);
                            // The workflow instance is the undeleted WORKFLOWINSTANCE child whose
                            // relation type is the case's item type plus "WF"; instances under one
                            // fixed parent are left out, and only the first key found is used.
                            sWFInstanceItemKey = "SELECT CHILD_KEY FROM ITEMREL, ITEM I WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(dbReader["ITEM_KEY"]) + " AND CHILD_TYPE='WORKFLOWINSTANCE' AND RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sItemTypeKeyToArchive + "WF") + " AND ITEMREL_DELETED IS NULL AND I.IT_PARENT_KEY != 'DECOSMANUALWORKFLOW' and CHILD_KEY=I.ITEM_KEY";
                            sWFLInstanceKey = m_App.DataConn.SqlFirstString(sWFInstanceItemKey, Dorneno.DornenoApp.Db.Index.ITEMREL_RELTYPE_KEY_CHILD_TYPE_ITEMREL_DELETED_CHILD_KEY);

                            Trace.WriteLine(string.Format("sWorkflowInstanceKey {0} :", sWFLInstanceKey));

                            // In reprocess mode CorrectText2 handles every case whose result
                            // column already holds a real value and returns true so the case is
                            // skipped here. Cases still marked as not yet known come back false
                            // and go through the normal path below.
                            if (cbIReprocesResult.Checked)
                            {
                                if (CorrectText2(dbReader, sItemKey, sFunction, sWFLInstanceKey))
                                {
                                    continue;
                                }
                            }

                            if (!string.IsNullOrEmpty(sWFLInstanceKey))
                            {
                                sResultKey = string.Empty;
                                // The instance's IT_PARENT_KEY is taken as its workflow definition
                                // key; sResultKey holds this key first and then the result link
                                // key.
                                string sSqlWFKeyOfInstance = "SELECT IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY= " + m_App.DataConn.SqlEncode(sWFLInstanceKey);
                                sResultKey = m_App.DataConn.SqlFirstString(sSqlWFKeyOfInstance);

                                Trace.WriteLine(string.Format("sWFKey {0} :", sResultKey));
                                    
                                    if (!string.IsNullOrEmpty(sResultKey))
                                    {
                                        // Replaces the workflow key with the key of that
                                        // workflow's result-choice link; an empty answer leaves
                                        // sSqlWFLInstance empty, so the later steps only trace.
                                        sResultKey = m_App.WorkFlow.FindChooseResultLink(sResultKey);
                                        Trace.WriteLine(string.Format("sResultLinkKey {0} :", sResultKey));
                                    }
                                    else
                                    {
                                        Trace.WriteLine("Work flow key is Empty");
                                    }
                                

                                if (!string.IsNullOrEmpty(sResultKey))
                                {
                                    // Picks the link instance that is both a child of the result
                                    // link and a child of this workflow instance, that is, the
                                    // instance's own run of the result link.
                                    sSqlWFLInstance = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY= " + m_App.DataConn.SqlEncode(sResultKey) + "AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND CHILD_KEY IN (SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sWFLInstanceKey) + ")";
                                }
                                else
                                {
                                    Trace.WriteLine("sResultLinkKey key is Empty");
                                }
                                if (!string.IsNullOrEmpty(sSqlWFLInstance))
                                {
                                    sSqlWFKey = m_App.DataConn.SqlFirstString(sSqlWFLInstance, Dorneno.DornenoApp.Db.Index.ITEMREL_RELTYPE_KEY_CHILD_TYPE_ITEMREL_DELETED_CHILD_KEY);
                                    Trace.WriteLine(string.Format("sWFLInstanceKey {0} :", sSqlWFKey));

                                }
                                else
                                {
                                    Trace.WriteLine("sSqlWFLInstance key is Empty");
                                }
                                if (!string.IsNullOrEmpty(sSqlWFKey))
                                {
                                    // Link instance objects come from the expiring cache; a
                                    // missing or non-existing instance silently skips the case.
                                    objWFlinkInstance = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sSqlWFKey, m_App, "WORKFLOWLINKINSTANCE") as IGaltaNiaWFLinkInstance;
                                    if ((objWFlinkInstance != null) && (objWFlinkInstance.Exists))
                                    {
                                        sResultDesc =string.Empty;
                                        sResultDesc = DornenoGlobal.ConvertNullAndTrim(objWFlinkInstance.ItemDataRow["TEXT5"]);
                                    
                                        Trace.WriteLine(string.Format("sResultDesc {0} :", sResultDesc));
                                        // TEXT5 equal to "True", ignoring case, means a single
                                        // result: that link instance's own invoked memo is
                                        // processed. Any other value means multiple results, and
                                        // the memo is taken from another link instance of the same
                                        // workflow instance.
                                        if (string.Compare(sResultDesc, "True", true) == 0)
                                        {
                                            Trace.WriteLine("single result");
                                           
                                            sMemoXml = string.Empty;
                                            // Only an invoked memo that is not empty is processed,
                                            // so such a case is counted in neither counter.
                                            sMemoXml = m_App.Item.GetMemoDataFromXml(objWFlinkInstance.ItemKey, MemoNode.Invoked);
                                            if (!string.IsNullOrEmpty(sMemoXml))
                                            {
                                                if (ProcessResult(sMemoXml))
                                                {
                                                    m_iProcessedCase++;
                                                    Trace.WriteLine(string.Format("Processed Case Item key {0} :", sItemKey));
                                                }
                                                else
                                                {
                                                    m_iFailedCases++;
                                                    Trace.WriteLine(string.Format("Falied Case Item key {0} :", sItemKey));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Trace.WriteLine("multiple results");
                                            // Loads all link-instance relations of the workflow
                                            // instance in SEQUENCE order to choose which link
                                            // instance's memo to process.
                                            using (DataSet dsWFLIRelType = new DataSet())
                                            {
                                                iSequence = 0;
                                                sNxtLinkInstanceKey = string.Empty;
                                                sMemoXml = string.Empty;
                                                sSqlResult = string.Empty;
                                                sSqlResult = "SELECT *  FROM  ITEMREL  WHERE PARENT_KEY= " + m_App.DataConn.SqlEncode(sWFLInstanceKey) + "AND CHILD_TYPE='WORKFLOWLINKINSTANCE' ORDER BY SEQUENCE ASC";
                                                m_App.DataConn.SqlQuery(sSqlResult, dsWFLIRelType, "ITEMREL", Dorneno.DornenoApp.Db.Index.ITEMREL_RELTYPE_KEY_CHILD_TYPE_ITEMREL_DELETED_CHILD_KEY);
                                                if ((dsWFLIRelType != null) && (dsWFLIRelType.Tables.Count > 0))
                                                {
                                                    // Looks for the current result link instance among
                                                    // those relations by CHILD_KEY.
                                                    DataRow[] drNxtLinkInstance = dsWFLIRelType.Tables[0].Select("CHILD_KEY ='"+DornenoGlobal.ConvertNullAndTrim(objWFlinkInstance.ItemDataRow["ITEM_KEY"])+"'");

                                                    if (drNxtLinkInstance != null && drNxtLinkInstance.Length > 0)
                                                    {
                                                        Trace.WriteLine(string.Format("before add sNxtLinkInstanceKey {0} :", DornenoGlobal.ConvertNullToInt32(drNxtLinkInstance[0]["SEQUENCE"])));
                                                        // When it is found, the target sequence is the row
                                                        // count minus one; for example five rows give
                                                        // SEQUENCE 4. When it is not found, iSequence stays
                                                        // 0.
                                                        iSequence = (DornenoGlobal.ConvertNullToInt32(dsWFLIRelType.Tables[0].Rows.Count)) - 1;
                                                     }

                                                    // The key is read from the first row whose SEQUENCE
                                                    // equals that number; if none matches, the key stays
                                                    // empty and the memo is not loaded.
                                                    DataRow[] drNxtLinkInstance1 = dsWFLIRelType.Tables[0].Select("SEQUENCE=" + iSequence);
                                                    if (drNxtLinkInstance1 != null && drNxtLinkInstance1.Length > 0)
                                                    {
                                                        Trace.WriteLine("drNxtLinkInstance.Length > 0");
                                                        sNxtLinkInstanceKey = DornenoGlobal.ConvertNullAndTrim(drNxtLinkInstance1[0]["CHILD_KEY"]);
                                                    }
                                                    Trace.WriteLine(string.Format("sNxtLinkInstanceKey {0} :", sNxtLinkInstanceKey));
                                                    
                                                    if (!string.IsNullOrEmpty(sNxtLinkInstanceKey))
                                                    {
                                                        sMemoXml = m_App.Item.GetMemoDataFromXml(sNxtLinkInstanceKey, MemoNode.Invoked);                                                        
                                                    }

                                                    Trace.WriteLine(string.Format("sMemoXml {0} >", sMemoXml));                                                     

                                                    // The single-result and multiple-result paths count
                                                    // results the same way.
                                                    if (!string.IsNullOrEmpty(sMemoXml))
                                                    {
                                                        if (ProcessResult(sMemoXml))
                                                        {
                                                            m_iProcessedCase++; 
                                                            Trace.WriteLine(string.Format("Processed Case Item key {0} :", sItemKey));
                                                        }
                                                        else
                                                        {
                                                            m_iFailedCases++;
                                                            Trace.WriteLine(string.Format("Falied Case Item key {0} :", sItemKey));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Trace.WriteLine(string.Format("Memo is Empty for sNxtLinkInstanceKey {0} :", sNxtLinkInstanceKey));
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    Trace.WriteLine("Work flow link instance key is Empty");
                                }
                            }
                            else
                            {
                                Trace.WriteLine("Work flow instance key is Empty");
                            }
                        }
                        catch (Exception ex1)
                        {
                            // A failure in one case ends only that case; the reader loop continues
                            // with the next row.
                            Trace.WriteLine(ex1);
                        }
                    }
                    dbReader.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures while building or running the case query end the whole case type, and
                // the caller moves on to the next one.
                Trace.Write(ex);
            }
        }
        /// <summary>
        /// Get Sql Query to select cases
        /// </summary>
        /// <param name="sCaseItemKey">Case type item key</param>
        /// <returns>Query </returns>
        private string GetSQlCasesFromCaseType(string sCaseItemKey, string sFunction)
        {
            // Base filter: undeleted FOLDER items under the case type whose PROCESSED flag is '1',
            // 'J' or 'Y'. The result column named by sFunction is selected so that CorrectText2
            // can read it from the reader.
            string sSQLGetCases = string.Format(
               "SELECT ITEM_KEY, TITLE, {2}, TEXT2 FROM ITEM WHERE IT_PARENT_KEY={0} AND ITEM.ITEMTYPE_KEY='FOLDER' AND ITEM.ITEM_DELETED IS NULL AND {1}  in('1','J','Y')",
               m_App.DataConn.SqlEncode(sCaseItemKey),
               m_App.DataConn.UpperWhenNeeded("ITEM.PROCESSED"), sFunction);
            // Without reprocess mode, only cases whose result is NULL or one of the three
            // not-yet-known texts are selected; the texts are compared against the uppercased
            // column where the provider needs it.
            if (!cbIReprocesResult.Checked)
            {
                sSQLGetCases += string.Format(" AND ({0} = 'NOT YET KNOWN' OR {0} = 'NOG GEEN RESULTAAT'  OR {0} = 'NOG NIET BEKEND'  OR {1} IS NULL)", m_App.DataConn.UpperWhenNeeded(sFunction), sFunction);
            }
            else if (!string.IsNullOrEmpty(tbTEXT2NotLike.Text))
            {
                // Reprocess mode with a pattern list: each part of the pipe-separated text becomes
                // an uppercased NOT LIKE test joined with AND, and cases with a NULL TEXT2 are
                // always kept.
                bool blFirstEntry = true;

                // Empty parts are skipped; for example the default "|%selectielijst%|" splits into
                // "", "%selectielijst%" and "", and produces one NOT LIKE ('%SELECTIELIJST%')
                // test.
                string[] asText2NotLike = tbTEXT2NotLike.Text.Split('|');

                sSQLGetCases += " AND ( TEXT2 IS NULL OR ( ";
                foreach (string text in asText2NotLike)
                {
                    string sTest = text.Trim();

                    if (!string.IsNullOrEmpty(sTest))
                    {
                        if (!blFirstEntry)
                        {
                            sSQLGetCases += " AND ";
                        }

                        sSQLGetCases += m_App.DataConn.UpperWhenNeeded("TEXT2") + " NOT LIKE (" + m_App.DataConn.SqlEncode(sTest.ToUpper()) + ")";
                        blFirstEntry = false;
                    }
                }
                // Closes both the inner group and the outer TEXT2 IS NULL OR group.
                sSQLGetCases += "))";
            }
            // Unless the EMAIL2/PHONE3 box is ticked, cases that have both EMAIL2 and PHONE3
            // filled are excluded. Reprocess mode can only be on while that box is ticked, so this
            // filter never applies in reprocess mode.
            if(!cbCasesWithEmail2Phone3.Checked)
            {
                sSQLGetCases += " AND (EMAIL2 IS NULL OR PHONE3 IS NULL)";
            }
            
            return sSQLGetCases;
        }

        /// <summary>
        /// Returns false only when the case's result column still holds a not-yet-known text, so
        /// the caller processes it normally. In every other case, including after a traced
        /// exception, it returns true and the caller skips the case.
        /// </summary>
        private bool CorrectText2(IDataReader dbReader, string sItemKey, string sFunction, string sWorkflowInstanceKey)
        {
            try
            {
                // Reads the current row of the caller's reader, so this must run before the reader
                // advances.
                string sFunctionValue = DornenoGlobal.ConvertNullAndTrim(dbReader[sFunction]);
                if (DornenoGlobal.ValueInPipeSeparatedList("|NOT YET KNOWN|NOG GEEN RESULTAAT|NOG NIET BEKEND|", sFunctionValue))
                {
                    return false;
                }

                using (DataSet dsCaseWf = new DataSet())
                {
                    string sMemoData = null;
                    string sText2Value = DornenoGlobal.ConvertNullAndTrim(dbReader["TEXT2"]);
                    string sTitle = DornenoGlobal.ConvertNullAndTrim(dbReader["TITLE"]);

                    if (!string.IsNullOrEmpty(sWorkflowInstanceKey))
                    {
                        // Finds the instance's link-instance items whose MEMO contains "Invoked
                        // ProcessResult" and whose PHONE3 is not ROLLEDBACK. Because the
                        // comparison uses <>, the OR IS NULL part keeps items whose PHONE3 is
                        // NULL; the first row by SEQUENCE is the one that is used.
                        string sSqlWFItemKey = string.Format("SELECT IT.ITEM_KEY FROM ITEMREL IR, ITEM IT " +
                            " WHERE IR.PARENT_KEY= {0} AND IR.CHILD_TYPE='WORKFLOWLINKINSTANCE' " +
                            "AND IR.CHILD_KEY = IT.ITEM_KEY " +
                            "AND ({1} <> 'ROLLEDBACK' OR IT.PHONE3 IS NULL) " +
                            "AND IT.MEMO LIKE ('%Invoked ProcessResult%') ORDER BY IR.SEQUENCE ASC",
                            m_App.DataConn.SqlEncode(sWorkflowInstanceKey),
                            m_App.DataConn.UpperWhenNeeded("IT.PHONE3"));

                        m_App.DataConn.SqlQuery(sSqlWFItemKey, dsCaseWf, "ITEMREL", Dorneno.DornenoApp.Db.Index.ITEMREL_RELTYPE_KEY_CHILD_TYPE_ITEMREL_DELETED_CHILD_KEY, "IR");
                    }

                    // With no workflow instance, or no matching link instance, control falls to
                    // the else-if branch below.
                    if (!string.IsNullOrEmpty(sWorkflowInstanceKey) && dsCaseWf != null && dsCaseWf.Tables.Count > 0 && dsCaseWf.Tables[0].Rows.Count > 0)
                    {

                        string sItemKeyOfProcessResult = DornenoGlobal.ConvertNullAndTrim(dsCaseWf.Tables[0].Rows[0]["ITEM_KEY"]);

                        if (!string.IsNullOrEmpty(sItemKeyOfProcessResult))
                        {
                            sMemoData = m_App.Item.GetMemoDataFromXml(sItemKeyOfProcessResult, MemoNode.Invoked);
                        }

                        if (!string.IsNullOrEmpty(sMemoData))
                        {
                            // Splitting on single quotes puts the quoted values at odd indexes;
                            // for example "f('a','b','c','d','e')" gives a, b, c, d and e at 1, 3,
                            // 5, 7 and 9.
                            string[] sArrElements = sMemoData.Split('\'');
                            CopieComputerAction objCopieComputerAction = new CopieComputerAction(m_App);
                            if (objCopieComputerAction.ProcessResult(sArrElements[1], sArrElements[3], sArrElements[5], sArrElements[7], sArrElements[9]))
                            {
                                // A run only counts as processed if TEXT2 in the database now
                                // differs from the value read before the action.
                                if (Text2Changed(sItemKey, sText2Value))
                                {
                                    Trace.WriteLine(string.Format("{0} TEXT2 is updated, from workflow.", sItemKey));
                                    m_iProcessedCase++;
                                }
                                else
                                {
                                    Trace.WriteLine(string.Format("TEXT2 not changed {0}, from workflow", sItemKey));
                                }
                            }
                        }
                        
                    }
                    else if (!DornenoGlobal.ValueInPipeSeparatedList("|Geannuleerd|Cancelled|Abgebrochen|रद्द कर दिया|Annulé|", sTitle,true))
                    {
                        // Cases whose title is one of the cancelled texts (matched
                        // case-insensitively) are left alone; for the rest, the result column is
                        // rewritten with its current value through DefaultComputerAction.
                        DefaultComputerAction objDefaultComputerAction = new DefaultComputerAction(m_App);
                        objDefaultComputerAction.ChangeItemFieldValue(string.Empty, string.Empty, sItemKey, sFunction, sFunctionValue,false);

                        if (Text2Changed(sItemKey, sText2Value))
                        {
                            Trace.WriteLine(string.Format("{0} TEXT2 is updated, from table.", sItemKey));
                            m_iProcessedCase++;
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("TEXT2 not changed {0}, from table", sItemKey));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return true;
        }

        /// <summary>
        /// Reads TEXT2 again from the database and reports whether it is now non-empty and differs
        /// from the earlier value, ignoring case.
        /// </summary>
        private bool Text2Changed(string sItemKey, string sText2)
        {
            DataSet objdsResultSet = new DataSet();

            // The query returns a row only when TEXT2 is neither NULL nor empty. When an earlier
            // value exists, the row must also differ from it in SQL.
            string sAttentionText = string.Format("SELECT TEXT2 FROM ITEM WHERE ITEM_KEY = {0} AND TEXT2 IS NOT NULL AND TEXT2 <> ''", m_App.DataConn.SqlEncode(sItemKey));
            if (!string.IsNullOrEmpty(sText2))
            {
                sAttentionText += string.Format(" AND TEXT2 <> {0}", m_App.DataConn.SqlEncode(sText2));
            }
            m_App.DataConn.SqlQuery(sAttentionText, objdsResultSet, "ITEM", Dorneno.DornenoApp.Db.Index.ITEM_PRIMARY_KEY);

            if (objdsResultSet != null && objdsResultSet.Tables.Count > 0 && objdsResultSet.Tables[0].Rows.Count > 0)
            {
                string sText2DbValue = DornenoGlobal.ConvertNullAndTrim(objdsResultSet.Tables[0].Rows[0]["TEXT2"]);

                // The final test ignores case, so an old value "abc" and a stored "ABC" count as
                // unchanged even when the SQL <> test matched.
                return !string.IsNullOrEmpty(sText2DbValue) && string.Compare(sText2DbValue, sText2, true) != 0;
            }

            // No row means TEXT2 is empty or equal to the old value.
            return false;
        }

        /// <summary>
        /// Reprocess mode is available only while this box is ticked.
        /// </summary>
        private void cbCasesWithEmail2Phone3_CheckedChanged(object sender, EventArgs e)
        {
            this.cbIReprocesResult.Enabled = cbCasesWithEmail2Phone3.Checked;
            if(!cbCasesWithEmail2Phone3.Checked)
            {
                // Unticking this box also unticks reprocess, which raises that box's
                // CheckedChanged and makes the pattern box read-only again.
                cbIReprocesResult.Checked = false;
            }
        }

        /// <summary>
        /// The TEXT2 pattern list is used only in reprocess mode, so it is editable only then.
        /// </summary>
        private void cbIReprocesResult_CheckedChanged(object sender, EventArgs e)
        {
            tbTEXT2NotLike.ReadOnly = !cbIReprocesResult.Checked;
        }

        /// <summary>
        /// Disposes the designer component container, if any, before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
        /// <summary>
        /// Designer layout: the progress bar starts hidden, reprocess starts disabled, and the
        /// pattern box starts read-only with "|%selectielijst%|" as its text; the Load, Click and
        /// CheckedChanged handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbRetentionProgressBar = new System.Windows.Forms.ProgressBar();
            this.btnProcess = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbSourceBooks = new System.Windows.Forms.ComboBox();
            this.cbCasesWithEmail2Phone3 = new System.Windows.Forms.CheckBox();
            this.cbIReprocesResult = new System.Windows.Forms.CheckBox();
            this.tbTEXT2NotLike = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pbRetentionProgressBar
            // 
            this.pbRetentionProgressBar.Location = new System.Drawing.Point(142, 215);
            this.pbRetentionProgressBar.Margin = new System.Windows.Forms.Padding(4);
            this.pbRetentionProgressBar.Name = "pbRetentionProgressBar";
            this.pbRetentionProgressBar.RightToLeftLayout = true;
            this.pbRetentionProgressBar.Size = new System.Drawing.Size(460, 28);
            this.pbRetentionProgressBar.TabIndex = 51;
            this.pbRetentionProgressBar.Visible = false;
            // 
            // btnProcess
            // 
            this.btnProcess.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnProcess.Location = new System.Drawing.Point(265, 274);
            this.btnProcess.Margin = new System.Windows.Forms.Padding(4);
            this.btnProcess.Name = "btnProcess";
            this.btnProcess.Size = new System.Drawing.Size(141, 42);
            this.btnProcess.TabIndex = 50;
            this.btnProcess.Text = "Process";
            this.btnProcess.UseVisualStyleBackColor = true;
            this.btnProcess.Click += new System.EventHandler(this.btnProcess_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(69, 62);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(102, 20);
            this.label1.TabIndex = 49;
            this.label1.Text = "Casetype :";
            // 
            // cmbSourceBooks
            // 
            this.cmbSourceBooks.FormattingEnabled = true;
            this.cmbSourceBooks.Location = new System.Drawing.Point(208, 62);
            this.cmbSourceBooks.Margin = new System.Windows.Forms.Padding(4);
            this.cmbSourceBooks.Name = "cmbSourceBooks";
            this.cmbSourceBooks.Size = new System.Drawing.Size(325, 24);
            this.cmbSourceBooks.TabIndex = 48;
            // 
            // cbCasesWithEmail2Phone3
            // 
            this.cbCasesWithEmail2Phone3.AutoSize = true;
            this.cbCasesWithEmail2Phone3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.cbCasesWithEmail2Phone3.Location = new System.Drawing.Point(208, 140);
            this.cbCasesWithEmail2Phone3.Margin = new System.Windows.Forms.Padding(4);
            this.cbCasesWithEmail2Phone3.Name = "cbCasesWithEmail2Phone3";
            this.cbCasesWithEmail2Phone3.Size = new System.Drawing.Size(342, 21);
            this.cbCasesWithEmail2Phone3.TabIndex = 52;
            this.cbCasesWithEmail2Phone3.Text = "Process cases having EMAIL2 and PHONE3 filled";
            this.cbCasesWithEmail2Phone3.UseVisualStyleBackColor = true;
            this.cbCasesWithEmail2Phone3.CheckedChanged += new System.EventHandler(this.cbCasesWithEmail2Phone3_CheckedChanged);
            // 
            // cbIReprocesResult
            // 
            this.cbIReprocesResult.AutoSize = true;
            this.cbIReprocesResult.Cursor = System.Windows.Forms.Cursors.Hand;
            this.cbIReprocesResult.Enabled = false;
            this.cbIReprocesResult.Location = new System.Drawing.Point(208, 168);
            this.cbIReprocesResult.Name = "cbIReprocesResult";
            this.cbIReprocesResult.Size = new System.Drawing.Size(272, 21);
            this.cbIReprocesResult.TabIndex = 53;
            this.cbIReprocesResult.Text = "Reprocess result for all handled cases";
            this.cbIReprocesResult.UseVisualStyleBackColor = true;
            this.cbIReprocesResult.CheckedChanged += new System.EventHandler(this.cbIReprocesResult_CheckedChanged);
            // 
            // tbTEXT2NotLike
            // 
            this.tbTEXT2NotLike.Location = new System.Drawing.Point(208, 94);
            this.tbTEXT2NotLike.Name = "tbTEXT2NotLike";
            this.tbTEXT2NotLike.ReadOnly = true;
            this.tbTEXT2NotLike.Size = new System.Drawing.Size(325, 22);
            this.tbTEXT2NotLike.TabIndex = 54;
            this.tbTEXT2NotLike.Text = "|%selectielijst%|";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(30, 96);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(141, 20);
            this.label2.TabIndex = 55;
            this.label2.Text = "TEXT2 not like:";
            // 
            // frmProcessResults
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(705, 329);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbTEXT2NotLike);
            this.Controls.Add(this.cbIReprocesResult);
            this.Controls.Add(this.cbCasesWithEmail2Phone3);
            this.Controls.Add(this.pbRetentionProgressBar);
            this.Controls.Add(this.btnProcess);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbSourceBooks);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "frmProcessResults";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Process Results";
            this.Load += new System.EventHandler(this.frmProcessResults_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

    /// <summary>
    /// Entry point; STAThread is required for Windows Forms.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form is closed; all work happens inside its event handlers.
            Application.Run(new frmProcessResults());
        }
    }
}
