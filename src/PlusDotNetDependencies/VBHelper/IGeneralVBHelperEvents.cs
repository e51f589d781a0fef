/*
 * Late-bound COM event sink that raises JSON results and error messages at dispatch IDs 50 and 51.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.VBHelper
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("65BB6E62-4D49-435D-899B-BBEC61F03DB3")]
    public interface IGeneralVBHelperEvents
    {
        [DispId(50)]
        void GetJson(string json);

        [DispId(51)]
        void GetError(string errorMessage);
    }
}
