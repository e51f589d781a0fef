/*
 * Enumerates how a scale is reached; None is the zero default.
 */
namespace PlusDotNetDependencies.DBScale
{
    public enum ScaleConnectionMethod
    {
        None = 0,
        Wifi = 1,
        Serial = 2
    }
}
