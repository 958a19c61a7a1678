/*
 * Receives PDF conversion requests and status queries as a MarshalByRefObject, so remote callers
 * can reach it, and hands them to handlers attached to two static events shared by every instance.
 * The SendCall overloads fill in defaults and all end in the six-argument form. Exceptions thrown
 * by handlers are written to Trace and never reach the caller.
 */
using Dorneno.PDFConvertorService;
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Lifetime;
using System.Diagnostics;

namespace EvvaLio
{
    public class EvvaLioCall : MarshalByRefObject, IPDFConvertorServiceCall
    {
        public static event CallReceived onCallReceived;
        public static event GetStatusCallReceived onGetStatusCallReceived;
        public delegate void CallReceived(string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPdf, bool bCreateNewCopy, bool bScanPdf);
        public delegate string GetStatusCallReceived(string sBlobKey);

        public string GetConversionStatus(string sBlobKey)
        {
            // Stays empty when no handler is attached or the handler throws.
            string sRetVal = String.Empty;
            try
            {
                if (onGetStatusCallReceived != null)
                {
                    // With several handlers attached, the multicast delegate returns only the last
                    // one's result.
                    sRetVal = onGetStatusCallReceived(sBlobKey);
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sRetVal;
        }

        public void SendCall(string sSourceKey, string sTargetFileDesc, string sUserName)
        {
            // Defaults to no signing; the next overload then adds a new copy and no scanning.
            SendCall(sSourceKey, sTargetFileDesc, sUserName, false);
        }

        public void SendCall(string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPdf)
        {
            SendCall(sSourceKey, sTargetFileDesc, sUserName, bSignPdf, true);
        }

        public void SendCall(string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPdf, bool bCreateNewCopy, bool bScanPdf = false)
        {
            try
            {
                // With no handler attached, the request is dropped without any error.
                if (onCallReceived != null)
                {
                    onCallReceived(sSourceKey, sTargetFileDesc, sUserName, bSignPdf, bCreateNewCopy, bScanPdf);
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}
