/*
 * Gives COM clients a single entry point for the card terminal classes. Connect turns a numeric
 * type id into a terminal object, subscribes to its POSResponsed event and starts the payment.
 * Later results are raised again through this object's own POSResponsed event, which COM clients
 * receive through the IGeneralPOSEvent source interface. Close forwards to the current terminal's
 * ClosePort.
 */
using System;
using System.Runtime.InteropServices;
using PlusDotNetDependencies.POS.Pasargad;
using PlusDotNetDependencies.Tools;


namespace PlusDotNetDependencies.POS.General
{
    [Guid("9546AF58-23B3-49FA-8FB3-D95F94F458F8")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IGeneralPOSEvent))]
    public class GeneralPOS : IGeneralPOS
    {
        private IPOS _pos;

        public event POSResponseHandler POSResponsed;

        public ActionResult Connect(int posTypeID, ConnectionInfo connectionInfo, PaymentData paymentData)
        {
            // Any int casts to POSType; a value with no matching case falls to the default branch
            // and throws ArgumentOutOfRangeException.
            POSType posType = (POSType)posTypeID;

            switch (posType)
            {
                case POSType.Melli:
                    _pos = new Melli.MelliPOS();
                    break;
                case POSType.Saman:
                    _pos = new Saman.SamanPOS();
                    break;
                case POSType.Eghtesad:
                    _pos = new EghtesadNovin.EghtesadNovinPOS();
                    break;
                case POSType.Irankish:
                    _pos = new IranKish.IranKishPOS();
                    break;
                case POSType.Pasargad:
                    _pos = new PasargadPOS();
                    break;
                case POSType.Fanava:
                    _pos = new Fanava.FanavaPos();
                    break;
                case POSType.Parsian:
                    _pos = new Parsian.ParsianPOS();
                    break;
                case POSType.Behpardakht:
                    _pos = new Behpardakht.BehpardakhtPOS();
                    break;
                case POSType.AsanPardakht:
                    _pos = new IranKish.AsanPardakhtPOS();
                    break;
                case POSType.Saderat:
                    _pos = new Saderat.SaderatPOS();
                    break;
                case POSType.OmidPay:
                    _pos = new OmidPayPOS();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(posType), posType, null);
            }

            // Each Connect replaces _pos with a new instance and subscribes to that instance's
            // event.
            _pos.POSResponsed += _pos_POSResponsed;

            return _pos.Connect(connectionInfo, paymentData);
        }

        public void Close()
        {
            // _pos is null until Connect has chosen a terminal, so Close must come after Connect.
            _pos.ClosePort();
        }

        private void _pos_POSResponsed(POSResponse response)
        {
            POSResponsed?.Invoke(response);
        }
    }
}
