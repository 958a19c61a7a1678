/*
 * Background process that creates an item and starts a workflow on it from a single '|'-separated
 * parameter string, handing the five parsed fields to DefaultComputerAction. The app is created
 * and the user loaded inside Work, and success, failure or an invalid parameter count is only
 * traced.
 */
using Dorneno.DornenoDoc;
using System;
using System.Diagnostics;

namespace Dorneno.BackgroundServices
{
    class DornenoBackgroundProcessCreateItemAndStartWorkflow : DornenoBackgroundProcess
    {

        public DornenoBackgroundProcessCreateItemAndStartWorkflow() : base(false)
        {
           
        }

        public override void Work()
        {
            try
            {
                m_App = this.CreateDornenoApp(this.GetName());
                m_App.User.LoadUserData(this.User);
                m_App.IsAdminApp = false;

                this.StatusText = "BACKGROUNDSERVICE_CREATEITEMANDSTARTWORKFLOW";
                // An empty parameter string skips all work but still reaches the final status
                // lines.
                if (this.Parameters.Length > 0)
                {
                    string[] parameters = Parameters.Split('|');

                    // Parameters
                    // ItemType
                    // Consumer [folder receives action news dieper document]
                    // Action [referred to/welke actie]
                    // RelKeys | hard relation | soft relation | 
                    // Workflow Name

                    if (parameters.Length >= 5)
                    {
                        // Fields are taken by position; for example "A|B|C|D|E" gives item type A,
                        // consumer B, action C, rel keys D and workflow E, and anything after the
                        // fifth field is ignored.
                        string sItemType = parameters[0];
                        string sConsumerType = parameters[1];
                        string sAction = parameters[2];
                        string sRelKeys = parameters[3];
                        string sWorkflowName = parameters[4];

                        // Start workflow from action
                        var defaultComputerAction = new DefaultComputerAction(m_App, true);
                        if (defaultComputerAction.CreateItemAndStartWorkflow(sItemType, sConsumerType, sAction, sRelKeys, sWorkflowName))
                        {   
                            Trace.WriteLine("Successfully created item and started workflow with parameters: " + Parameters);
                        } 
                        else 
                        {
                            Trace.WriteLine("Failed to create item and start workflow with parameters: " + Parameters, "WARNING");
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Invalid parameters " + Parameters);
                    }
                }               
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            // These lines sit outside the try, so status 100, DONE and Done are set even after an
            // exception.
            this.StatusPercentage = 100;
            this.StatusText = "DONE";
            this.Done = true;
        }

        public override string GetName()
        {
            return "BACKGROUNDSERVICE_CREATEITEMANDSTARTWORKFLOW";
        }
    }
}
