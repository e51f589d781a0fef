/*
 * Late-bound COM event sink for scales. It hides IScaleEvent's two methods with new so that it can
 * pin them to dispatch IDs 10 and 11.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.General
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("801ACD27-C9D9-478D-8278-2898CEC92217")]
    public interface IGeneralScaleEvent : IScaleEvent
    {
        [DispId(10)]
        new void WeightChanged(double weight, bool isStable);

        [DispId(11)]
        new void StatusChanged(string status);
    }
}
