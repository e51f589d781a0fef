using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace PlusDotNetDependencies.Tests
{
    // The serial harness: a socat pty pair (the project opens PortName, the test plays the device
    // on the other end) and a pump that raises SerialPort.DataReceived, which Mono never raises, while bytes wait.
    // Mono opens the pty only with stubs/ptyshim.so preloaded (LD_PRELOAD, as the README's test command does).
    internal sealed class SerialHarness : IDisposable
    {
        private readonly Process _socat;
        private readonly string _folder;
        private readonly FileStream _writer;
        private volatile bool _stopped;

        public SerialHarness()
        {
            _folder = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            PortName = Path.Combine(_folder, "A");
            var devicePath = Path.Combine(_folder, "B");
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={PortName},raw,echo=0 pty,link={devicePath},raw,echo=0") { UseShellExecute = false });
            for (var i = 0; i < 100 && !(File.Exists(PortName) && File.Exists(devicePath)); i++)
            {
                Thread.Sleep(50);
            }
            Device = new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            // Writes go through a stream of their own: Mono's FileStream writes back what it read before a write.
            _writer = new FileStream(devicePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        }

        public string PortName { get; }

        public FileStream Device { get; }

        public void Write(byte[] data)
        {
            _writer.Write(data, 0, data.Length);
            _writer.Flush();
        }

        public void Write(string text)
        {
            Write(System.Text.Encoding.ASCII.GetBytes(text));
        }

        // Reads what the project wrote to the port, waiting up to the timeout for count bytes.
        public byte[] Read(int count, int timeoutMilliseconds = 5000)
        {
            var buffer = new byte[count];
            var read = 0;
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                while (read < count)
                {
                    read += Device.Read(buffer, read, count - read);
                }
            });
            task.Wait(timeoutMilliseconds);
            Array.Resize(ref buffer, read);
            return buffer;
        }

        // Raises DataReceived on the SerialPort found from the object under test (or a type, for a static field)
        // along a path of field names, such as "_scaleManager.listener._serialPort".
        public void Pump(object owner, string fieldPath)
        {
            var onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            var chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            new Thread(() =>
            {
                while (!_stopped)
                {
                    var port = Find(owner, fieldPath) as SerialPort;
                    if (port != null && port.IsOpen && port.BytesToRead > 0)
                    {
                        onDataReceived.Invoke(port, new[] { chars });
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public static object Find(object owner, string fieldPath)
        {
            foreach (var name in fieldPath.Split('.'))
            {
                if (owner == null)
                {
                    return null;
                }
                var type = owner as Type ?? owner.GetType();
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                owner = field.GetValue(field.IsStatic ? null : owner);
            }
            return owner;
        }

        public void Dispose()
        {
            _stopped = true;
            Device.Dispose();
            _writer.Dispose();
            if (!_socat.HasExited)
            {
                _socat.Kill();
            }
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }
}
