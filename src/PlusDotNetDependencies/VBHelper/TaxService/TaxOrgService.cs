/*
 * Forwards caller-supplied JSON to one of four actions of a remote tax API by HTTPS POST and
 * returns the response body as text. Each public method differs only in the action name appended
 * to the base address.
 */
using System.IO;
using System.Net;
using PlusDotNetDependencies.VBHelper.TaxService.Enums;

namespace PlusDotNetDependencies.VBHelper.TaxService
{
    public class TaxOrgService
    {
        private const string baseUrl = "taxapi.vendor.example/api/TaxOrg/";

        public string Enqueue(string json)
        {
            return CallWebService(TaxServiceActionName.Enqueue, json);
        }

        public string Inquiry(string json)
        {
            return CallWebService(TaxServiceActionName.Inquiry, json);
        }

        public string BulkEnqueue(string json)
        {
            return CallWebService(TaxServiceActionName.BulkEnqueue, json);
        }

        public string BulkInquiry(string json)
        {
            return CallWebService(TaxServiceActionName.BulkInquiry, json);
        }

        private string CallWebService(TaxServiceActionName actionName, string json)
        {

            //send request with https protocol
            HttpWebResponse response = SendRequest(actionName, json, UrlProtocol.https);

            using (StreamReader rdr = new StreamReader(response.GetResponseStream()))
            {
                return rdr.ReadToEnd();
            }
        }

        private HttpWebResponse SendRequest(TaxServiceActionName actionName, string json, UrlProtocol protocol)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(protocol + "://" + baseUrl + actionName);
            request.ContentType = "application/json";
            request.Method = "POST";
            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {
                sw.Write(json);
            }
            // A non-success status makes GetResponse throw a WebException, so callers get no body
            // in that case.
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
