/*
 * Covers the driver's jobs that need no running fixture: version and description, name
 * translation, the parameter list and setting parameters by name in any case, opening and closing
 * IDs, the self test, and the additional action that launches the configured address. Each test
 * builds a fresh Native, so no state carries between tests. Server.Open is used here as a static
 * helper, with no fixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace BelmeVel.Tests
{
    // The driver's jobs that need no server
    public class DriverTests
    {
        [Fact]
        public void DescriptionGivesVersionAndEquipmentType()
        {
            var Driver = new Native();
            Assert.Equal("20.1.29.14", Driver.GetVersion());
            string Name, Description = "", EquipmentType = "", Url = "";
            double Revision = 0;
            bool Library = true, Installed = false;
            // Element 3 of the description is the equipment type, which is the register type
            // before any EquipmentType is set.
            Assert.Equal("ККТ", Driver.ПолучитьОписание(out Name, ref Description, ref EquipmentType, ref Revision, ref Library, ref Installed, ref Url)[3]);
            Driver.SetParameter("EquipmentType", "ДисплейПокупателя");
            var Result = Driver.ПолучитьОписание(out Name, ref Description, ref EquipmentType, ref Revision, ref Library, ref Installed, ref Url);
            Assert.Equal(true, Result[0]);
            Assert.Equal("ДисплейПокупателя", Result[3]);
            // After switching to the customer display type, element 4 is expected as the double
            // 2002.
            Assert.Equal(2002d, Result[4]);
        }

        [Fact]
        public void LocalNamesMapBothWays()
        {
            var Driver = new Native();
            Assert.Equal("ОткрытьСмену", Driver.GetLocalName("OpenShift"));
            Assert.Equal("GetWeight", Driver.GetLocalName("ПолучитьВес"));
            // Translation works both ways, English to local and local to English. An unknown name
            // gives an empty string rather than failing.
            Assert.Equal("", Driver.GetLocalName("Unknown"));
        }

        [Fact]
        public void ParametersAreDescribedAndSetWhateverTheirCase()
        {
            var Driver = new Native();
            var Settings = new XmlDocument();
            var Parameters = "";
            Settings.LoadXml((string)Driver.GetParameters(ref Parameters)[1]);
            // The sequence compare is element by element, so the parameters must be listed in this
            // order.
            Assert.Equal(new[] { "UrlServer", "NumDevice", "User", "Password" },
                Settings.SelectNodes("//Parameter").Cast<XmlElement>().Select(Parameter => Parameter.GetAttribute("Name")));
            // The names are given in upper, lower and mixed case, and the properties read below
            // show that each value landed.
            Assert.True(Driver.SetParameter("URLSERVER", "http://127.0.0.1:1"));
            Assert.True(Driver.SetParameter("numdevice", "3"));
            Assert.True(Driver.SetParameter("Password", "secret"));
            Assert.Equal("http://127.0.0.1:1", Driver.UrlServer);
            Assert.Equal("3", Driver.NumDevice);
            Assert.Equal("secret", Driver.Password);
        }

        [Fact]
        public void OpenGivesAnIdThatCloseRemoves()
        {
            var Driver = new Native();
            var DeviceID = Server.Open(Driver);
            Assert.NotNull(Driver.FindDevice(DeviceID));
            // After a successful Open the last error is code 0 with an empty message.
            Assert.Equal(new object[] { 0, "" }, Driver.GetLastError(""));
            Assert.True(Driver.Close(DeviceID));
            Assert.Null(Driver.FindDevice(DeviceID));

            // The closed ID is no longer found, so the command fails with code 401 and a
            // not-connected message.
            Assert.False(Driver.PrintZReport(DeviceID));
            var Error = Driver.GetLastError("");
            Assert.Equal(401, Error[0]);
            Assert.StartsWith("Устройство не подключено", (string)Error[1]);
        }

        [Fact]
        public void DeviceTestPasses()
        {
            Assert.Equal(new object[] { true, "Тест пройден", "Н" }, new Native().DeviceTest("", ""));
        }

        [Fact]
        public void SettingServerStartsTheConfiguredAddress()
        {
            var Driver = new Native();
            Assert.Contains("SettingServer", (string)Driver.GetAdditionalActions("")[1]);
            Assert.False(Driver.DoAdditionalAction("Unknown"));

            // Mono cannot open an http address here, so the address is an executable file
            var Script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sh");
            // The script creates a marker file named after itself. The loop below waits up to 50 ×
            // 100 ms = 5 s for that file, so the test does not assume the process has run by the
            // time DoAdditionalAction returns.
            File.WriteAllText(Script, "#!/bin/sh\ntouch \"$0.ran\"\n");
            Process.Start("chmod", "+x " + Script).WaitForExit();
            Driver.SetParameter("UrlServer", Script);
            // The action name is given in lower case and is still accepted.
            Assert.True(Driver.DoAdditionalAction("settingserver"));
            for (int i = 0; i < 50 && !File.Exists(Script + ".ran"); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Script + ".ran"));
        }
    }
}
