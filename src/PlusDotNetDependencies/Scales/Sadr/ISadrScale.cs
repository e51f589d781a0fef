/*
 * Redeclares the IScale members with new, so COM clients see them under dispatch IDs 1 to 5, with
 * Start taking only a port name.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.Sadr
{
    [ComVisible(true)]
    [GuidAttribute("5761E912-E6B0-4B6C-B75F-F6680FE6F748")]
    public interface ISadrScale : IScale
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
