/*
 * COM-visible scale control with fixed dispatch IDs: start a given scale type on a port, zero it,
 * tare, plus-tare, fire an event with a string, and dispose.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.General
{
    [ComVisible(true)]
    [GuidAttribute("1CA95D6A-9143-466E-80A8-B92FCFC85B00")]
    public interface IGeneralScale
    {
        [DispId(1)]
        void Start(ScaleType scaleType, string comPortName);

        [DispId(2)]
        void SetZero();

        [DispId(3)]
        void Tare();

        [DispId(4)]
        void Dispose();

        [DispId(5)]
        void FireEvent(string param);

        [DispId(6)]
        void PlusTare();
    }
}
