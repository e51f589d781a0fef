/*
 * COM-visible caller ID contract: Connect takes an integer device type, a port string and an
 * index, and reports an ActionResult; Disconnect closes the device.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.CallerID
{
    [GuidAttribute("0078F683-A704-4198-A9C0-C08EB2516886")]
    [ComVisible(true)]
    public interface IGeneralCallerID
    {
        PlusDotNetDependencies.Tools.ActionResult Connect(int callerIDType, string portNumber, int index);

        void Disconnect();
    }
}
