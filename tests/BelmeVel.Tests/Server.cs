/*
 * Runs a UnitServer on a free loopback port for a test class, with its output collected in a
 * shared StringWriter, and builds Native drivers aimed at its URL. Tests open a device through
 * Driver and Open, or use Register for a device with an open shift. They read per-device output
 * through Printed and the last error through Error. Dispose stops the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BelmeVel.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeVel.Tests
{
    // The stand-in Unit-server on a free port, one for each test class, and the driver as the host
    // sets it going against it.
    public class Server : IDisposable
    {
        public readonly UnitServer Unit;
        public readonly StringWriter Out = new StringWriter();
        public readonly string Url;

        public Server()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so UnitServer
            // can bind that port.
            var Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            var Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            Unit = new UnitServer { Port = Port, Weight = 1.5m, Out = Out };
            Unit.Start();
            Url = "http://127.0.0.1:" + Port;
        }

        public Native Driver(string EquipmentType, int NumDevice, string Password = "")
        {
            var Driver = new Native();
            Driver.SetParameter("EquipmentType", EquipmentType);
            Driver.SetParameter("UrlServer", Url);
            Driver.SetParameter("NumDevice", NumDevice.ToString());
            Driver.SetParameter("User", "User");
            Driver.SetParameter("Password", Password);
            return Driver;
        }

        public static string Open(Native Driver)
        {
            // The device ID is element 1 of the array Open returns.
            return (string)Driver.Open("")[1];
        }

        // A register registered with these data and a shift opened on it
        public const string Registration = "<Parameters CashierName=\"Иванов\" KKTNumber=\"0000000001012345\" OrganizationName=\"ООО Ромашка\" VATIN=\"7700000000\" "
            + "FNSWebSite=\"www.nalog.gov.ru\" OFDOrganizationName=\"ОФД\" BSOSing=\"true\" DataEncryption=\"true\" TaxVariant=\"0\" />";
        public const string Cashier = "<InputParameters><Parameters CashierName=\"Иванов\" /></InputParameters>";

        public Native Register(int NumDevice, out string DeviceID)
        {
            var Driver = this.Driver("ККТ", NumDevice);
            DeviceID = Open(Driver);
            // Registration has to succeed before OpenShift, and each step is asserted so a failure
            // stops the test here.
            Assert.True(Driver.OperationFN(DeviceID, 1, Registration));
            Assert.Equal(true, Driver.OpenShift(DeviceID, Cashier, "", 0, 0)[0]);
            return Driver;
        }

        // What the stand-in printed for one device
        public string Printed(int NumDevice)
        {
            string Text;
            // The text is read under a lock on Out.
            lock (Out) Text = Out.ToString();
            // Splitting removes the header text, so it is added back to each kept block. With
            // NumDevice 1, a block beginning "12 -----" is skipped because it does not start with
            // "1 -----".
            return string.Concat(Text.Split(new[] { "----- устройство " }, StringSplitOptions.None)
                .Where(Block => Block.StartsWith(NumDevice + " -----")).Select(Block => "----- устройство " + Block));
        }

        public static string Error(Native Driver)
        {
            return (string)Driver.GetLastError("")[1];
        }

        public void Dispose()
        {
            Unit.Stop();
        }
    }
}
