/*
 * COM event sink with the same shape and dispatch IDs as IGeneralScaleEvent, but registered under
 * its own GUID.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.Takin
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("47C976E0-C208-4740-AC42-41212D3C34F1")]
    public interface ITackinScalesEvent : IScaleEvent
    {
        [DispId(10)]
        new void WeightChanged(double weight, bool isStable);

        [DispId(11)]
        new  void StatusChanged(string status);
    }
}
