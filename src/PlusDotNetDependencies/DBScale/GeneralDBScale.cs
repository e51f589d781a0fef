/*
 * Routes scale database operations to a concrete scale chosen by ScaleType and relays that scale's
 * upload progress to this object's own subscribers. Each public call builds a new scale through
 * GetScale, hooks its progress event, and passes the parts or barcode and the connection info
 * straight through. DBScaleConnectionInfo holds both database credentials and device details (IP
 * or serial port) and travels unchanged to the chosen scale.
 */
using System;
using System.Collections.Generic;
using PlusDotNetDependencies.DBScale.Mahak;
using PlusDotNetDependencies.DBScale.Sadr;
using PlusDotNetDependencies.Scales.General;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.DBScale
{
    public class DBScaleConnectionInfo
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public ScaleConnectionMethod ConnectionMethod { get; set; }
        public string IP { get; set; }
        public byte SerialPort { get; set; }
    }
    public class GeneralDBScale: IGeneralDBScale
    {
        public event SendPartProgressChangedHandler SendPartProgressChanged;

        public void DeletePatrs(ScaleType scaleType, IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection)
        {
            GetScale(scaleType).DeletePatrs(parts, dBScaleConnection);
        }

        /// <summary>
        /// Builds a fresh scale on every call, so no state is kept between calls. Sadr and Mahak
        /// are the only supported types; Takin and any unlisted value throw ArgumentException,
        /// which reaches the caller of every public method.
        /// </summary>
        private IDBScale GetScale(ScaleType scaleType)
        {
            switch (scaleType)
            {
                case ScaleType.Sadr:
                    return HandOn(new SadrDBScale());
                case ScaleType.Mahak:
                    return HandOn(new MahakDBScale());
                case ScaleType.Takin:
                default:
                    throw new ArgumentException();
            }
        }

        private IDBScale HandOn(IDBScale scale)
        {
            // Re-raises the scale's progress with this facade as sender, so subscribers see one
            // source whichever scale is in use.
            scale.SendPartProgressChanged += (sender, arg) => SendPartProgressChanged?.Invoke(this, arg);
            return scale;
        }

        public ActionResultOfSalesInvoice GetSalesInvoice(ScaleType scaleType, string totalBarcode, DBScaleConnectionInfo dBScaleConnection)
        {
            return GetScale(scaleType).GetSalesInvoice(totalBarcode, dBScaleConnection);
        }

        
        public ActionResult SendPatrs(ScaleType scaleType, IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection)
        {
            return GetScale(scaleType).SendPatrs(parts, dBScaleConnection);
        }
    }

    public class SendPartProgressChangedEventArgs : EventArgs
    {
        public Part Part { get; set; }
        public int SentPersent { get; set; }
        public bool Success { get; set; }
    }
}
