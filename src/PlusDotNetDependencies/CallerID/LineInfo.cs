/*
 * Holds a device identifier, a port number and a recording flag, and exposes them to COM clients
 * through fixed dispatch IDs. ToString joins device and port.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.CallerID
{
    [Guid("E97B8E62-3CEA-4503-8BC1-2888696C5A4B")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class LineInfo : ILineInfo
    {
        public LineInfo(string deviceID, int portNumber)
        {
            DeviceID = deviceID;
            PortNumber = portNumber;
        }
        /// <summary>
        /// COM can only create a class that has a public parameterless constructor; this one leaves
        /// DeviceID null and PortNumber zero.
        /// </summary>
        public LineInfo() { }


        public override string ToString()
        {
            // For example, device "A" and port 3 give "A-3". A null DeviceID gives "-3".
            return DeviceID + "-" + PortNumber;
        }

        [DispId(21)]
        public string DeviceID { get; set; }
        [DispId(22)]
        public int PortNumber { get; set; }
        [DispId(23)]
        public bool IsRecording { get; set; }

    }
}
