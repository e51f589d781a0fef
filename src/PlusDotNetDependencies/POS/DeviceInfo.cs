/*
 * Holds a terminal's serial, acceptor code and terminal number; these can be set only inside this
 * assembly.
 */
namespace PlusDotNetDependencies.POS
{
    public class DeviceInfo
    {
        public string Serial { get; internal set; }
        public string AcceptorCode { get; internal set; }
        public string TerminalNumber { get; internal set; }
    }
}
