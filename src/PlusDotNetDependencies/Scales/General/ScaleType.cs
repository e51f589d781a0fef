/*
 * COM-visible scale models, numbered from one, so zero matches no named value.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Scales.General
{
    [ComVisible(true)]
    [GuidAttribute("4E74E22F-F88E-490C-82A9-08B0AD686E96")]
    public enum ScaleType
    {
        Takin = 1,
        Sadr = 2,
        NewTackin = 3,
        Mahak = 4
    }
}
