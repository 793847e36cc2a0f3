/*
 * Exercises the fiscal register and the receipt printer through the shared Server fixture, with
 * each test on its own device number so that Server.Printed shows only that test's output. Most
 * tests get an opened device from Server.Register. Tests that follow the register's state from the
 * start open one with Server.Driver and Server.Open and register it with OperationFN themselves.
 * Small helpers build check packages and call ProcessCheck with fixed trailing arguments. Results
 * are then read from the returned arrays, from XML tables parsed by Xml, and from the printed
 * text.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Xunit;

namespace BelmeVel.Tests
{
    // The register (ККТ) and the receipt printer against the stand-in; each test has a device of its own
    public class RegisterTests : IClassFixture<Server>
    {
        readonly Server Server;

        public RegisterTests(Server Server)
        {
            this.Server = Server;
        }

        /// <summary>
        /// Parses the text and returns the first element in document order that has any attribute,
        /// counting the root itself. A wrapper without attributes thus yields the row inside it,
        /// and the result is null when no element has one. Text must be a string, or the cast
        /// throws.
        /// </summary>
        static XmlElement Xml(object Text)
        {
            var Document = new XmlDocument();
            Document.LoadXml((string)Text);
            return (XmlElement)Document.DocumentElement.SelectSingleNode("descendant-or-self::*[@*]");
        }

        /// <summary>
        /// Builds a CheckPackage with a fixed cashier and tax variant 0. Parameters is spliced raw
        /// into the Parameters element, Positions goes between the Positions tags, and Payments
        /// goes into the Payments element; the default payment is 1000 in cash. Nothing is escaped,
        /// so every piece must already be well-formed XML or attribute text.
        /// </summary>
        static string Check(string Parameters, string Positions, string Payments = "Cash=\"1000\"")
        {
            return "<CheckPackage><Parameters CashierName=\"Иванов\" TaxVariant=\"0\" " + Parameters + " /><Positions>" + Positions
                + "</Positions><Payments " + Payments + " /></CheckPackage>";
        }

        /// <summary>
        /// One and a half units sum to 90 after a discount of 10. The price before discount is (90
        /// + 10) / 1.5 = 66.666…, which the printout shows as 66.67.
        /// </summary>
        const string Milk = "<FiscalString Name=\"Молоко\" Quantity=\"1.5\" SumWithDiscount=\"90\" DiscountSum=\"10\" Tax=\"20\" />";

        /// <summary>
        /// Passes zero and empty values for the trailing arguments, so tests vary only the package
        /// and whether the check is electronic.
        /// </summary>
        object[] ProcessCheck(Native Driver, string DeviceID, string Package, bool Electronically = false)
        {
            return Driver.ProcessCheck(DeviceID, Electronically, Package, 0, 0, "", "");
        }

        [Fact]
        public void GetDataKKTGivesTheRegistrationData()
        {
            string DeviceID;
            var Driver = Server.Register(1, out DeviceID);
            var Result = Driver.GetDataKKT(DeviceID, "");
            Assert.Equal(true, Result[0]);
            // Element 2 holds the registration table, and Xml returns its Parameters element
            // because that is the first element with attributes.
            var Table = Xml(Result[2]);
            Assert.Equal("Parameters", Table.Name);
            Assert.Equal("ООО Ромашка", Table.GetAttribute("OrganizationName"));
            Assert.Equal("7700000000", Table.GetAttribute("VATIN"));
            Assert.Equal("0000000001012345", Table.GetAttribute("KKTNumber"));
            Assert.Equal("www.nalog.gov.ru", Table.GetAttribute("FNSWebSite"));
            Assert.Equal("ОФД", Table.GetAttribute("OFDOrganizationName"));
            Assert.Equal("true", Table.GetAttribute("Fiscal"));
            Assert.Equal("true", Table.GetAttribute("BSOSign"));
            Assert.Equal("true", Table.GetAttribute("DataEncryption"));
            Assert.Equal("9999078900010001", Table.GetAttribute("FNSerialNumber"));
        }

        [Fact]
        public void OperationFNRegistersReregistersAndCloses()
        {
            var Driver = Server.Driver("ККТ", 2);
            var DeviceID = Server.Open(Driver);
            // Operation 1 registers with the fixture's registration XML, operation 2 reregisters
            // with the reason code taken from its parameters, and operation 3 closes the FN.
            Assert.True(Driver.OperationFN(DeviceID, 1, Server.Registration));
            Assert.True(Driver.OperationFN(DeviceID, 2, "<Parameters ReasonCode=\"1\" OrganizationName=\"ООО Ромашка\" />"));
            // Reason code 1 is expected to give a new FN serial number, while reason code 3 is
            // expected to change the organisation name.
            Assert.Equal("9999078900020002", Xml(Driver.GetDataKKT(DeviceID, "")[2]).GetAttribute("FNSerialNumber"));
            Assert.True(Driver.OperationFN(DeviceID, 2, "<Parameters ReasonCode=\"3\" OrganizationName=\"ООО Лютик\" />"));
            Assert.Equal("ООО Лютик", Xml(Driver.GetDataKKT(DeviceID, "")[2]).GetAttribute("OrganizationName"));

            // A reason outside 1 to 4 sends no operation
            Assert.False(Driver.OperationFN(DeviceID, 2, "<Parameters ReasonCode=\"7\" />"));
            Assert.Equal("Не задана операция с ФН", Server.Error(Driver));

            // After operation 3 the table reports Fiscal as false, and the closing report appears
            // in the printed log.
            Assert.True(Driver.OperationFN(DeviceID, 3, "<Parameters />"));
            Assert.Equal("false", Xml(Driver.GetDataKKT(DeviceID, "")[2]).GetAttribute("Fiscal"));
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ ФН", Server.Printed(2));
        }

        [Fact]
        public void ShiftOpensAndClosesWithItsNumbers()
        {
            var Driver = Server.Driver("ККТ", 3);
            var DeviceID = Server.Open(Driver);
            Assert.True(Driver.OperationFN(DeviceID, 1, Server.Registration));
            var Opened = Driver.OpenShift(DeviceID, Server.Cashier, "", 0, 0);
            // Element 3, a status XML, is skipped in this compare and checked separately. The
            // numbers come back as boxed doubles.
            Assert.Equal(new object[] { true, DeviceID, "", 1d, 2d }, Opened.Where((Value, Index) => Index != 3));
            Assert.Equal("false", Xml(Opened[3]).GetAttribute("UrgentReplacementFN"));

            var Closed = Driver.CloseShift(DeviceID, Server.Cashier, "", 0, 0);
            Assert.Equal(new object[] { true, DeviceID, "", 1d, 3d }, Closed.Where((Value, Index) => Index != 3));
            // The status XML returned by the close reports a backlog counter of 3.
            Assert.Equal("3", Xml(Closed[3]).GetAttribute("BacklogDocumentsCounter"));
            Assert.Contains("Кассир: Иванов", Server.Printed(3));
            // Reopening after the close gives 2 in element 4 again.
            Assert.Equal(2d, Driver.OpenShift(DeviceID, Server.Cashier, "", 0, 0)[4]);
        }

        [Fact]
        public void ProcessCheckPrintsTheCheckAndGivesItsFiscalData()
        {
            string DeviceID;
            var Driver = Server.Register(4, out DeviceID);
            var Result = ProcessCheck(Driver, DeviceID, Check("PaymentType=\"1\"",
                Milk + "<TextString Text=\"Спасибо\" /><Barcode BarcodeType=\"EAN13\" Barcode=\"4600000000001\" />", "Cash=\"100\""));
            Assert.Equal(true, Result[0]);
            // Elements 4 and 5 are expected as the doubles 3 and 1. Element 6 must appear in the
            // printed fp= parameter, and element 7 is a fixed address prefix.
            Assert.Equal(3d, Result[4]);
            Assert.Equal(1d, Result[5]);
            var Printed = Server.Printed(4);
            Assert.Contains("fp=" + Result[6] + "&", Printed);
            Assert.Equal("https://www.nalog.gov.ru/?", Result[7]);
            Assert.Contains("Молоко, 1.5 × 66.67 = 90, НДС 20", Printed);
            // Cash of 100 against the total of 90 gives change 10. The text and barcode lines
            // print in order after the fiscal line.
            Assert.Contains("Спасибо\nШтрихкод EAN13: 4600000000001\nИТОГ: 90\nНАЛИЧНЫМИ: 100\nСДАЧА: 10", Printed);

            // Amounts read the same where the culture's decimal separator is the point
            var Culture = Thread.CurrentThread.CurrentCulture;
            // The original culture is restored in finally, so the thread keeps its culture even if
            // the assert throws.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try { Assert.Equal(true, ProcessCheck(Driver, DeviceID, Check("PaymentType=\"1\"", Milk, "Cash=\"90.5\""))[0]); }
            finally { Thread.CurrentThread.CurrentCulture = Culture; }
            // Cash of 90.5 against 90 gives change 0.5, printed with a point.
            Assert.Contains("Молоко, 1.5 × 66.67 = 90, НДС 20\nИТОГ: 90\nНАЛИЧНЫМИ: 90.5\nСДАЧА: 0.5", Server.Printed(4));
        }

        [Fact]
        public void ProcessCorrectionCheckGivesItsFiscalDataFromTheAddress()
        {
            string DeviceID;
            var Driver = Server.Register(5, out DeviceID);
            var Result = Driver.ProcessCorrectionCheck(DeviceID, "<CheckCorrectionPackage><Parameters CashierName=\"Иванов\" PaymentType=\"1\" "
                + "CorrectionType=\"0\" TaxVariant=\"0\" CorrectionBaseName=\"Предписание\" CorrectionBaseDate=\"2026-12-01T00:00:00\" CorrectionBaseNumber=\"1\" Sum=\"500.5\" />"
                + "<Payments Cash=\"500.5\" /></CheckCorrectionPackage>", 0, 0, "", "");
            Assert.Equal(true, Result[0]);
            // The correction result uses other types than ProcessCheck does: element 3 is a long
            // and element 4 an int. The expected boxed values must therefore be 3L and 1 to
            // compare equal.
            Assert.Equal(3L, Result[3]);
            Assert.Equal(1, Result[4]);
            Assert.Contains("fp=" + Result[5] + "&", Server.Printed(5));
            Assert.Equal("https://www.nalog.gov.ru/?", Result[6]);
            // Payment type 1 prints as the correction of an income check, with Sum as the total.
            Assert.Contains("КАССОВЫЙ ЧЕК: КОРРЕКЦИЯ ПРИХОДА\nИТОГ: 500.5", Server.Printed(5));
        }

        [Fact]
        public void PrintTextDocumentPrintsItsLines()
        {
            string DeviceID;
            var Driver = Server.Register(6, out DeviceID);
            Assert.True(Driver.PrintTextDocument(DeviceID, "<Document><Positions><TextString Text=\"Заказ 15\" />"
                + "<Barcode BarcodeType=\"QR\" Barcode=\"15\" /></Positions></Document>"));
            // The text and barcode positions print in document order, and the barcode line is
            // labelled with its type.
            Assert.EndsWith("Заказ 15\nШтрихкод QR: 15\n", Server.Printed(6));
        }

        [Fact]
        public void TextDocumentTurnsFiscalStringsIntoLines()
        {
            string DeviceID;
            var Driver = Server.Register(7, out DeviceID);
            Assert.True(Driver.PrintTextDocument(DeviceID, "<Document><Positions>"
                + "<FiscalString Name=\"Хлеб\" Quantity=\"2\" Price=\"25.5\" Amount=\"45\" DiscountSum=\"6\" />"
                + "<FiscalString Name=\"Соль\" Quantity=\"1\" Price=\"20\" Amount=\"25\" DiscountSum=\"-5\" />"
                + "<FiscalString Name=\"Чай\" Quantity=\"1\" Price=\"80\" Amount=\"80\" DiscountSum=\"0\" /></Positions></Document>"));
            // Each fiscal string becomes a name line with quantity and price, then a discount or
            // surcharge line, then a total. A positive DiscountSum prints as a discount, a
            // negative one as a surcharge of its absolute value, and zero prints neither. The
            // price here keeps a comma as decimal separator, and <#0#> stays as literal text
            // between label and value.
            Assert.EndsWith("Хлеб:<#0#>2 X 25,5\nСкидка:<#0#>6\nИтого:<#0#>= 45\nСоль:<#0#>1 X 20\nНаценка:<#0#>5\nИтого:<#0#>= 25\n"
                + "Чай:<#0#>1 X 80\nИтого:<#0#>= 80\n", Server.Printed(7));
        }

        [Fact]
        public void CashInOutcomeDepositsAndWithdrawsBySign()
        {
            string DeviceID;
            var Driver = Server.Register(8, out DeviceID);
            // A positive sum deposits and a negative one withdraws, so cash goes from 500 to 300.
            // Withdrawing 1000 then fails, and the message carries the 300 left.
            Assert.True(Driver.CashInOutcome(DeviceID, Server.Cashier, 500));
            Assert.True(Driver.CashInOutcome(DeviceID, Server.Cashier, -200));
            Assert.Contains("ВНЕСЕНИЕ: 500\nНаличных в кассе: 500", Server.Printed(8));
            Assert.Contains("ВЫПЛАТА: 200\nНаличных в кассе: 300", Server.Printed(8));
            Assert.False(Driver.CashInOutcome(DeviceID, Server.Cashier, -1000));
            Assert.Equal("Недостаточно наличных в кассе: 300", Server.Error(Driver));
        }

        [Fact]
        public void ReportsArePrintedAndZReportClosesTheShift()
        {
            string DeviceID;
            var Driver = Server.Register(9, out DeviceID);
            Assert.True(Driver.PrintXReport(DeviceID));
            Assert.True(Driver.PrintXReport(DeviceID, Server.Cashier));
            // Both overloads print an X report, one without and one with cashier data, so the
            // heading occurs twice.
            Assert.Equal(2, Regex.Matches(Server.Printed(9), "ОТЧЕТ БЕЗ ГАШЕНИЯ").Count);
            Assert.True(Driver.PrintZReport(DeviceID));
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Server.Printed(9));
            // After the Z report, element 4 of the status is expected as 1.
            Assert.Equal(1d, Driver.GetCurrentStatus(DeviceID, 0, 0, 0, "")[4]);
        }

        [Fact]
        public void GetCurrentStatusGivesNumbersStateAndBacklog()
        {
            string DeviceID;
            var Driver = Server.Register(10, out DeviceID);
            var Result = Driver.GetCurrentStatus(DeviceID, 0, 0, 0, "");
            // Take(5) compares only the leading elements. Element 5 is the status XML read below.
            Assert.Equal(new object[] { true, DeviceID, 2d, 1d, 2d }, Result.Take(5));
            var Status = Xml(Result[5]);
            Assert.Equal("2", Status.GetAttribute("BacklogDocumentsCounter"));
            Assert.Equal("1", Status.GetAttribute("BacklogDocumentFirstNumber"));
        }

        [Fact]
        public void ReportCurrentStatusOfSettlementsGivesTheBacklog()
        {
            string DeviceID;
            var Driver = Server.Register(11, out DeviceID);
            var Result = Driver.ReportCurrentStatusOfSettlements(DeviceID, Server.Cashier, "");
            Assert.Equal(true, Result[0]);
            Assert.Equal("2", Xml(Result[3]).GetAttribute("BacklogDocumentsCounter"));
            Assert.Contains("ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ\nНеотправленных документов: 2", Server.Printed(11));
        }

        [Fact]
        public void OpenCashDrawerOpensIt()
        {
            string DeviceID;
            var Driver = Server.Register(12, out DeviceID);
            Assert.True(Driver.OpenCashDrawer(DeviceID));
            Assert.EndsWith("Денежный ящик открыт\n", Server.Printed(12));
        }

        [Fact]
        public void GetLineLengthGivesTheWidth()
        {
            string DeviceID;
            var Driver = Server.Register(13, out DeviceID);
            // The line width comes back as the boxed double 48.
            Assert.Equal(new object[] { true, DeviceID, 48d }, Driver.GetLineLength(DeviceID, 0));
        }

        [Fact]
        public void CheckIsBuiltLineByLineAndCancelled()
        {
            var Driver = Server.Driver("ФискальныйРегистратор", 14);
            var DeviceID = Server.Open(Driver);
            Assert.True(Driver.OperationFN(DeviceID, 1, Server.Registration));
            Assert.True(Driver.OpenShift(DeviceID));
            // The three flags passed in are echoed back, followed by two numbers, both 1 for this
            // first check.
            Assert.Equal(new object[] { true, DeviceID, true, false, false, 1d, 1d }, Driver.OpenCheck(DeviceID, true, false, false, 0, 0));
            Assert.True(Driver.PrintFiscalString(DeviceID, "Сыр", 2, 150, 300, 1, 10));
            Assert.True(Driver.PrintNonFiscalString(DeviceID, "Спасибо"));
            Assert.True(Driver.PrintBarCode(DeviceID, "EAN13", "4600000000001"));
            // The sale is 2 × 150 = 300. Paying 200 cash plus 150 as cashless 1 makes 350, so the
            // change is 50.
            Assert.True(Driver.CloseCheck(DeviceID, 200, 150, 0, 0));
            Assert.Contains("КАССОВЫЙ ЧЕК: ПРИХОД\nСыр, 2 × 150 = 300, НДС 10\nСпасибо\nШтрихкод EAN13: 4600000000001\nИТОГ: 300\n"
                + "НАЛИЧНЫМИ: 200\nБЕЗНАЛИЧНЫМИ 1: 150\nСДАЧА: 50", Server.Printed(14));

            // The next check's numbers follow those of the check just closed (document 3, shift 1)
            Assert.Equal(new object[] { true, DeviceID, true, true, false, 4d, 2d }, Driver.OpenCheck(DeviceID, true, true, false, 0, 0));
            Assert.True(Driver.PrintFiscalString(DeviceID, "Сыр", 1, 150, 150, 1, 10));
            Assert.True(Driver.CancelCheck(DeviceID));
            // Only one match is expected: the check closed above prints under that heading, while
            // the cancelled check does not add a second one.
            Assert.Single(Regex.Matches(Server.Printed(14), "КАССОВЫЙ ЧЕК"));
        }

        [Fact]
        public void ReceiptPrinterPrintsADocument()
        {
            var Driver = Server.Driver("ПринтерЧеков", 15);
            var DeviceID = Server.Open(Driver);
            // OpenDocument returns an array with success in element 0, while the other printer
            // calls here return bool.
            Assert.Equal(true, Driver.OpenDocument(DeviceID)[0]);
            Assert.True(Driver.PrintString(DeviceID, "Талон 7"));
            Assert.True(Driver.PrintBarCode(DeviceID, "QR", "7"));
            Assert.True(Driver.CloseDocument(DeviceID));
            Assert.True(Driver.OpenCashDrawer(DeviceID));
            Assert.Equal(48d, Driver.GetLineLength(DeviceID, 0)[2]);
            // The document lines and the drawer opening appear as two entries under the device 15
            // header.
            Assert.EndsWith("Талон 7\nШтрихкод QR: 7\n----- устройство 15 -----\nДенежный ящик открыт\n", Server.Printed(15));
        }

        [Fact]
        public void PaymentTypeGivesTheCheckType()
        {
            string DeviceID;
            var Driver = Server.Register(20, out DeviceID);
            // Payment types 1 to 4 give the four check kinds in order, and type 9 prints as income
            // again. Correction checks for types 1 to 4 prefix the same kinds with correction,
            // matching the expected list.
            foreach (var PaymentType in new[] { 1, 2, 3, 4, 9 })
                Assert.Equal(true, ProcessCheck(Driver, DeviceID, Check("PaymentType=\"" + PaymentType + "\"", Milk))[0]);
            foreach (var PaymentType in new[] { 1, 2, 3, 4 })
                Assert.Equal(true, Driver.ProcessCorrectionCheck(DeviceID, "<CheckCorrectionPackage><Parameters PaymentType=\"" + PaymentType
                    + "\" Sum=\"10\" /><Payments Cash=\"10\" /></CheckCorrectionPackage>", 0, 0, "", "")[0]);
            Assert.Equal(new[] { "ПРИХОД", "ВОЗВРАТ ПРИХОДА", "РАСХОД", "ВОЗВРАТ РАСХОДА", "ПРИХОД",
                "КОРРЕКЦИЯ ПРИХОДА", "КОРРЕКЦИЯ ВОЗВРАТА ПРИХОДА", "КОРРЕКЦИЯ РАСХОДА", "КОРРЕКЦИЯ ВОЗВРАТА РАСХОДА" },
                Regex.Matches(Server.Printed(20), "КАССОВЫЙ ЧЕК: (.*)").Cast<Match>().Select(Found => Found.Groups[1].Value));
        }

        [Fact]
        public void TaxCodesAreMappedToNumbers()
        {
            string DeviceID;
            var Driver = Server.Register(21, out DeviceID);
            Assert.Equal(true, ProcessCheck(Driver, DeviceID, Check("PaymentType=\"1\"", string.Concat(new[] { "none", "0", "10", "120", "vat5" }
                .Select(Tax => "<FiscalString Name=\"" + Tax + "\" Quantity=\"1\" SumWithDiscount=\"1\" Tax=\"" + Tax + "\" />"))))[0]);
            // The tax code none prints as -1. The codes 0, 10 and 120 print as themselves, and
            // vat5 prints as 0.
            Assert.Contains("none, 1 × 1 = 1, НДС -1\n0, 1 × 1 = 1, НДС 0\n10, 1 × 1 = 1, НДС 10\n120, 1 × 1 = 1, НДС 120\nvat5, 1 × 1 = 1, НДС 0\n", Server.Printed(21));
        }

        [Fact]
        public void PriceBeforeDiscountIsRoundedAwayFromZero()
        {
            string DeviceID;
            var Driver = Server.Register(22, out DeviceID);
            Assert.Equal(true, ProcessCheck(Driver, DeviceID, Check("PaymentType=\"1\"",
                "<FiscalString Name=\"A\" Quantity=\"3\" SumWithDiscount=\"90\" DiscountSum=\"10\" Tax=\"20\" />"
                + "<FiscalString Name=\"B\" Quantity=\"2\" SumWithDiscount=\"0.2\" DiscountSum=\"0.05\" Tax=\"20\" />"))[0]);
            // The price before discount is (sum + discount) / quantity, rounded to two places away
            // from zero. A gives 100 / 3 = 33.333… and so 33.33. B gives 0.25 / 2 = 0.125 and so
            // 0.13, where rounding half to even would give 0.12.
            Assert.Contains("A, 3 × 33.33 = 90, НДС 20\nB, 2 × 0.13 = 0.2,", Server.Printed(22));
        }

        [Fact]
        public void ElectronicCheckGoesToTheCustomerWithoutTextLines()
        {
            string DeviceID;
            var Driver = Server.Register(23, out DeviceID);
            var Positions = Milk + "<TextString Text=\"Спасибо\" /><Barcode BarcodeType=\"QR\" Barcode=\"1\" />";
            // The three cases are email and phone, phone only, and neither. The send line must
            // name the email when there is one, otherwise the phone, otherwise nothing.
            foreach (var Customer in new[] { "CustomerEmail=\"a@b.ru\" CustomerPhone=\"+79001234567\"", "CustomerPhone=\"+79001234567\"", "" })
                Assert.Equal(true, ProcessCheck(Driver, DeviceID, Check("PaymentType=\"1\" " + Customer, Positions), true)[0]);
            Assert.Equal(new[] { "a@b.ru", "+79001234567", "" },
                Regex.Matches(Server.Printed(23), "отправлен на (.*)").Cast<Match>().Select(Found => Found.Groups[1].Value));
            // The electronic check leaves out the text line but still prints the barcode.
            Assert.DoesNotContain("Спасибо", Server.Printed(23));
            Assert.Contains("Штрихкод QR: 1", Server.Printed(23));
        }

        [Fact]
        public void AgentDataGoesOnTheFirstPositionUnlessAPositionHasItsOwn()
        {
            string DeviceID;
            var Driver = Server.Register(24, out DeviceID);
            // The check-level agent and purveyor data land on A, the first position, and B gets
            // none. C keeps its own purveyor and takes the check's agent sign 2. D's own sign 4
            // replaces the check's sign, and D gets no purveyor.
            Assert.Equal(true, ProcessCheck(Driver, DeviceID, "<CheckPackage><Parameters PaymentType=\"1\" AgentSign=\"2\">"
                + "<AgentData PayingAgentPhone=\"+79000000000\" /><PurveyorData PurveyorName=\"Поставщик\" /></Parameters><Positions>"
                + "<FiscalString Name=\"A\" Quantity=\"1\" SumWithDiscount=\"1\" />"
                + "<FiscalString Name=\"B\" Quantity=\"1\" SumWithDiscount=\"1\" />"
                + "<FiscalString Name=\"C\" Quantity=\"1\" SumWithDiscount=\"1\"><PurveyorData PurveyorName=\"Свой\" /></FiscalString>"
                + "<FiscalString Name=\"D\" Quantity=\"1\" SumWithDiscount=\"1\" SignSubjectCalculationAgent=\"4\" />"
                + "</Positions><Payments Cash=\"4\" /></CheckPackage>")[0]);
            Assert.Contains("A, 1 × 1 = 1, НДС 0, агент 2, поставщик Поставщик\nB, 1 × 1 = 1, НДС 0\n"
                + "C, 1 × 1 = 1, НДС 0, агент 2, поставщик Свой\nD, 1 × 1 = 1, НДС 0, агент 4\n", Server.Printed(24));
        }

        [Fact]
        public void NodeParametersTakeNoneEmptyAndDecimalPoint()
        {
            var Node = new XmlDocument();
            // Attributes are copied onto members of the same name. 1.5 parses with a point, none
            // becomes -1, and an empty value gives zero for numbers, overwriting the preset 3 and
            // 7, or null for SignSubjectCalculationAgent. Unknown matches no member and is skipped
            // without error.
            Node.LoadXml("<FiscalString Quantity=\"1.5\" DiscountSum=\"none\" TaxSum=\"\" Department=\"\" SignSubjectCalculationAgent=\"\" Name=\"X\" Unknown=\"1\" />");
            var Line = new Native.tCheckPackage.tPosition.tFiscalString { Department = 3, TaxSum = 7 };
            new Native().SeveNodeParams(Node.DocumentElement, Line);
            Assert.Equal(1.5m, Line.Quantity);
            Assert.Equal(-1m, Line.DiscountSum);
            Assert.Equal(0m, Line.TaxSum);
            Assert.Equal(0, Line.Department);
            Assert.Null(Line.SignSubjectCalculationAgent);
            Assert.Equal("X", Line.Name);
        }
    }
}
