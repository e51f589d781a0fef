using System;
using System.Collections.Concurrent;
using PlusDotNetDependencies.POS;
using PlusDotNetDependencies.POS.General;
using Stubs;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    public class PaymentTests : IDisposable
    {
        private readonly BlockingCollection<POSResponse> _responses = new BlockingCollection<POSResponse>();

        public void Dispose()
        {
            StubTerminal.DeclineCode = null;
        }

        private POSResponse Pay(POSType posType, ConnectionType connectionType, string amount)
        {
            var pos = new GeneralPOS();
            pos.POSResponsed += _responses.Add;
            var connectionInfo = new ConnectionInfo { Type = connectionType, IPAddress = "127.0.0.1", Port = "8888", COM = "COM3" };
            var result = pos.Connect((int)posType, connectionInfo, new PaymentData { Amount = amount, Customer = "Ali", TransactionNO = "15" });
            Assert.True(result.IsSuccess, result.Message);
            Assert.True(_responses.TryTake(out var response, TimeSpan.FromSeconds(10)), "no POSResponsed");
            return response;
        }

        [Fact]
        public void AMelliSaleOverLanIsApprovedThenDeclinedWithTheBankCode()
        {
            var approved = Pay(POSType.Melli, ConnectionType.LAN, "125000");
            Assert.True(approved.IsSuccessful);
            Assert.Equal("125000", approved.Amount);
            Assert.Equal("00", approved.ResponseCode);
            Assert.False(string.IsNullOrEmpty(approved.ReferenceNumber));

            StubTerminal.DeclineCode = "51";
            var declined = Pay(POSType.Melli, ConnectionType.LAN, "125000");
            Assert.False(declined.IsSuccessful);
            Assert.Equal("51", declined.ResponseCode);
        }
    }
}
