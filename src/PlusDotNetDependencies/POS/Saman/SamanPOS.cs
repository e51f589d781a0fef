/*
 * Starts a purchase on a terminal through the PcPos library and forwards its result
 * asynchronously. Each connect path creates a new PcPosFactory, subscribes the result handler and
 * selects LAN or COM. It then initializes the factory for Persian responses in async mode and
 * starts the purchase, returning success without waiting. PcPosFactory_PosResultReceived later
 * turns purchase results into a POSResponse raised through the base class.
 */
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.Saman
{
    public class SamanPOS : POSBase
    {
        /// <summary>
        /// Replaced on every connect; ClosePort and the result handler act on the latest one.
        /// </summary>
        private PcPosFactory _PcPosFactory;  

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            _PcPosFactory = new PcPosFactory();
            _PcPosFactory.PosResultReceived += PcPosFactory_PosResultReceived;
            _PcPosFactory.SetLan(ipAddress);
            _PcPosFactory.Initialization(ResponseLanguage.Persian, 0, AsyncType.Async);

            // Only the amount is passed; the other text arguments are empty and the last two are
            // null.
            _PcPosFactory.PcStarterPurchase(paymentData.Amount.ToString(), string.Empty, string.Empty, string.Empty, null, null);
            return ActionResult.SuccessResult();
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            _PcPosFactory = new PcPosFactory();
            _PcPosFactory.PosResultReceived += PcPosFactory_PosResultReceived;
            _PcPosFactory.SetCom(com);
            _PcPosFactory.Initialization(ResponseLanguage.Persian, 0, AsyncType.Async);

            _PcPosFactory.PcStarterPurchase(paymentData.Amount.ToString(), string.Empty, string.Empty, string.Empty, null, null);
            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            _PcPosFactory.Dispose();
        }

        private string GenerateMessage(PaymentData paymentData)
        {
            // Builds Item/Value/Printed tag triples for customer, transaction number and date. It
            // also puts the amount in two tags and adds the assembly's runtime version string.
            return
                $"<Item1>مشتری</Item1>\n<Value1>{paymentData.Customer}</Value1>\n<Printed1>1</Printed1>\n<Item2>شماره فاکتور</Item2>\n<Value2>{paymentData.TransactionNO}</Value2>\n<Printed2>1</Printed2>\n<Item3>تاریخ</Item3>\n<Value3>{paymentData.Date}</Value3>\n<Printed3>1</Printed3>\n<Amount1>{paymentData.Amount}</Amount1>\n<TotalFee>{paymentData.Amount}</TotalFee>\n<PrgVer>" + GetType().Assembly.ImageRuntimeVersion + "</PrgVer>\n<SegmentPurchase>false</SegmentPurchase>";
        }

        private void PcPosFactory_PosResultReceived(PosResult posResult)
        {
            var transactionType = _PcPosFactory.GetTransactionType();

            // Results for any other transaction type are ignored and raise nothing.
            if (transactionType == TransactionType.PcStarterPurchase ||
                transactionType == TransactionType.PcStarterPurchase_Balance)
            {
                // Response code "00" is success; otherwise only the code and the library's
                // description are reported.
                if (posResult.ResponseCode == "00")
                {
                    OnPOSResponsed(POSResponse.Successd(posResult.ReqAmount, posResult.CardNumberMask, posResult.TxnDate, posResult.ResponseDescription, posResult.RRN,
                        posResult.ResponseCode, posResult.TerminalId, posResult.TraceNumber));
                }
                else
                {
                    OnPOSResponsed(POSResponse.UnSuccessd(posResult.ResponseCode, posResult.ResponseDescription));
                }
            }
        }
    }
}
