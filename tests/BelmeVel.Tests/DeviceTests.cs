/*
 * Drives every device kind except the register through the shared Server fixture, with each test
 * on its own device number so that Server.Printed shows only that test's output. Most calls are
 * checked by their returned arrays, which echo true, the device ID and the inputs. Side effects
 * are checked as text in the device's printed log, where successive operations appear under a
 * device header line. The scanner test turns a managed callback into a native pointer and tracks
 * which scans reach it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace BelmeVel.Tests
{
    // The devices other than the register against the stand-in; each test has a device of its own
    public class DeviceTests : IClassFixture<Server>
    {
        readonly Server Server;

        public DeviceTests(Server Server)
        {
            this.Server = Server;
        }

        [Fact]
        public void LabelPrinterPrintsLabels()
        {
            var Driver = Server.Driver("ПринтерЭтикеток", 1);
            var DeviceID = Server.Open(Driver);
            Assert.Equal(new object[] { true, DeviceID }, Driver.InitializePrinter(DeviceID));
            var Labels = "<Labels><Label Name=\"Молоко\" Price=\"45\" /></Labels>";
            Assert.Equal(new object[] { true, DeviceID, Labels, "Final" }, Driver.PrintLabels(DeviceID, Labels, "Final"));
            // EndsWith is used because the log for device 1 accumulates across calls. The labels
            // XML is expected verbatim after the heading that names the mode.
            Assert.EndsWith("ПЕЧАТЬ ЭТИКЕТОК (Final)\n" + Labels + "\n", Server.Printed(1));
        }

        [Fact]
        public void CustomerDisplayShowsAndClears()
        {
            var Driver = Server.Driver("ДисплейПокупателя", 2);
            var DeviceID = Server.Open(Driver);
            Assert.Equal(new object[] { true, DeviceID, "Итого: 100" }, Driver.StringOutputOnCustomerDisplay(DeviceID, "Итого: 100"));
            Assert.Equal(new object[] { true, DeviceID }, Driver.ClearCustomerDisplay(DeviceID));
            // The expected values are boxed doubles, so the driver must return 20 and 2 as double.
            // Boxed ints would not equal them in an object-array compare.
            Assert.Equal(new object[] { true, DeviceID, 20d, 2d }, Driver.GetOutputOptions(DeviceID, 0, 0));
            Assert.EndsWith("Дисплей: Итого: 100\n----- устройство 2 -----\nДисплей очищен\n", Server.Printed(2));
        }

        [Fact]
        public void DataCollectionTerminalKeepsItsTable()
        {
            var Driver = Server.Driver("ТерминалСбораДанных", 3);
            var DeviceID = Server.Open(Driver);
            var Table = "<Table><Row BarCode=\"4600000000001\" Quantity=\"2\" /><Row BarCode=\"4600000000002\" Quantity=\"1\" /></Table>";
            Assert.Equal(true, Driver.UploadTable(DeviceID, Table, "Final")[0]);
            Assert.Contains("ТСД: получено строк таблицы: 2", Server.Printed(3));
            Assert.Equal(new object[] { true, DeviceID, Table }, Driver.DownloadTable(DeviceID, ""));
            Assert.Equal(new object[] { true, DeviceID }, Driver.ClearTable(DeviceID));
            // After ClearTable the download gives an empty string, not an empty Table element.
            Assert.Equal(new object[] { true, DeviceID, "" }, Driver.DownloadTable(DeviceID, ""));
        }

        [Fact]
        public void ScalesWeighLessTheTare()
        {
            var Driver = Server.Driver("ЭлектронныеВесы", 4);
            var DeviceID = Server.Open(Driver);
            Assert.Equal(new object[] { true, DeviceID, 0.25 }, Driver.Calibrate(DeviceID, 0.25));
            // Both weights are compared as boxed doubles. After calibrating with 0.25, the weight
            // expected back is 1.25.
            Assert.Equal(new object[] { true, DeviceID, 1.25 }, Driver.GetWeight(DeviceID, 0));
        }

        [Fact]
        public void LabelScalesTakeAndClearGoods()
        {
            var Driver = Server.Driver("ВесыСПечатьюЭтикеток", 5);
            var DeviceID = Server.Open(Driver);
            var Goods = "<Goods><Good PLU=\"1\" Name=\"Сыр\" /><Good PLU=\"2\" Name=\"Колбаса\" /><Good PLU=\"3\" Name=\"Рыба\" /></Goods>";
            Assert.Equal(new object[] { true, DeviceID, Goods, "Final" }, Driver.UploadGoods(DeviceID, Goods, "Final"));
            Assert.Equal(new object[] { true, DeviceID }, Driver.ClearGoods(DeviceID));
            // The three Good elements make the count 3. The clear shows up as a separate entry
            // under the device 5 header.
            Assert.EndsWith("получено товаров: 3\n----- устройство 5 -----\nВесы с печатью этикеток: товары очищены\n", Server.Printed(5));
        }

        [Fact]
        public void ScansReachTheHostUntilTheScannerIsClosed()
        {
            var Events = new BlockingCollection<string>();
            // The callback as the host hands it over: a function pointer passed as a double
            Native.RunExternalEvent Callback = (Source, Message, Data) => Events.Add(Source + " | " + Message + " | " + Data);
            // The delegate is turned into a raw pointer widened to long, which is the form
            // SetFunExternalEvent takes. GC.KeepAlive at the end keeps Callback reachable, so the
            // pointer never refers to a collected delegate.
            var Pointer = Marshal.GetFunctionPointerForDelegate(Callback).ToInt64();

            var Scanner = Server.Driver("СканерШтрихкода", 6);
            // The callback is set before Open, both here and for the reader below.
            Scanner.SetFunExternalEvent(Pointer);
            var ScannerID = Server.Open(Scanner);
            // Server.Unit.Scan feeds a barcode in on the server side. The event must arrive within
            // ten seconds as device ID, message kind and code, joined by the callback's
            // separators.
            Server.Unit.Scan("4600000000001");
            string Event;
            Assert.True(Events.TryTake(out Event, 10000));
            Assert.Equal(ScannerID + " | Штрихкод | 4600000000001", Event);

            Assert.True(Scanner.Close(ScannerID));
            // After Close the test waits five seconds before the next scan, then expects no event
            // for four more, so the closed scanner must not deliver.
            Thread.Sleep(5000);
            Server.Unit.Scan("4600000000002");
            Assert.False(Events.TryTake(out Event, 4000));

            // The scan nobody took goes to the card reader opened next
            var Reader = Server.Driver("СчитывательМагнитныхКарт", 7);
            Reader.SetFunExternalEvent(Pointer);
            var ReaderID = Server.Open(Reader);
            // The event carries the reader's own ID and the card-data message kind, but its
            // payload is the barcode scanned while no device was listening.
            Assert.True(Events.TryTake(out Event, 10000));
            Assert.Equal(ReaderID + " | ДанныеКарты | 4600000000002", Event);
            Reader.Close(ReaderID);
            GC.KeepAlive(Callback);
        }
    }
}
