/*
 * Runs a card sale through OmidPayPcPosClass, over either TCP or a serial port. Each connect call
 * blocks until the transaction finishes, reports the outcome through OnPOSResponsed, and only then
 * returns. A new OmidPayPcPosClass is created for each call and kept in _pcPos so that ClosePort
 * can reach it.
 */
using OmidPayPcPos;
using PlusDotNetDependencies.Tools;
using System;

namespace PlusDotNetDependencies.POS.Pasargad
{
    public class OmidPayPOS: POSBase
    {
        private OmidPayPcPosClass _pcPos;

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                // Replaces any earlier instance, so ClosePort acts on whichever instance was
                // created last.
                _pcPos = new OmidPayPcPosClass();
                // int.Parse throws on a non-numeric port, and that exception is returned as
                // UnSuccessResult with its message.
                var response = _pcPos.DoTcpTransaction(ipAddress, int.Parse(port), paymentData.Amount.ToString(),
                    null, "", OmidPayPcPosClass.POSAPPTYPE.PcPos);
                 
                // Code "00" is reported as a success that echoes the requested amount rather than
                // one read from the terminal. Any other code goes to UnSuccessd with
                // ErrorDescription.
                if (response.ResponseCode == "00")
                {
                    OnPOSResponsed(POSResponse.Successd(paymentData.Amount.ToString(),response.CardNo, response.Date,response.ErrorDescription, response.RRN,
                        response.ResponseCode.ToString(), response.TermNo, response.TraceNo));
                }
                else
                {
                    OnPOSResponsed(POSResponse.UnSuccessd(response.ResponseCode.ToString(), response.ErrorDescription));
                }
            }
            catch (Exception e)
            {
                return ActionResult.UnSuccessResult(e.Message);
            }

            return ActionResult.SuccessResult();
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                _pcPos = new OmidPayPcPosClass();
                var response = _pcPos.DoTransaction(paymentData.Amount.ToString(), com, null, "");
                // Over serial, success is ResponseCode "0"; every other code is reported through
                // UnSuccessd.
                if (response.ResponseCode == "0")
                {
                    OnPOSResponsed(POSResponse.Successd(paymentData.Amount.ToString(), response.CardNo, response.Date, response.ErrorDescription, response.RRN,
                        response.ResponseCode.ToString(), response.TermNo, response.TraceNo));
                }
                else
                {
                    OnPOSResponsed(POSResponse.UnSuccessd(response.ResponseCode.ToString(), response.ErrorDescription));
                }
            }
            catch (Exception e)
            {
                // An exception skips OnPOSResponsed, so callers see this failure only through the
                // returned ActionResult.
                return ActionResult.UnSuccessResult(e.Message);
            }

            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            _pcPos.ClosePort();
        }
    }
}
