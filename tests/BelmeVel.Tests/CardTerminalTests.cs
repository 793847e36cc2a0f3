/*
 * Tests the card terminal driver through the shared Server fixture, with each test opening its own
 * device number through Terminal so that printed output and operations do not mix between tests.
 * Each call is checked in two ways: by the object array it returns, where element 0 is success,
 * and, on failure, by the reason that Server.Error reads back. The payment test also builds a
 * second Server and disposes it while a payment is pending. This checks that the pending call ends
 * with false and a connection error instead of hanging.
 */
using System.Threading.Tasks;
using Xunit;

namespace BelmeVel.Tests
{
    // The card terminal: each operation is answered Run first and its outcome polled with GetRezult
    public class CardTerminalTests : IClassFixture<Server>
    {
        readonly Server Server;

        public CardTerminalTests(Server Server)
        {
            this.Server = Server;
        }

        /// <summary>
        /// Gets the driver for terminal NumDevice from the fixture and opens it. The out DeviceID
        /// is the value every later call must pass to address that device.
        /// </summary>
        Native Terminal(int NumDevice, out string DeviceID)
        {
            var Driver = Server.Driver("ЭквайринговыйТерминал", NumDevice);
            DeviceID = Server.Open(Driver);
            return Driver;
        }

        [Fact]
        public async Task PaymentIsReturnedUpToItsAmount()
        {
            string DeviceID;
            var Driver = Terminal(1, out DeviceID);
            var Paid = Driver.PayByPaymentCard(DeviceID, "2200123456789012", 100, "", "", "", "");
            // Element 2 is expected masked: the first six and last four digits stay and the middle
            // six become asterisks. Element 4 is "1" for a payment here, while the confirmation in
            // the next test gives "2".
            Assert.Equal(new object[] { true, DeviceID, "220012******9012", 100d, "1" }, new[] { Paid[0], Paid[1], Paid[2], Paid[3], Paid[4] });
            var RRNCode = (string)Paid[5];
            Assert.Equal(12, RRNCode.Length);
            Assert.Equal(6, ((string)Paid[6]).Length);
            Assert.Contains("ОПЛАТА\nКарта: 220012******9012\nСумма: 100", (string)Paid[7]);

            // The refund of 30 leaves 70 of the 100 paid, so cancelling 80 by the same RRN must
            // fail, and the message carries the 70 remaining.
            Assert.Equal(true, Driver.ReturnPaymentByPaymentCard(DeviceID, "", 30, "", RRNCode, "", "")[0]);
            Assert.Equal(false, Driver.CancelPaymentByPaymentCard(DeviceID, "", 80, "", RRNCode, "", "")[0]);
            Assert.Equal("Сумма больше остатка операции: 70", Server.Error(Driver));

            // The server stops while the payment waits for its outcome: the failed poll gives false and its error
            var Stopping = new Server();
            var Stopped = Stopping.Driver("ЭквайринговыйТерминал", 1);
            // The driver comes from the second server, and the ID is opened with the shared
            // fixture's helper. The one-second delay lets the payment call start before Stopping
            // is disposed.
            var StoppedID = Server.Open(Stopped);
            var Payment = Task.Run(() => Stopped.PayByPaymentCard(StoppedID, "", 100, "", "", "", ""));
            await Task.Delay(1000);
            Stopping.Dispose();
            Assert.Equal(false, (await Payment)[0]);
            Assert.Contains("ConnectFailure", Server.Error(Stopped));
        }

        [Fact]
        public void PreauthorisationIsConfirmedByItsRRNCode()
        {
            string DeviceID;
            var Driver = Terminal(2, out DeviceID);
            var Authorised = Driver.AuthorisationByPaymentCard(DeviceID, "", 200, "", "", "", "");
            Assert.Equal(true, Authorised[0]);
            var Confirmed = Driver.AuthConfirmationByPaymentCard(DeviceID, "", 150, "", (string)Authorised[5], "123456", "");
            Assert.Equal(new object[] { true, "2", Authorised[5], "123456" }, new[] { Confirmed[0], Confirmed[4], Confirmed[5], Confirmed[6] });
            Assert.StartsWith("ЗАВЕРШЕНИЕ ПРЕАВТОРИЗАЦИИ", (string)Confirmed[7]);

            Assert.Equal(false, Driver.CancelAuthorisationByPaymentCard(DeviceID, "", 50, "", "000000000000", "", "")[0]);
            Assert.Equal("Не найдена операция с RRN 000000000000", Server.Error(Driver));
        }

        [Fact]
        public void ReversalAndSettlementCoverTheDaysOperations()
        {
            string DeviceID;
            var Driver = Terminal(3, out DeviceID);
            Assert.Equal(false, Driver.PayByPaymentCard(DeviceID, "", 0, "", "", "", "")[0]);
            Assert.Equal("Сумма операции должна быть больше 0", Server.Error(Driver));

            Assert.Equal(true, Driver.PayByPaymentCard(DeviceID, "", 50, "", "", "", "")[0]);
            Assert.Equal(true, Driver.PayByPaymentCard(DeviceID, "", 20, "", "", "", "")[0]);
            Assert.Equal(new object[] { true, DeviceID }, Driver.EmergencyReversal(DeviceID));
            Assert.Equal(new object[] { true, DeviceID, "ИТОГИ ДНЯ\nОпераций: 1\nСумма: 50" }, Driver.Settlement(DeviceID, ""));
            Assert.Equal(new object[] { true }, Driver.PrintSlipOnTerminal());
            Assert.EndsWith("ИТОГИ ДНЯ\nОпераций: 1\nСумма: 50\n----- устройство 3 -----\nИТОГИ ДНЯ\nОпераций: 1\nСумма: 50\n", Server.Printed(3));
        }
    }
}
