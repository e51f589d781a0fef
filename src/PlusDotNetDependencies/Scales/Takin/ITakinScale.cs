/*
 * Redeclares the IScale members with new, so COM clients see them under dispatch IDs 1 to 5, with
 * Start taking only a port name.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.Takin
{
    [ComVisible(true)]
    [GuidAttribute("DA945E6E-B9D9-412B-B800-F210B653E828")]
    public interface ITakinScale : IScale
    {
        [DispId(1)]
        new void Start(string comPortName);

        [DispId(2)]
        new void SetZero();

        [DispId(3)]
        new void Tare();

        [DispId(4)]
        new void Dispose();

        [DispId(5)]
        new void FireEvent(string param);
    }
}
