/*
 * COM-visible shape of a phone line's state: device ID, recording flag and port number, all
 * read-write.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.CallerID
{
    [ComVisible(true)]
    [GuidAttribute("CE608FC1-B0ED-4BC5-8DEC-8CB9F6F07E8E")]
    public interface ILineInfo
    {
        string DeviceID { get; set; }
        bool IsRecording { get; set; }
        int PortNumber { get; set; }
    }
}
