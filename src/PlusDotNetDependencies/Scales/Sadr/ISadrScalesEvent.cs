/*
 * IDispatch event interface for COM clients, redeclaring the IScaleEvent members as weight with a
 * stability flag (10) and a status text (11).
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.Sadr
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [GuidAttribute("AD8316BD-BFFD-4EF7-8509-EE750E65092C")]
    public interface ISadrScalesEvent : IScaleEvent
    {
        [DispId(10)]
        new void WeightChanged(double weight, bool isStable);

        [DispId(11)]
        new void StatusChanged(string status);
    }
}
