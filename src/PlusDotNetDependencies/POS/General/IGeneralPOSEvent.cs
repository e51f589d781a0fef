using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.POS.General
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("44B685C3-814F-4393-A80E-8E7957150B9C")]
    public interface IGeneralPOSEvent
    {
        /// <summary>
        /// زمانی که کارتخوان پاسخی از سرویس دهنده دریافت می کند
        /// </summary>
        /// <param name="response"></param>
        [DispId(10)]
        void POSResponsed(POSResponse response);
    }
}
