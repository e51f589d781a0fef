/*
 * Reads weight frames from a serial port and raises WeightChanged only when a newly parsed weight
 * differs from the last one. Start must run before SetZero or any incoming data. The port is held
 * in a static field, so every instance shares one connection and a later Start replaces the
 * earlier port.
 */
using System.Globalization;
using System.IO.Ports;
using System.Linq;

namespace PlusDotNetDependencies.Scales.NewTackin
{
    public class NewTackinScale : IScale
    {
        private static SerialPort _port;
        private double _currentWeight = -1;



        public event StatusChangedHandler StatusChanged;

        public event WeightChangedHandler WeightChanged;

        public void Start(string comPortName)
        {
            if (_port != null && _port.IsOpen)
            {
                _port.Close();
                _port = null;
            }
            _port = new SerialPort(comPortName);
            _port.DataReceived += Port_DataReceived;
            _port.Open();
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var data = _port.ReadExisting();
            // Only the text after the last '\r' or '\n' in this chunk is examined; a chunk that
            // ends in a line break yields an empty last piece and is ignored.
            var split = data.Split("\n\r".ToCharArray());
            var last = split.Any() ? split[split.Length - 1] : data;
            if (!string.IsNullOrWhiteSpace(last) && last.StartsWith("wn") && last.Length >= 5)
            {
                double weight;
                // Drops the "wn" prefix and the last three characters: "wn12.50 kg" (length 10)
                // gives Substring(2, 5) = "12.50"; a 5-character frame gives an empty string,
                // which fails to parse and returns.
                if (!double.TryParse(last.Substring(2, last.Length - 5), NumberStyles.Any, CultureInfo.InvariantCulture, out weight)) return;
                if (_currentWeight == weight) return;
                _currentWeight = weight;

                WeightChanged?.Invoke(_currentWeight, true);
            }
        }

        public void Dispose()
        {
            _port.Close();
        }

        public void FireEvent(string param)
        {
        }

        public void SetZero()
        {
            if (_port != null && _port.IsOpen)
            {
                var data = System.Text.Encoding.UTF8.GetBytes("Z");
                _port.Write(data, 0, data.Length);
            }
        }

        public void PlusTare()
        {
        }

        public void Tare()
        {
        }
    }
}
