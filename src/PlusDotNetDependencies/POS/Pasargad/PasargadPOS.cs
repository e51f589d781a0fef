/*
 * Starts a sale on a terminal through a PcPosClassLibrary.PCPOS object, over LAN or a COM port,
 * and converts its DataRecieved event into a POSResponse. The connect methods only start the sale;
 * the outcome arrives later through PcPosDataRecieved.
 */
using System;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.Pasargad
{
    public class PasargadPOS : POSBase
    {

        private PcPosClassLibrary.PCPOS _pcPos;
        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                _pcPos = new PcPosClassLibrary.PCPOS(int.Parse(port), ipAddress);
                _pcPos.DataRecieved += PcPosDataRecieved;
                // A non-numeric amount throws FormatException here and is returned as a failure
                // result.
                _pcPos.Sale(long.Parse(paymentData.Amount));
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
            return ActionResult.SuccessResult();
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            try
            {
                _pcPos = new PcPosClassLibrary.PCPOS(com);
                _pcPos.DataRecieved += PcPosDataRecieved;
                _pcPos.Sale(long.Parse(paymentData.Amount));
            }
            catch (Exception ex)
            {
                return ActionResult.UnSuccessResult(ex.Message);
            }
            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            // _pcPos is set only by a connect call, so ClosePort must come after one.
            _pcPos.Close();
        }

        private void PcPosDataRecieved(object sender, PcPosClassLibrary.DataRecievedArgs e)
        {
            // The connection is closed before the result is raised.
            _pcPos.Close();

            // Success requires error code 0 and an amount other than "0"; anything else is a
            // failure with the library's error message.
            if (e.recievedData.ErrorCode == 0 && e.recievedData.Amount != "0")
            {
                var recievedData = e.recievedData;

                OnPOSResponsed(POSResponse.Successd(recievedData.Amount, recievedData.CardNumber,
                    recievedData.Date,
                    recievedData.ErrorMessage, recievedData.ReferenceNumber, recievedData.ErrorCode.ToString(),
                    recievedData.TerminalCode, recievedData.SequenceNumber));

            }

            else
            {
                OnPOSResponsed(POSResponse.UnSuccessd(e.recievedData.ErrorCode.ToString(), e.recievedData.ErrorMessage));
            }
        }
    }
}
