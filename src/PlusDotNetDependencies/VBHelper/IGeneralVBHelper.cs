/*
 * COM-visible helper whose four tax calls each take a JSON string and return a string.
 * GetNotificatoins takes two keys and returns nothing.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.VBHelper
{
    [GuidAttribute("224F3346-5ED0-428E-8822-F10736EC7DB2")]
    [ComVisible(true)]
    public interface IGeneralVBHelper
    {
        void GetNotificatoins(string releasekey, string displayKey);
        string TaxEnqueue(string json);
        string TaxInquiry(string json);
        string TaxBulkEnqueue(string json);
        string TaxBulkInquiry(string json);
    }
}
