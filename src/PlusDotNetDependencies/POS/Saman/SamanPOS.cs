using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using PlusDotNetDependencies.Tools;

namespace PlusDotNetDependencies.POS.Saman
{
    public class SamanPOS : POSBase
    {
        private PcPosFactory _pcPosFactory;  

        protected override ActionResult ConnectToLAN(string ipAddress, string port, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            _pcPosFactory = new PcPosFactory();
            _pcPosFactory.PosResultReceived += PcPosFactory_PosResultReceived;
            _pcPosFactory.SetLan(ipAddress);
            _pcPosFactory.Initialization(ResponseLanguage.Persian, 0, AsyncType.Async);

            _pcPosFactory.PcStarterPurchase(paymentData.Amount.ToString(), string.Empty, string.Empty, string.Empty, null, null);
            return ActionResult.SuccessResult();
        }

        protected override ActionResult ConnectToSerial(string com, PaymentData paymentData, DeviceInfo deviceInfo)
        {
            _pcPosFactory = new PcPosFactory();
            _pcPosFactory.PosResultReceived += PcPosFactory_PosResultReceived;
            _pcPosFactory.SetCom(com);
            _pcPosFactory.Initialization(ResponseLanguage.Persian, 0, AsyncType.Async);

            _pcPosFactory.PcStarterPurchase(paymentData.Amount.ToString(), string.Empty, string.Empty, string.Empty, null, null);
            return ActionResult.SuccessResult();
        }

        public override void ClosePort()
        {
            _pcPosFactory.Dispose();
        }

        private string GenerateMessage(PaymentData paymentData)
        {
            return
                $"<Item1>مشتری</Item1>\n<Value1>{paymentData.Customer}</Value1>\n<Printed1>1</Printed1>\n<Item2>شماره فاکتور</Item2>\n<Value2>{paymentData.TransactionNO}</Value2>\n<Printed2>1</Printed2>\n<Item3>تاریخ</Item3>\n<Value3>{paymentData.Date}</Value3>\n<Printed3>1</Printed3>\n<Amount1>{paymentData.Amount}</Amount1>\n<TotalFee>{paymentData.Amount}</TotalFee>\n<PrgVer>" + GetType().Assembly.ImageRuntimeVersion + "</PrgVer>\n<SegmentPurchase>false</SegmentPurchase>";
        }

        private void PcPosFactory_PosResultReceived(PosResult posResult)
        {
            var transactionType = _pcPosFactory.GetTransactionType();

            if (transactionType == TransactionType.PcStarterPurchase ||
                transactionType == TransactionType.PcStarterPurchase_Balance)
            {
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
