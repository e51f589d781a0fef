/*
 * Runs a card sale through a PcPosBusiness terminal client, over either TCP or a serial port. One
 * client is built in the constructor and reused. Each connect call sets the client's transport and
 * amount, then starts an asynchronous sale and returns at once. The terminal's answer arrives
 * later through the OnPcPosResult event, which PcposSaleResult turns into a POSResponse for
 * OnPOSResponsed.
 */
using System;
using PcPosDll;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.Melli
{
    class MelliPOS : POSBase
    {
        private readonly PcPosBusiness _pcpos;

        public MelliPOS()
        {
            _pcpos = new PcPosBusiness();
            // Subscribed once here, so every later sale on this instance reports back through the
            // same handler.
            _pcpos.OnPcPosResult += PcposSaleResult;
            _pcpos.PcPosRetryTimeOut = new[] {5000, 5000, 5000};
            _pcpos.PcPosResponseTimeout = new[] {180000, 5000, 5000};
        }

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                _pcpos.PcPosIp = ipAddress;
                // A non-numeric port throws here, and the exception message is returned as
                // UnSuccessResult.
                _pcpos.PcPosPort = Convert.ToInt32(port);
                _pcpos.PcPosMode = PcPosConnectionType.Tcp;
                _pcpos.Pc2PosAmount = paymentData.Amount.ToString();
                // Returns before the terminal answers, so the success below means only that the
                // sale started, not that it was approved.
                _pcpos.AsyncPcPosSaleTransaction();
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
                _pcpos.ComPortName = com;
                _pcpos.Pc2PosAmount = paymentData.Amount.ToString();
                _pcpos.PcPosMode = PcPosConnectionType.Serial;

                _pcpos.AsyncPcPosSaleTransaction();
            }
            catch (Exception e)
            {
                return ActionResult.UnSuccessResult(e.Message);
            }

            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            _pcpos.AbortPcPosOperation();
        }

        private void PcposSaleResult(object sender, PosResult e)
        {
            // Only response code "00" counts as approved. The message is OptionalField when
            // present, otherwise PcPosStatus. Date and time are joined with a space.
            OnPOSResponsed(e.ResponseCode == "00"
                ? POSResponse.Successd(e.Amount, e.CardNo, e.TransactionDate + " " + e.TransactionTime, string.IsNullOrEmpty(e.OptionalField) ? e.PcPosStatus : e.OptionalField,
                    e.Rrn, e.ResponseCode, e.Terminal, e.TransactionNo)
                : POSResponse.UnSuccessd(e.ResponseCode, string.IsNullOrEmpty(e.OptionalField) ? e.PcPosStatus : e.OptionalField));
        } 
    }
}
