/*
 * Exposes a COM-visible class whose notification fetch runs on a background thread and reports
 * back through the GetJson or GetError events. The four tax calls instead run synchronously, each
 * on a new TaxOrgService, and return its string result.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using PlusDotNetDependencies.VBHelper.Notifications;
using PlusDotNetDependencies.VBHelper.TaxService;

namespace PlusDotNetDependencies.VBHelper
{
    /// <summary>
    /// COM clients receive GetJson and GetError as connection-point events; ClassInterfaceType.None
    /// means callers bind only through IGeneralVBHelper.
    /// </summary>
    [ComSourceInterfaces(typeof(IGeneralVBHelperEvents))]
    [ComVisible(true)]
    [Guid("721B7740-4779-4C4C-B0BE-64545B9F90E7")]
    [ClassInterface(ClassInterfaceType.None)]
    public class GeneralVBHelper : IGeneralVBHelper
    {
        public event GetJsonEventHandler GetJson;

        public event GetErrorEventHandler GetError;

        public delegate void GetJsonEventHandler(string json);

        public delegate void GetErrorEventHandler(string errorMessage);

        public void GetNotificatoins(string releasekey, string displayKey)
        {
            // The call returns at once and handlers run later on this worker thread; IsBackground
            // lets the process exit without waiting.
            new Thread(delegate ()
            {
                try
                {
                    var json = new NotificationService().GetNotification(releasekey, displayKey);
                    GetJson?.Invoke(json);
                }
                catch (Exception ex)
                {
                    // Only the message reaches the client, and it is dropped when no handler is
                    // attached.
                    GetError?.Invoke(ex.Message);
                }
            })
            { IsBackground = true }.Start();
        }

        public string TaxEnqueue(string json)
        {
            return new TaxOrgService().Enqueue(json);
        }

        public string TaxInquiry(string json)
        {
            return new TaxOrgService().Inquiry(json);
        }

        public string TaxBulkEnqueue(string json)
        {
            return new TaxOrgService().BulkEnqueue(json);
        }

        public string TaxBulkInquiry(string json)
        {
            return new TaxOrgService().BulkInquiry(json);
        }
    }
}
