/*
 * Numbers the caller ID device kinds; None is zero.
 */
namespace PlusDotNetDependencies.CallerID
{
    public enum CallerIDType
    {
        None = 0,
        ManshourSimin = 1,
        TildaHID = 2,
        TildaRecorder = 3,
        Segal = 4,
    }
}
