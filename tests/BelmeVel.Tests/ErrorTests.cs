/*
 * Checks how failures reach the host: a command that has no meaning for the device type, a
 * register opened with a wrong password, and a driver pointed at an address where nothing listens.
 * In every case the call must return false and leave a non-empty reason that Server.Error can
 * read.
 */
using System;
using System.Linq;
using Xunit;

namespace BelmeVel.Tests
{
    // How a failure reaches the host: false first, then the reason from GetLastError
    public class ErrorTests : IClassFixture<Server>
    {
        readonly Server Server;

        public ErrorTests(Server Server)
        {
            this.Server = Server;
        }

        [Fact]
        public void ServerErrorAndWrongPasswordGiveFalseAndTheirMessage()
        {
            var Driver = Server.Driver("ДисплейПокупателя", 1);
            var DeviceID = Server.Open(Driver);
            // A display has no cash drawer: the driver sends no command
            Assert.False(Driver.OpenCashDrawer(DeviceID));
            // Code 401 comes with an unknown-command message that names an empty command.
            Assert.Equal(new object[] { 401, "Неизвестная команда: \"\"" }, Driver.GetLastError(""));

            // With "wrong" as the third argument, the server answers with HTTP 401. The message
            // kept is the .NET WebException text for that status.
            Driver = Server.Driver("ККТ", 2, "wrong");
            DeviceID = Server.Open(Driver);
            Assert.False(Driver.PrintZReport(DeviceID));
            Assert.Equal("The remote server returned an error: (401) Unauthorized.", Server.Error(Driver));
        }

        [Fact]
        public void EveryCommandFailsWhenTheServerIsNotRunning()
        {
            var Driver = new Native();
            // Port 1 on the loopback address is used so that every request fails to connect.
            Driver.SetParameter("UrlServer", "http://127.0.0.1:1");
            Driver.SetParameter("NumDevice", "1");
            var ID = Server.Open(Driver);
            // PrintXReport returns a bool, so it is wrapped in a one-element array to fit the
            // shared Func<object[]> shape that the loop indexes.
            var Results = new Func<object[]>[] {
                () => Driver.PrintLabels(ID, "<Labels />", ""), () => Driver.UploadTable(ID, "<Table />", ""),
                () => Driver.DownloadTable(ID, ""), () => Driver.ClearTable(ID),
                () => Driver.PayByPaymentCard(ID, "", 1, "", "", "", ""), () => Driver.ReturnPaymentByPaymentCard(ID, "", 1, "", "", "", ""),
                () => Driver.CancelPaymentByPaymentCard(ID, "", 1, "", "", "", ""), () => Driver.AuthorisationByPaymentCard(ID, "", 1, "", "", "", ""),
                () => Driver.AuthConfirmationByPaymentCard(ID, "", 1, "", "", "", ""), () => Driver.CancelAuthorisationByPaymentCard(ID, "", 1, "", "", "", ""),
                () => Driver.EmergencyReversal(ID), () => Driver.Settlement(ID, ""), () => Driver.PrintSlipOnTerminal(),
                () => Driver.Calibrate(ID, 1), () => Driver.GetWeight(ID, 0), () => Driver.UploadGoods(ID, "<Goods />", ""), () => Driver.ClearGoods(ID),
                () => Driver.InitializePrinter(ID), () => Driver.GetDataKKT(ID, ""), () => new object[] { Driver.PrintXReport(ID) } };
            foreach (var Command in Results)
            {
                // LastError is cleared before each command, so a non-empty error proves this
                // command set it rather than an earlier one.
                Driver.LastError = "";
                Assert.Equal(false, Command()[0]);
                Assert.NotEqual("", Server.Error(Driver));
            }
        }
    }
}
