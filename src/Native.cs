/*
 * Acts as an equipment driver that turns each host call into a JSON command posted to a remote
 * server, and hands each result back as an object array. Settings come first through SetParameter:
 * server address, device number, credentials and equipment type. Open then registers a fresh GUID
 * in the static Devices table, and every later command checks that GUID with FindDevice before it
 * builds a DataCommand. HttpRequest serializes the command, posts it, reads the reply into the
 * result subclass the caller passed in, and polls with GetRezult while the server reports the
 * command as still running. Fiscal packages arrive as XML and are read into the nested t* classes
 * by GetCheckPackageFromXML and SeveNodeParams, while GetXML writes output classes back to XML.
 * Checks and documents can also be built step by step: OpenCheck or OpenDocument stores a command
 * on the Device, the Print* methods append lines to it, and CloseCheck or CloseDocument sends it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace BelmeVel
{
    /// <summary>
    /// Each instance keeps one set of connection settings and counters, while the Devices table
    /// below is static and so shared by every instance in the process. Methods that return object[]
    /// put the success flag or code in slot 0 and the host's parameters after it, in the order the
    /// host passed them. Those parameters are taken by value, so the array is the only way results
    /// travel back.
    /// </summary>
    public class Native
    {
        /// <summary>
        /// Set by FindDevice and by each command whose reply has a non-empty Error; Open and Close
        /// reset it to "". A command that succeeds does not clear it, so the text of an earlier
        /// failure remains until the next Open or Close.
        /// </summary>
        public string LastError = "";

        /// <summary>
        /// Base address for every request; HttpRequest appends "/Execute/sync/" to it exactly as
        /// stored, adding or removing no slash. It is filled through SetParameter, and
        /// DoAdditionalAction opens it in place of its fixed fallback when it is non-empty.
        /// </summary>
        public string UrlServer = "";

        // варианты типов
        public enum TypeDevice
        {
            /// <summary>
            /// As the first member, НеВыбрано is the value DeviceType holds until SetNameExtension
            /// recognises a name; ПолучитьОписание reports that state as "ККТ".
            /// </summary>
            НеВыбрано, 
            СканерШтрихкода, 
            СчитывательМагнитныхКарт, 
            ФискальныйРегистратор, 
            ПринтерЧеков, 
            ПринтерЭтикеток, 
            ДисплейПокупателя, 
            ТерминалСбораДанных, 
            ЭквайринговыйТерминал, 
            ЭлектронныеВесы, 
            ВесыСПечатьюЭтикеток, 
            ККТ
        }
        /// <summary>
        /// Chooses whether Open starts the polling task and which command that task sends, and
        /// picks the command names in OpenCashDrawer and GetLineLength. It is set only through
        /// SetNameExtension.
        /// </summary>
        public TypeDevice DeviceType;
        /// <summary>
        /// Kept as text because it comes from the settings form, whose choice values run from "0"
        /// to "20". Every command turns it into DataCommand.NumDevice with int.Parse, so a null or
        /// non-numeric value throws before any request is built.
        /// </summary>
        public string NumDevice;
        /// <summary>
        /// User and Password become the NetworkCredential of each request in HttpRequest; a field
        /// never set through SetParameter is null.
        /// </summary>
        public string User;
        public string Password;

        public double Prefix;
        public double Suffix;

        /// <summary>
        /// OpenCheck reports these values plus one as the next check and session numbers, and
        /// CloseCheck and CloseDocument overwrite them from the server's reply. Both start at 0, so
        /// the first OpenCheck on a new instance reports 1 and 1. They belong to the instance, so
        /// every device opened on it shares them.
        /// </summary>
        private double OldCheckNumber;
        private double OldSessionNumber;

        /// <summary>
        /// Static, so a GUID registered by one instance is also found by FindDevice on any other
        /// instance in the process. Keys are the GUID strings made in Open, and Close removes them.
        /// </summary>
        public static Dictionary<string, Device> Devices = new Dictionary<string, Device>();

        /// <summary>
        /// Per-connection record keyed by DeviceID. Its DataCommand is created by OpenCheck or
        /// OpenDocument, grown by PrintFiscalString, PrintNonFiscalString, PrintBarCode and
        /// PrintString, and sent by CloseCheck or CloseDocument.
        /// </summary>
        public class Device
        {
            public string DeviceID;

            /// <summary>
            /// Null until OpenCheck or OpenDocument runs. The line-adding methods resize its
            /// CheckStrings array directly, so calling them first throws a NullReferenceException.
            /// CancelCheck sets it back to null.
            /// </summary>
            public DataCommand DataCommand;
            public RezultCommand RezultCommand;
        }

        // -----------------------------------------------------

        // Локализация - получение имени на локальном языке
        public string GetLocalName(string EngName)
        {
            // Each row pairs an English method name with its localized name. A few rows hold the
            // same name in both columns, so a lookup of those returns the name unchanged.
            var Locals = new string[,] {
            {"SetNameExtension" , "SetNameExtension"},
            {"GetVersion" , "ПолучитьНомерВерсии"},
            {"GetDescription" , "ПолучитьОписание"},
            {"GetLastError" , "ПолучитьОшибку"},
            {"GetParameters" , "ПолучитьПараметры"},
            {"SetParameter" , "УстановитьПараметр"},
            {"Open" , "Подключить"},
            {"Close" , "Отключить"},
            {"DeviceTest" , "ТестУстройства"},
            {"GetAdditionalActions" , "ПолучитьДополнительныеДействия"},
            {"DoAdditionalAction" , "ВыполнитьДополнительноеДействие"},
            {"WorkIsUnitService" , "WorkIsUnitService"},
            {"GetDataKKT" , "ПолучитьПараметрыККТ"},
            {"OperationFN" , "ОперацияФН"},
            {"OpenShift" , "ОткрытьСмену"},
            {"CloseShift" , "ЗакрытьСмену"},
            {"ProcessCheck" , "СформироватьЧек"},
            {"ProcessCorrectionCheck" , "СформироватьЧекКоррекции"},
            {"PrintTextDocument" , "НапечататьТекстовыйДокумент"},
            {"CashInOutcome" , "НапечататьЧекВнесенияВыемки"},
            {"PrintXReport" , "НапечататьОтчетБезГашения"},
            {"GetCurrentStatus" , "ПолучитьТекущееСостояние"},
            {"ReportCurrentStatusOfSettlements" , "ОтчетОТекущемСостоянииРасчетов"},
            {"OpenCashDrawer" , "ОткрытьДенежныйЯщик"},
            {"GetLineLength" , "ПолучитьШиринуСтроки"},
            {"OpenCheck" , "ОткрытьЧек"},
            {"PrintFiscalString" , "НапечататьФискСтроку"},
            {"PrintNonFiscalString" , "НапечататьНефискСтроку"},
            {"PrintBarCode" , "НапечататьШтрихКод"},
            {"CloseCheck" , "ЗакрытьЧек"},
            {"CancelCheck" , "ОтменитьЧек"},
            {"PrintZReport" , "НапечататьОтчетСГашением"},
            {"OpenDocument" , "ОткрытьДокумент"},
            {"PrintString" , "НапечататьСтроку"},
            {"CloseDocument" , "CloseDocument"},
            {"InitializePrinter" , "ИнициализацияПринтера"},
            {"PrintLabels" , "ПечатьЭтикеток"},
            {"StringOutputOnCustomerDisplay" , "ВывестиСтрокуНаДисплейПокупателя"},
            {"ClearCustomerDisplay" , "ОчиститьДисплейПокупателя"},
            {"GetOutputOptions" , "ПолучитьПараметрыВывода"},
            {"UploadTable" , "ВыгрузитьТаблицу"},
            {"DownloadTable" , "ЗагрузитьТаблицу"},
            {"ClearTable" , "ОчиститьТаблицу"},
            {"PayByPaymentCard" , "ОплатитьПлатежнойКартой"},
            {"ReturnPaymentByPaymentCard" , "ВернутьПлатежПоПлатежнойКарте"},
            {"CancelPaymentByPaymentCard" , "ОтменитьПлатежПоПлатежнойКарте"},
            {"AuthorisationByPaymentCard" , "ПреавторизацияПоПлатежнойКарте"},
            {"AuthConfirmationByPaymentCard" , "ЗавершитьПреавторизациюПоПлатежнойКарте"},
            {"CancelAuthorisationByPaymentCard" , "ОтменитьПреавторизациюПоПлатежнойКарте"},
            {"EmergencyReversal" , "АварийнаяОтменаОперации"},
            {"Settlement" , "ИтогиДняПоКартам"},
            {"PrintSlipOnTerminal" , "ПечатьКвитанцийНаТерминале"},
            {"Calibrate" , "УстановитьВесТары"},
            {"GetWeight" , "ПолучитьВес"},
            {"UploadGoods" , "ВыгрузитьТовары"},
            {"ClearGoods" , "ОчиститьТовары"}
          };
            // Rows are scanned in order and column 0 is tested before column 1, so the first match
            // in either direction wins. For example, "Open" returns "Подключить" and "Подключить"
            // returns "Open".
            for (int i = 0; i < Locals.GetLength(0); i++)
            {
                if (Locals[i, 0] == EngName) return Locals[i, 1];
                if (Locals[i, 1] == EngName) return Locals[i, 0];
            }
            // Names missing from the table, null included, fall through to the empty string
            // instead of raising an exception.
            return "";
        }


        /// <summary>
        /// Builds the host's return layout: slot 0 holds RetVal and slots 1..n hold Vals in order.
        /// For example, CreateRetunParams(true, "id", 5) gives {true, "id", 5}, and a call with no
        /// extra values gives a one-element array.
        /// </summary>
        object[] CreateRetunParams(object RetVal, params object[] Vals)
        {
            object[] Result = new object[1 + Vals.Length];
            Result[0] = RetVal;
            for (int i = 0; i < Vals.Length; i++)
            {
                Result[1 + i] = Vals[i];
            }

            return Result;
        }

        /// <summary>
        /// Unknown names, including "НеВыбрано", match no case and leave DeviceType as it was.
        /// SetParameter routes the "EquipmentType" parameter here, so the type has to be set before
        /// Open for the scanner or card-reader polling to start.
        /// </summary>
        public void SetNameExtension(string NameExtension)
        {
            switch (NameExtension)
            {
                case "СканерШтрихкода": DeviceType = TypeDevice.СканерШтрихкода; break;
                case "СчитывательМагнитныхКарт": DeviceType = TypeDevice.СчитывательМагнитныхКарт; break;
                case "ККТ": DeviceType = TypeDevice.ККТ; break;
                case "ФискальныйРегистратор": DeviceType = TypeDevice.ФискальныйРегистратор; break;
                case "ПринтерЧеков": DeviceType = TypeDevice.ПринтерЧеков; break;
                case "ПринтерЭтикеток": DeviceType = TypeDevice.ПринтерЭтикеток; break;
                case "ДисплейПокупателя": DeviceType = TypeDevice.ДисплейПокупателя; break;
                case "ТерминалСбораДанных": DeviceType = TypeDevice.ТерминалСбораДанных; break;
                case "ЭквайринговыйТерминал": DeviceType = TypeDevice.ЭквайринговыйТерминал; break;
                case "ЭлектронныеВесы": DeviceType = TypeDevice.ЭлектронныеВесы; break;
                case "ВесыСПечатьюЭтикеток": DeviceType = TypeDevice.ВесыСПечатьюЭтикеток; break;
            }
        }

        /// <summary>
        /// The host passes the callback address as a double, which is truncated to a long and
        /// wrapped in an IntPtr. RunScanBarCode turns the stored pointer into a RunExternalEvent
        /// delegate every time it has data, so this must run before a scanner or card reader
        /// delivers its first code.
        /// </summary>
        public void SetFunExternalEvent(double ExternalEvent)
        {
            this.ExternalEvent = new IntPtr((long)ExternalEvent);
        }

        // обработчик внешнего события
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void RunExternalEvent(
                [MarshalAs(UnmanagedType.LPWStr)] String wszSource,
                [MarshalAs(UnmanagedType.LPWStr)] String wszMessage,
                [MarshalAs(UnmanagedType.LPWStr)] String wszData);

        /// <summary>
        /// Open calls minus Close calls on this instance. The polling loop checks it at the top of
        /// every pass and stops once it is zero or below. So with two scanners open on one
        /// instance, both loops keep running until both have been closed.
        /// </summary>
        int NumOpen = 0;
        /// <summary>
        /// Native callback address stored by SetFunExternalEvent; it is IntPtr.Zero until that
        /// method runs.
        /// </summary>
        IntPtr ExternalEvent;

        // Получить версию драйвера
        public string GetVersion()
        {
            return "20.1.29.14";
        }

        // Вернуть значение информации о драйвере
        public object[] ПолучитьОписание(out string Name,
                                             ref string Description,
                                             ref string EquipmentType,
                                             ref double InterfaceRevision,
                                             ref bool IntegrationLibrary,
                                             ref bool MainDriverInstalled,
                                             ref string DownloadURL)
        {
            // Имя драйвера(обработки)
            Name = "Unit web-server: Сервер торгового оборудования";
            // Описание драйвера(обработки)
            Description = "Драйвер торгового оборудования Unit-server";
            // Тип оборудования торгового оборудования
            EquipmentType = "<UnitServer>";
            // The placeholder above is overwritten at once. "ККТ" is what remains when DeviceType
            // is НеВыбрано, because the switch has no case for that value.
            EquipmentType = "ККТ";
            switch (DeviceType)
            {
                case TypeDevice.СканерШтрихкода: EquipmentType = "СканерШтрихкода"; break;
                case TypeDevice.СчитывательМагнитныхКарт: EquipmentType = "СчитывательМагнитныхКарт"; break;
                case TypeDevice.ФискальныйРегистратор: EquipmentType = "ФискальныйРегистратор"; break;
                case TypeDevice.ККТ: EquipmentType = "ККТ"; break;
                case TypeDevice.ПринтерЧеков: EquipmentType = "ПринтерЧеков"; break;
                case TypeDevice.ПринтерЭтикеток: EquipmentType = "ПринтерЭтикеток"; break;
                case TypeDevice.ДисплейПокупателя: EquipmentType = "ДисплейПокупателя"; break;
                case TypeDevice.ТерминалСбораДанных: EquipmentType = "ТерминалСбораДанных"; break;
                case TypeDevice.ЭквайринговыйТерминал: EquipmentType = "ЭквайринговыйТерминал"; break;
                case TypeDevice.ЭлектронныеВесы: EquipmentType = "ЭлектронныеВесы"; break;
                case TypeDevice.ВесыСПечатьюЭтикеток: EquipmentType = "ВесыСПечатьюЭтикеток"; break;
            }
            // Ревизия интерфейса, с которым работает драйвер
            InterfaceRevision = 2002;
            // Требуется подключение внешней компоненты для работы драйвера
            IntegrationLibrary = false;
            // Признак необходимости установки основного драйвера
            MainDriverInstalled = true;
            // Ссылка HTTP на дистрибутив драйвера.
            DownloadURL = "https://driver-vendor.example/UnitDriver1c.html";

            // The values are repeated in the array, after a leading true, because the host reads
            // results from the returned array.
            return new object[] { true, Name, Description, EquipmentType, InterfaceRevision, IntegrationLibrary, MainDriverInstalled, DownloadURL };
        }

        // Получить текст последней ошибки драйвера
        public object[] GetLastError(string ErrorDescription)
        {
            // ErrorDescription is a by-value parameter, so the text reaches the host only through
            // slot 1 of the returned array.
            ErrorDescription = LastError;
            if (LastError == "") // нет ошибки
            {
                // Slot 0 holds a code here, not a flag: 0 when LastError is empty and 401
                // otherwise. For example, after FindDevice fails the host gets {401, "Устройство
                // не подключено ..."}.
                return CreateRetunParams(0, ErrorDescription);
            }
            return CreateRetunParams(401, ErrorDescription);
        }

        // Возвращает строку параметров драйвера
        //   <?xml version="1.0" encoding="UTF-8" ?>  
        //   <Settings>
        //       <Page Caption = "Параметры">    
        //           <Group Caption = "Настройки">
        //               <Parameter Name = "Parameter1" Caption = "Параметр 1" TypeValue = "String" DefaultValue = "Значение по умолчанию">            
        //                   <ChoiceList>
        //                       <Item Value = "Значение 1" Presentation = "Вариант 1"/>                 
        //                       <Item Value = "значение 2" Presentation = "Вариант 2"/> 
        //               </ChoiceList>
        //               < Hotkey Ctrl="true" Alt="false" Shift="false" Key="VK_SPACE"/>
        //               </Parameter> 
        //           </Group>
        //       </Page>
        //   </Settings>
        // TypeValue может принимать значения "String", "Number", "UserValue", "Boolean"
        public object[] GetParameters(ref string Parameters)
        {
            // Describes the settings form. Each Parameter Name matches a name that SetParameter
            // recognises, so renaming one here needs the same change there. NumDevice offers the
            // values "0" to "20", all of which parse as int wherever commands read it.
            Parameters = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n" +
            "            <Settings>\r\n" +
            "                <Page Caption=\"Параметры\">    \r\n" +
            "                    <Group Caption=\"Настройки\">\r\n" +
            "                        <Parameter Name=\"UrlServer\" Caption=\"Адрес сервера\" TypeValue=\"String\" DefaultValue=\"http://localhost:5893\"/> \r\n" +
            "                        <Parameter Name=\"NumDevice\" Caption=\"Тип устройства\" TypeValue=\"String\" DefaultValue=\"0\"> \r\n" +
            "                            <ChoiceList>\r\n" +
            "                                <Item Value=\"0\">0: Первое не блокированное устройство</Item>\r\n" +
            "                                <Item Value=\"1\">1: Устройство #1</Item>\r\n" +
            "                                <Item Value=\"2\">2: Устройство #2</Item>\r\n" +
            "                                <Item Value=\"3\">3: Устройство #3</Item>\r\n" +
            "                                <Item Value=\"4\">4: Устройство #4</Item>\r\n" +
            "                                <Item Value=\"5\">5: Устройство #5</Item>\r\n" +
            "                                <Item Value=\"6\">6: Устройство #6</Item>\r\n" +
            "                                <Item Value=\"7\">7: Устройство #7</Item>\r\n" +
            "                                <Item Value=\"8\">8: Устройство #8</Item>\r\n" +
            "                                <Item Value=\"9\">9: Устройство #9</Item>\r\n" +
            "                                <Item Value=\"10\">10: Устройство #10</Item>\r\n" +
            "                                <Item Value=\"11\">11: Устройство #11</Item>\r\n" +
            "                                <Item Value=\"12\">12: Устройство #12</Item>\r\n" +
            "                                <Item Value=\"13\">13: Устройство #13</Item>\r\n" +
            "                                <Item Value=\"14\">14: Устройство #14</Item>\r\n" +
            "                                <Item Value=\"15\">15: Устройство #15</Item>\r\n" +
            "                                <Item Value=\"16\">16: Устройство #16</Item>\r\n" +
            "                                <Item Value=\"17\">17: Устройство #17</Item>\r\n" +
            "                                <Item Value=\"18\">18: Устройство #18</Item>\r\n" +
            "                                <Item Value=\"19\">19: Устройство #19</Item>\r\n" +
            "                                <Item Value=\"20\">20: Устройство #20</Item>\r\n" +
            "                            </ChoiceList>\r\n" +
            "                        </Parameter>\r\n" +
            "                        <Parameter Name=\"User\" Caption=\"Пользователь доступа к BelmeVel\" TypeValue=\"String\" DefaultValue=\"User\" /> \r\n" +
            "                        <Parameter Name=\"Password\" Caption=\"Пароль доступа к BelmeVel\" TypeValue=\"String\" DefaultValue=\"\" /> \r\n" +
            "                    </Group>\r\n" +
            "                </Page>\r\n" +
            "            </Settings>";

            // The XML goes back through the ref parameter and also in slot 1 of the array.
            return CreateRetunParams(true, Parameters);
        }

        // Установить значение параметра
        public bool SetParameter(string Name, string Value)
        {
            // Both sides pass through ToUpper, so "urlserver" and "UrlServer" count as the same
            // name. A null Name throws on the first ToUpper.
            if (Name.ToUpper() == "EquipmentType".ToUpper())
            {
                SetNameExtension(Value);
                return true;
            }
            if (Name.ToUpper() == "UrlServer".ToUpper()) { UrlServer = Value; return true; }
            if (Name.ToUpper() == "NumDevice".ToUpper()) { NumDevice = Value; return true; }
            if (Name.ToUpper() == "User".ToUpper()) { User = Value; return true; }
            if (Name.ToUpper() == "Password".ToUpper()) { Password = Value; return true; }
            // Unrecognised names are ignored but still reported as accepted, so the host never
            // sees a rejection from this method.
            return true;
        }

        /// <summary>
        /// Numeric parameters are accepted and discarded; none of the settings fields is written
        /// from here.
        /// </summary>
        public bool SetParameterD(string Name, double Value)
        {
            return true;
        }

        // Подключить устройство
        public object[] Open(string DeviceID)
        {
            // Cleared first so the flag chosen at the end reflects only this call.
            LastError = "";

            // The DeviceID passed in is discarded. A new GUID becomes the key, the host learns it
            // only from slot 1 of the returned array, and every later command must pass that GUID
            // back.
            DeviceID = Guid.NewGuid().ToString();

            var Device = new Device();
            Device.DeviceID = DeviceID;
            // Each key is a fresh GUID, so Add does not meet an existing key. Because the table is
            // static, the record is visible from any instance.
            Devices.Add(DeviceID, Device);

            // Raised before the polling task starts, because that task leaves its loop as soon as
            // it sees NumOpen at zero or below.
            NumOpen += 1;

            // Only these two types are polled. For every other type Open just registers the GUID
            // and sends nothing to the server.
            if ((DeviceType == TypeDevice.СканерШтрихкода) || (DeviceType == TypeDevice.СчитывательМагнитныхКарт))
            {
               RunScanBarCode(DeviceID);
            }

            // RunScanBarCode only starts a task, so nothing between the reset above and this test
            // changes LastError, and problems the polling task meets later never reach this flag.
            if (LastError == "")
                return CreateRetunParams(true, DeviceID);
            else
                return CreateRetunParams(false, DeviceID);
        }

        public bool Close(string DeviceID)
        {
            // An unknown GUID is tolerated: the method still clears LastError, lowers NumOpen and
            // returns true.
            if (Devices.ContainsKey(DeviceID)) Devices.Remove(DeviceID);
            LastError = "";
            // Lowered on every call, whether or not the GUID was found. At zero or below, every
            // polling task of this instance leaves its loop at its next pass; a request already
            // under way finishes first.
            NumOpen -= 1;

            return true;
        }

        public object[] DeviceTest(string Описание, string DemoModeIsActivated)
        {
          // Returns fixed values without contacting the server: {true, "Тест пройден", "Н"}. Both
          // string parameters are by value, so the host reads them from slots 1 and 2.
          bool Status = true;
          DemoModeIsActivated = "Н";
          Описание = "Тест пройден";
          return CreateRetunParams(Status, Описание, DemoModeIsActivated);
        }

        public object[] GetAdditionalActions(string AdditionalActions)
        {
            // Lists a single action whose Name DoAdditionalAction matches, so the two have to
            // change together.
            AdditionalActions = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n" +
                "                <Actions>\r\n" +
                "                    <Action Name=\"SettingServer\" Caption=\"Настроить Unit-server\"/> \r\n" +
                "                </Actions>";

            return CreateRetunParams(true, AdditionalActions);
        }

        public bool DoAdditionalAction(string ActionName)
        {
            // Matched without regard to case. Process.Start gets the address string itself, so the
            // configured UrlServer is opened as stored, and a fixed local address is used only
            // when UrlServer is empty.
            if (ActionName.ToUpper() == "SettingServer".ToUpper())
            {
                if (UrlServer != "") Process.Start(UrlServer);
                else Process.Start("http://localhost:5894/");
                return true;
            }

            // Any other action name is reported as not done.
            return false;
        }

        public Device FindDevice(string DeviceID)
        {
            // Looks only at the static table; nothing is sent to the server.
            if (Devices.ContainsKey(DeviceID))
            {
                return Devices[DeviceID];
            }

            // On a miss the message is stored and null is returned. Each caller tests for null and
            // returns its failure layout without sending a request.
            LastError = "Устройство не подключено (Не вызвана функция <Open(String DeviceID)>)";
            return null;
        }

        // Http-запрос
        RezultCommand HttpRequest(DataCommand DataCommand, RezultCommand Rezult, int Timeout = 60000)
        {
            // Always "POST", so the block that writes the request body is always taken.
            var Method = "POST";

            // Dates are written in this pattern instead of the serializer's default
            // "\/Date(...)\/" form. The reader further down uses the same pattern, so dates go out
            // and come back in one format.
            var Settings = new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss")
            };
            // Built for the runtime type of the command, so every DataMember of DataCommand goes
            // into the body, including members still at their initial values.
            var ds = new DataContractJsonSerializer(DataCommand.GetType(), Settings);

            var ms = new System.IO.MemoryStream();
            // WriteObject produces UTF-8 JSON. The stream is rewound so the reader below starts at
            // the first byte.
            ds.WriteObject(ms, DataCommand);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            // BinaryReader decodes UTF-8 by default. Asking for ms.Length characters is never
            // fewer than the bytes can yield, since each character takes at least one byte, so the
            // whole JSON text is read; ReadChars stops early at the end of the stream.
            var sr = new System.IO.BinaryReader(ms);
            
            var Data = new string(sr.ReadChars((int)ms.Length));

            var encoding = new System.Text.UTF8Encoding();
            // The text is encoded back to UTF-8 bytes to match the charset stated in ContentType.
            byte[] bytes = encoding.GetBytes(Data);

            // Every command, polls included, goes to this one endpoint; the command name travels
            // inside the JSON body.
            var webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(UrlServer + "/Execute/sync/");

            webRequest.Method = "POST";
            webRequest.Timeout = Timeout;
            // PreAuthenticate lets the request send an Authorization header once the credentials
            // have been accepted for this address, instead of waiting for a challenge on each
            // request.
            webRequest.PreAuthenticate = true;
            // These default credentials are replaced two statements later by the NetworkCredential
            // built from User and Password, which is what the request actually sends.
            webRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

            var networkCredential = new System.Net.NetworkCredential(User, Password);
            
            webRequest.Credentials = networkCredential;

            webRequest.ContentType = "application/json; charset=UTF-8";

            System.Net.HttpWebResponse webResponse;

            try
            {
                if (Method == "POST")
                {
                    // ContentLength must be set before GetRequestStream is called. It is the byte
                    // count, which differs from the character count once the text holds non-ASCII
                    // characters.
                    webRequest.ContentLength = bytes.Length;
                    var newStream = webRequest.GetRequestStream();
                    newStream.Write(bytes, 0, bytes.Length);
                    newStream.Close();
                }

                // HttpWebRequest throws WebException for non-success HTTP statuses and for
                // timeouts, so those cases also end up in the catch below.
                webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();
            }
            catch (Exception E)
            {
                // Network and HTTP failures come back as the template with Error holding the
                // exception message. Status keeps its default Ok, so no polling follows, and
                // callers copy the message into LastError.
                Rezult.Error = E.Message;
                return Rezult;
            }

            // The body is deserialized straight from the response stream, so it has to be read
            // before the Close below.
            var Stream = webResponse.GetResponseStream();

            var ReaderSettings = new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss")
            };
            // Built for the runtime type of the template passed in, so a caller that passes new
            // RezultCommandKKm() gets a RezultCommandKKm back and its cast succeeds. The template
            // object itself is replaced by the one read from the stream.
            var rs = new DataContractJsonSerializer(Rezult.GetType(), ReaderSettings);

            Rezult = (RezultCommand)rs.ReadObject(Stream);
            // Ответ закрывается, иначе занятое соединение не вернется в пул и третий запрос
            // к серверу ждет до истечения таймаута.
            webResponse.Close();

            // Run and NotRun mean the server has not finished; any other status, Error and
            // NotFound included, is returned as it came.
            if ((Rezult.Status == ExecuteStatus.Run) || (Rezult.Status == ExecuteStatus.NotRun))
            {
              // Only commands with an IdCommand can be followed up, and a GetRezult request never
              // polls on its own, which stops the recursion one level down. Commands sent without
              // an IdCommand, such as the shift commands taking ParametersIn, return the first
              // reply even when it says Run.
              if ((DataCommand.IdCommand != "") && (DataCommand.Command != "GetRezult"))
              {

                  // At most 15 polls, each after a 3-second pause, so the waiting adds up to 45
                  // seconds plus the time of the poll requests themselves. If every poll still
                  // reports Run or NotRun, the loop ends and the first reply is returned
                  // unchanged.
                  for (int i = 0; i < 15; i++)
                  {
                    System.Threading.Thread.Sleep(3000);

                    // A new command holding only the name "GetRezult" and the original IdCommand;
                    // NumDevice is left at 0.
                    var GetRezultCommand = new DataCommand();
                    GetRezultCommand.Command = "GetRezult";
                    GetRezultCommand.IdCommand = DataCommand.IdCommand;

                    // The wrapper class is picked by the exact runtime type of the result, so its
                    // Rezult member deserializes into the same family the caller expects. Equality
                    // of GetType() does not match subclasses, so each result type needs a branch
                    // of its own.
                    if (Rezult.GetType() == typeof(RezultCommand))
                    {
                        RezultCommandGetRezultOll RezultGetRezult = new RezultCommandGetRezultOll();
                        // This nested call uses the default 60-second timeout whatever the outer
                        // call was given, and since its Command is "GetRezult" it returns after a
                        // single request.
                        RezultGetRezult = (RezultCommandGetRezultOll)HttpRequest(GetRezultCommand, RezultGetRezult);

                        // continue leads to another 3-second pause and another poll; a final
                        // status leads through the replacement below to break.
                        if ((RezultGetRezult.Status == ExecuteStatus.Run) || (RezultGetRezult.Status == ExecuteStatus.NotRun)) continue;
                        // On a final status the wrapper's inner result replaces the outer one. The
                        // caller then reads Error and the other data from the server's answer to
                        // the original command. A poll that failed, or a reply without an inner
                        // result, hands the wrapper's Error on instead.
                        if (RezultGetRezult.Rezult == null) Rezult.Error = RezultGetRezult.Error; else Rezult = RezultGetRezult.Rezult;

                        break;
                    }
                    // The same steps repeat for each result family; only the wrapper type and the
                    // type of its Rezult member change.
                    if (Rezult.GetType() == typeof(RezultCommandKKm))
                    {
                        RezultCommandGetRezultKkm RezultGetRezult = new RezultCommandGetRezultKkm();
                        RezultGetRezult = (RezultCommandGetRezultKkm)HttpRequest(GetRezultCommand, RezultGetRezult);

                        if ((RezultGetRezult.Status == ExecuteStatus.Run) || (RezultGetRezult.Status == ExecuteStatus.NotRun)) continue;

                        if (RezultGetRezult.Rezult == null) Rezult.Error = RezultGetRezult.Error; else Rezult = RezultGetRezult.Rezult;

                        break;
                    }
                    if (Rezult.GetType() == typeof(RezultCommandLibra))
                    {
                        RezultCommandGetRezultLibra RezultGetRezult = new RezultCommandGetRezultLibra();
                        RezultGetRezult = (RezultCommandGetRezultLibra)HttpRequest(GetRezultCommand, RezultGetRezult);

                        if ((RezultGetRezult.Status == ExecuteStatus.Run) || (RezultGetRezult.Status == ExecuteStatus.NotRun)) continue;
                        if (RezultGetRezult.Rezult == null) Rezult.Error = RezultGetRezult.Error; else Rezult = RezultGetRezult.Rezult;

                        break;
                    }
                    if (Rezult.GetType() == typeof(RezultCommandProcessing))
                    {
                        RezultCommandGetRezultProcessing RezultGetRezult = new RezultCommandGetRezultProcessing();
                        RezultGetRezult = (RezultCommandGetRezultProcessing)HttpRequest(GetRezultCommand, RezultGetRezult);

                        if ((RezultGetRezult.Status == ExecuteStatus.Run) || (RezultGetRezult.Status == ExecuteStatus.NotRun)) continue;
                        if (RezultGetRezult.Rezult == null) Rezult.Error = RezultGetRezult.Error; else Rezult = RezultGetRezult.Rezult;

                        break;
                    }
                    if (Rezult.GetType() == typeof(RezultCommandBarCode))
                    {
                        RezultCommandGetRezultBarCode RezultGetRezult = new RezultCommandGetRezultBarCode();
                        RezultGetRezult = (RezultCommandGetRezultBarCode)HttpRequest(GetRezultCommand, RezultGetRezult);

                        if ((RezultGetRezult.Status == ExecuteStatus.Run) || (RezultGetRezult.Status == ExecuteStatus.NotRun)) continue;
                        if (RezultGetRezult.Rezult == null) Rezult.Error = RezultGetRezult.Error; else Rezult = RezultGetRezult.Rezult;

                        break;
                    }
                    if (Rezult.GetType() == typeof(RezultCommandTSD))
                    {
                        RezultCommandGetRezultTSD RezultGetRezult = new RezultCommandGetRezultTSD();
                        RezultGetRezult = (RezultCommandGetRezultTSD)HttpRequest(GetRezultCommand, RezultGetRezult);

                        if ((RezultGetRezult.Status == ExecuteStatus.Run) || (RezultGetRezult.Status == ExecuteStatus.NotRun)) continue;
                        if (RezultGetRezult.Rezult == null) Rezult.Error = RezultGetRezult.Error; else Rezult = RezultGetRezult.Rezult;

                        break;
                    }
                }
              }
            }

            // The returned object is either the first reply or the inner result of a final poll;
            // the inner results come from wrapper members declared with the same type as the
            // caller's template.
            return Rezult;
        }

        // Опрос сканера / считывателя и передача событий во внешнюю систему
        private void RunScanBarCode(string DeviceID)
        {
            // The loop runs on a task of its own so that Open returns at once. The lambda keeps
            // the DeviceID of its Open call and hands it to the host with every event.
            var task = new Task(() =>
            {
                while (true)
                {
                    // This is the only exit. It tests the shared NumOpen, not whether this
                    // DeviceID is still in Devices.
                    if (NumOpen <= 0) break;

                    var Command = new DataCommand();
                    // DeviceType is read again on every pass, so the command follows the current
                    // type of the instance.
                    if (DeviceType == TypeDevice.СканерШтрихкода) Command.Command = "GetBarcode";
                    else if(DeviceType == TypeDevice.СчитывательМагнитныхКарт) Command.Command = "GetCodeCard";
                    // No IdCommand is set, so HttpRequest returns the first reply without polling.
                    // Each pass is one request of up to 60 seconds, and the next pass starts as
                    // soon as it ends.
                    Command.NumDevice = int.Parse(NumDevice);

                    // A failed request comes back with Error set, and the loop moves straight on
                    // to the next pass without raising anything.
                    var Rezult = (RezultCommandBarCode)HttpRequest(Command, new RezultCommandBarCode());

                    if (Rezult.Error == "")
                    {
                        if (Rezult.Event != null)
                        {
                            // Only a reply whose Event exists and has non-empty Data reaches the
                            // host; other replies produce no call.
                            if (Rezult.Event.Data != "")
                            {
                                // The delegate is rebuilt from ExternalEvent for each event, so a
                                // new pointer stored by SetFunExternalEvent takes effect at the
                                // next code read. The call runs on the task's thread, not on the
                                // thread that called Open.
                                RunExternalEvent Event = Marshal.GetDelegateForFunctionPointer(ExternalEvent, typeof(RunExternalEvent)) as RunExternalEvent;

                                // The arguments go in the order source, message, data: the
                                // DeviceID from Open, then the event's Message and Data from the
                                // server.
                                Event(DeviceID, Rezult.Event.Message, Rezult.Event.Data);
                            }
                        }
                    }
                }
            });

            // Start queues the task on the default scheduler; Open does not wait for it.
            task.Start();
        }

        #region Команды ККМ ************************************************

        // Получить данные о ККТ
        public object[] GetDataKKT(string DeviceID, string TableParametersKKT)
        {
            // The parameter is by value, so the XML reaches the host only through slot 2 of the
            // array.
            TableParametersKKT = "";
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, TableParametersKKT);

            var Command = new DataCommand();

            Command.NumDevice = int.Parse(NumDevice);
            Command.Command = "GetDataKKT";
            // Carries an IdCommand, so HttpRequest keeps polling while the server reports the
            // command as still running.
            Command.IdCommand = Guid.NewGuid().ToString();

            var RezultDataKKT = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (RezultDataKKT.Error == "")
            {
                tTableParametersKKT TableParameters = new tTableParametersKKT();

                // Every string taken from Info has its "\0" characters removed before it goes into
                // the output XML. Info is dereferenced without a null test, so a successful reply
                // must include it.
                TableParameters.KKTNumber = RezultDataKKT.Info.RegNumber.Replace("\0", "");
                TableParameters.KKTSerialNumber = RezultDataKKT.Info.KktNumber.Replace("\0", "");
                TableParameters.Fiscal = RezultDataKKT.Info.FN_IsFiscal;
                TableParameters.FFDVersionFN = RezultDataKKT.Info.FFDVersionFN.Replace("\0", "");
                TableParameters.FFDVersionKKT = RezultDataKKT.Info.FFDVersionKKT.Replace("\0", "");
                TableParameters.FNSerialNumber = RezultDataKKT.Info.FnNumber.Replace("\0", "");
                // DocumentNumber here and AutomaticNumber further down are fixed texts, not values
                // taken from the reply.
                TableParameters.DocumentNumber = "01";
                try
                {
                    // The date reported is FN_DateEnd moved back 13 months.
                    TableParameters.DateTime = RezultDataKKT.Info.FN_DateEnd.AddMonths(-13);
                }
                catch
                {
                    // AddMonths throws ArgumentOutOfRangeException when the result would fall
                    // before DateTime.MinValue, as for an FN_DateEnd still at its default; the
                    // date is then used without the shift.
                    TableParameters.DateTime = RezultDataKKT.Info.FN_DateEnd;
                }

                TableParameters.OrganizationName = RezultDataKKT.Info.NameOrganization.Replace("\0", "");
                TableParameters.VATIN = RezultDataKKT.Info.InnOrganization.Replace("\0", "");
                TableParameters.AddressSettle = RezultDataKKT.Info.AddressSettle.Replace("\0", "");
                TableParameters.PlaceSettle = RezultDataKKT.Info.PlaceSettle.Replace("\0", "");
                // TaxVariant is copied as the server's string with no conversion.
                TableParameters.TaxVariant = RezultDataKKT.Info.TaxVariant;
                TableParameters.OfflineMode = RezultDataKKT.Info.OfflineMode;
                TableParameters.DataEncryption = RezultDataKKT.Info.EncryptionMode;
                TableParameters.ServiceSign = RezultDataKKT.Info.ServiceMode;
                TableParameters.SaleExcisableGoods = RezultDataKKT.Info.SaleExcisableGoods;
                TableParameters.SignOfGambling = RezultDataKKT.Info.SignOfGambling;
                TableParameters.SignOfLottery = RezultDataKKT.Info.SignOfLottery;
                TableParameters.SignOfAgent = RezultDataKKT.Info.SignOfAgent.Replace("\0", "");
                TableParameters.BSOSign = RezultDataKKT.Info.BSOMode;
                TableParameters.CalcOnlineSign = RezultDataKKT.Info.InternetMode;
                TableParameters.PrinterAutomatic = RezultDataKKT.Info.PrinterAutomatic;
                TableParameters.AutomaticMode = RezultDataKKT.Info.AutomaticMode;
                TableParameters.AutomaticNumber = "00";
                TableParameters.OFDOrganizationName = RezultDataKKT.Info.NameOFD.Replace("\0", "");
                TableParameters.OFDVATIN = RezultDataKKT.Info.InnOfd.Replace("\0", "");
                TableParameters.SenderEmail = RezultDataKKT.Info.SenderEmail.Replace("\0", "");
                TableParameters.FNSWebSite = RezultDataKKT.Info.UrlOfd.Replace("\0", "");

                // Written with root element "Parameters", the same name as the class's XmlRoot;
                // GetXML also strips the xsd and xsi namespace declarations.
                TableParametersKKT = GetXML(TableParameters, typeof(tTableParametersKKT), "Parameters");

                return CreateRetunParams(true, DeviceID, TableParametersKKT);
            }
            else LastError = RezultDataKKT.Error;

            // Reached only after a failed request. LastError already holds the server's error, and
            // slot 2 still holds the "" set at the start.
            return CreateRetunParams(false, DeviceID, TableParametersKKT);
        }

        // Выполнить операции с фискальным накопителем
        public bool OperationFN(string DeviceID, double OperationType, string ParametersFiscal)
        {
            if (FindDevice(DeviceID) == null) return false;

            //Преобразование ParametersFiscal XML --> ТаблицаЗначений
            tParametersFiscal TableParameter = (tParametersFiscal)SetXML(ParametersFiscal, typeof(tParametersFiscal), "Parameters");

            // TableParameter comes from SetXML with the root name "Parameters", which overrides
            // the class's own XmlRoot. So the host's XML must be a Parameters element whose
            // attribute names match the fields of tParametersFiscal.
            var Command = new DataCommand();

            Command.CashierName = TableParameter.CashierName;
            Command.CashierVATIN = TableParameter.CashierVATIN;
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.Command = "KkmRegOfd";
            Command.RegKkmOfd = new DataCommand.TypeRegKkmOfd();

            // OperationType picks the RegKkmOfd sub-command: 1 gives "Open", 3 gives "Close", and
            // 2 chooses by ReasonCode, where 1 to 4 give ChangeFN, ChangeOFD, ChangeOrganization
            // and ChangeKkm. Any other value, or a ReasonCode outside 1 to 4, leaves the
            // sub-command at "" and the request is still sent.
            if (OperationType == 1)
                Command.RegKkmOfd.Command = "Open";
            else if (OperationType == 2)
            {
                if (TableParameter.ReasonCode == 1)
                    Command.RegKkmOfd.Command = "ChangeFN";

                if (TableParameter.ReasonCode == 2)
                    Command.RegKkmOfd.Command = "ChangeOFD";

                if (TableParameter.ReasonCode == 3)
                    Command.RegKkmOfd.Command = "ChangeOrganization";

                if (TableParameter.ReasonCode == 4)
                    Command.RegKkmOfd.Command = "ChangeKkm";
            }
            else if (OperationType == 3)
                Command.RegKkmOfd.Command = "Close";

            // The registration fields are copied one to one, with names changed between the host's
            // XML and the server's JSON, for example VATIN to InnOrganization and DataEncryption
            // to EncryptionMode.
            Command.RegKkmOfd.RegNumber = TableParameter.KKTNumber;
            Command.RegKkmOfd.NameOrganization = TableParameter.OrganizationName;
            Command.RegKkmOfd.InnOrganization = TableParameter.VATIN;
            Command.RegKkmOfd.AddressSettle = TableParameter.AddressSettle;
            Command.RegKkmOfd.PlaceSettle = TableParameter.PlaceSettle;
            Command.RegKkmOfd.TaxVariant = TableParameter.TaxVariant;
            Command.RegKkmOfd.OfflineMode = TableParameter.OfflineMode;
            Command.RegKkmOfd.EncryptionMode = TableParameter.DataEncryption;
            Command.RegKkmOfd.ServiceMode = TableParameter.ServiceSign;
            Command.RegKkmOfd.SaleExcisableGoods = TableParameter.SaleExcisableGoods;
            Command.RegKkmOfd.SignOfGambling = TableParameter.SignOfGambling;
            Command.RegKkmOfd.SignOfLottery = TableParameter.SignOfLottery;
            Command.RegKkmOfd.SignOfAgent = TableParameter.SignOfAgent;
            // The source field is named BSOSing in tParametersFiscal, and XmlSerializer matches
            // the XML attribute by that exact name.
            Command.RegKkmOfd.BSOMode = TableParameter.BSOSing;
            Command.RegKkmOfd.InternetMode = TableParameter.CalcOnlineSign;
            Command.RegKkmOfd.PrinterAutomatic = TableParameter.PrinterAutomatic;
            Command.RegKkmOfd.AutomaticMode = TableParameter.AutomaticMode;
            Command.RegKkmOfd.NameOFD = TableParameter.OFDOrganizationName;
            Command.RegKkmOfd.InnOfd = TableParameter.OFDVATIN;
            Command.RegKkmOfd.SenderEmail = TableParameter.SenderEmail;
            Command.RegKkmOfd.UrlOfd = TableParameter.FNSWebSite;

            // Polled like every command that has an IdCommand. Only success or failure reaches the
            // host, and the details go to LastError.
            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }
            else LastError = Rezult.Error;

            return false;
        }

        // Открыть смену
        public object[] OpenShift(string DeviceID, string ParametersIn, string ParametersOt, double SessionNumber, double DocumentNumber)
        {
            // The failure layout has the same shape as the success layout: flag, DeviceID, "",
            // ParametersOt, session number, check number.
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, "", "", 0d, 0d);

            tInputParameters TableParameter = new tInputParameters();

            // Only CashierName and CashierVATIN are read from ParametersIn; GetCheckPackageFromXML
            // fills them from the attributes of the Parameters element.
            GetCheckPackageFromXML(ParametersIn, TableParameter);

            var Command = new DataCommand();

            // Sent without an IdCommand, so a Run reply is not followed by GetRezult polls.
            Command.Command = "OpenShift";
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableParameter.Parameters.CashierName;
            Command.CashierVATIN = TableParameter.Parameters.CashierVATIN;

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                // A second request gathers the state of the fiscal storage for the output XML. If
                // it fails, the call still succeeds and the affected flags stay false.
                tOutputParameters OutputParameters = new tOutputParameters();

                // Получаем данные для OutputParameters
                Command = new DataCommand();

                Command.NumDevice = int.Parse(NumDevice);
                Command.Command = "GetDataKKT";
                Command.IdCommand = Guid.NewGuid().ToString();

                var RezultKKT = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

                if (RezultKKT.Error == "")
                {
                    // True once the end date is five days away or less. For example, an end date
                    // three days ahead minus five days lies before now, giving true; an end date
                    // ten days ahead gives a moment five days ahead, giving false.
                    OutputParameters.Parameters.UrgentReplacementFN = (RezultKKT.Info.FN_DateEnd.AddDays(-5) <= DateTime.Now);
                    OutputParameters.Parameters.MemoryOverflowFN = RezultKKT.Info.FN_MemOverflowl;
                }
                // These two flags are always written as false; no reply field feeds them.
                OutputParameters.Parameters.ResourcesExhaustionFN = false;
                OutputParameters.Parameters.OFDtimeout = false;

                // The root "OutputParameters" matches the class's XmlRoot.
                ParametersOt = GetXML(OutputParameters, typeof(tOutputParameters), "OutputParameters");

                // Slot 4 gets the session number and slot 5 the check number from the shift
                // command's reply, filling the SessionNumber and DocumentNumber places. The XML
                // goes into slot 3, and slot 2 stays "".
                return CreateRetunParams(true, DeviceID, "", ParametersOt, (double)Rezult.SessionNumber, (double)Rezult.CheckNumber);
            }
            else LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, "", "", 0d, 0d);
        }

        // Закрыть смену
        public object[] CloseShift(string DeviceID, string ParametersIn, string ParametersOt, double SessionNumber, double DocumentNumber)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, "", "", 0d, 0d);

            tInputParameters TableParameter = new tInputParameters();

            GetCheckPackageFromXML(ParametersIn, TableParameter);

            var Command = new DataCommand();

            // Like the five-argument OpenShift, sent without an IdCommand, so no GetRezult polling
            // follows.
            Command.Command = "CloseShift";
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableParameter.Parameters.CashierName;
            Command.CashierVATIN = TableParameter.Parameters.CashierVATIN;

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                tOutputParameters OutputParameters = new tOutputParameters();

                // Заполняем для OutputParameters
                Command = new DataCommand();

                Command.NumDevice = int.Parse(NumDevice);
                Command.Command = "GetDataKKT";
                Command.IdCommand = Guid.NewGuid().ToString();

                var RezultKKT = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

                if (RezultKKT.Error == "")
                {
                    // The backlog count arrives as an int and is cast to uint; the date of the
                    // first backlog document is copied unchanged.
                    OutputParameters.Parameters.BacklogDocumentsCounter = (uint)RezultKKT.Info.OFD_NumErrorDoc;
                    OutputParameters.Parameters.BacklogDocumentFirstDateTime = RezultKKT.Info.OFD_DateErrorDoc;
                    OutputParameters.Parameters.UrgentReplacementFN = (RezultKKT.Info.FN_DateEnd.AddDays(-5) <= DateTime.Now);
                    OutputParameters.Parameters.MemoryOverflowFN = RezultKKT.Info.FN_MemOverflowl;
                }
                OutputParameters.Parameters.ResourcesExhaustionFN = false;
                OutputParameters.Parameters.OFDtimeout = false;

                ParametersOt = GetXML(OutputParameters, typeof(tOutputParameters), "OutputParameters");

                // Same array layout as OpenShift: flag, DeviceID, "", XML, session number, check
                // number.
                return CreateRetunParams(true, DeviceID, "", ParametersOt, (double)Rezult.SessionNumber, (double)Rezult.CheckNumber);

            }
            else LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, "", "", 0d, 0d);
        }

        // Печатать документ
        public object[] ProcessCheck(string DeviceID, bool Electronically, string CheckPackage, double CheckNumber, double SessionNumber, string FiscalSign, string АдресСайтаПроверки)
        {
            // For an unknown device every argument goes back unchanged after false.
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, Electronically, CheckPackage, CheckNumber, SessionNumber, FiscalSign, АдресСайтаПроверки);

            tCheckPackage TableCheckPackage = new tCheckPackage();
            // Fills Parameters, Positions and Payments from the host's XML; positions keep the
            // order of the XML elements.
            GetCheckPackageFromXML(CheckPackage, TableCheckPackage);

            var Command = new DataCommand();
            Command.Command = "RegisterCheck";
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableCheckPackage.Parameters.CashierName;
            Command.CashierVATIN = TableCheckPackage.Parameters.CashierVATIN;
            Command.ClientInfo = TableCheckPackage.Parameters.CustomerInfo;
            Command.ClientINN = TableCheckPackage.Parameters.CustomerINN;
            Command.PlaceMarket = TableCheckPackage.Parameters.SaleLocation;
            // Electronically becomes NotPrint, and the same flag later keeps TextString positions
            // out of the command.
            Command.NotPrint = Electronically;
            Command.IsFiscalCheck = true;
            Command.IdCommand = Guid.NewGuid().ToString();

            // PaymentType 1 to 4 becomes TypeCheck 0, 1, 10 and 11. Any other value leaves
            // TypeCheck at 0, the same value as PaymentType 1.
            switch (TableCheckPackage.Parameters.PaymentType)
            {
                case 1:
                    Command.TypeCheck = 0;
                    break;
                case 2:
                    Command.TypeCheck = 1;
                    break;
                case 3:
                    Command.TypeCheck = 10;
                    break;
                case 4:
                    Command.TypeCheck = 11;
                    break;
            }

            // TaxVariant is an int in the package and goes out as its decimal text, so 1 becomes
            // "1".
            Command.TaxVariant = TableCheckPackage.Parameters.TaxVariant.ToString();

            // The email wins when both are present. With neither, ClientAddress becomes null
            // instead of its "" default.
            if (TableCheckPackage.Parameters.CustomerEmail != null && TableCheckPackage.Parameters.CustomerEmail != "")
                Command.ClientAddress = TableCheckPackage.Parameters.CustomerEmail;
            else if (TableCheckPackage.Parameters.CustomerPhone != null && TableCheckPackage.Parameters.CustomerPhone != "")
                Command.ClientAddress = TableCheckPackage.Parameters.CustomerPhone;
            else
                Command.ClientAddress = null;

            // Set once the package-level AgentSign has been attached to a register. From then on,
            // the package-level sign, agent data and purveyor data are no longer copied to later
            // positions.
            bool PrintAgent = false;

            // Stays at its "" default when the package has no sender email.
            if (TableCheckPackage.Parameters.SenderEmail != null && TableCheckPackage.Parameters.SenderEmail != "") //ФФД 1.05
                Command.SenderEmail = TableCheckPackage.Parameters.SenderEmail;

            // Each position may carry a fiscal string, a barcode and a text. Each part that is
            // present adds one CheckString, in that order.
            foreach (tCheckPackage.tPosition Position in TableCheckPackage.Positions)
            {
                if (Position.FiscalString != null)
                {
                    var Register = new DataCommand.Register();
                    Register.Name = Position.FiscalString.Name;
                    Register.Quantity = Position.FiscalString.Quantity;

                    // Price is rebuilt from the discounted sum plus the discount, divided by the
                    // quantity and rounded to two places away from zero. For example,
                    // SumWithDiscount 90, DiscountSum 10 and Quantity 3 give 100 / 3 = 33.33,
                    // while Amount stays 90. Quantity must be non-zero, since decimal division by
                    // zero throws DivideByZeroException.
                    Register.Price = Math.Round((Position.FiscalString.SumWithDiscount + Position.FiscalString.DiscountSum) / Position.FiscalString.Quantity, 2, MidpointRounding.AwayFromZero);
                    Register.Amount = Position.FiscalString.SumWithDiscount;

                    // Each listed tax text maps to the number with the same digits, and "none"
                    // maps to -1. Any other text, "" included, leaves Tax at 0.
                    switch (Position.FiscalString.Tax)
                    {
                        case "none":
                            Register.Tax = -1;
                            break;
                        case "0":
                            Register.Tax = 0;
                            break;
                        case "18":
                            Register.Tax = 18;
                            break;
                        case "10":
                            Register.Tax = 10;
                            break;
                        case "118":
                            Register.Tax = 118;
                            break;
                        case "110":
                            Register.Tax = 110;
                            break;
                        case "20":
                            Register.Tax = 20;
                            break;
                        case "120":
                            Register.Tax = 120;
                            break;
                    }

                    // When the FiscalString element omits these attributes, the tFiscalString
                    // defaults 4 and 1 are used, so both always go out with a value.
                    Register.SignMethodCalculation = Position.FiscalString.SignMethodCalculation;
                    Register.SignCalculationObject = Position.FiscalString.SignCalculationObject;
                    Register.MeasurementUnit = Position.FiscalString.MeasurementUnit;

                    // Marking data is sent only when the position had a GoodCodeData child with at
                    // least one attribute.
                    if (Position.FiscalString.GoodCodeData != null)
                    {
                        Register.GoodCodeData = new DataCommand.Register.tGoodCodeData();
                        Register.GoodCodeData.StampType = Position.FiscalString.GoodCodeData.StampType;
                        Register.GoodCodeData.GTIN = Position.FiscalString.GoodCodeData.GTIN;
                        Register.GoodCodeData.SerialNumber = Position.FiscalString.GoodCodeData.SerialNumber;
                    }

                    // FirstAgent is true on every position until the package-level AgentSign has
                    // been used. So without a package AgentSign, the package AgentData and
                    // PurveyorData go to every position; with one, sign and data go to the first
                    // fiscal position only.
                    bool FirstAgent = !PrintAgent;

                    if (FirstAgent)
                    {
                        if (TableCheckPackage.Parameters.AgentSign != null)
                        {
                            Register.AgentSign = (int)TableCheckPackage.Parameters.AgentSign;
                            PrintAgent = true;
                        }
                    }

                    // Package-level agent data is copied only onto a position that counts as first
                    // under the rule above.
                    if (TableCheckPackage.Parameters.AgentData != null)
                    {
                        if (FirstAgent)
                        {
                            Register.AgentData = new DataCommand.TypeAgentData();
                            Register.AgentData.PayingAgentOperation = TableCheckPackage.Parameters.AgentData.PayingAgentOperation;
                            Register.AgentData.PayingAgentPhone = TableCheckPackage.Parameters.AgentData.PayingAgentPhone;
                            Register.AgentData.ReceivePaymentsOperatorPhone = TableCheckPackage.Parameters.AgentData.ReceivePaymentsOperatorPhone;
                            Register.AgentData.MoneyTransferOperatorPhone = TableCheckPackage.Parameters.AgentData.MoneyTransferOperatorPhone;
                            Register.AgentData.MoneyTransferOperatorName = TableCheckPackage.Parameters.AgentData.MoneyTransferOperatorName;
                            Register.AgentData.MoneyTransferOperatorAddress = TableCheckPackage.Parameters.AgentData.MoneyTransferOperatorAddress;
                            Register.AgentData.MoneyTransferOperatorVATIN = TableCheckPackage.Parameters.AgentData.MoneyTransferOperatorVATIN;
                        }
                    }

                    if (TableCheckPackage.Parameters.PurveyorData != null)
                    {
                        if (FirstAgent)
                        {
                            Register.PurveyorData = new DataCommand.TypePurveyorData();
                            Register.PurveyorData.PurveyorPhone = TableCheckPackage.Parameters.PurveyorData.PurveyorPhone;
                            Register.PurveyorData.PurveyorName = TableCheckPackage.Parameters.PurveyorData.PurveyorName;
                            Register.PurveyorData.PurveyorVATIN = TableCheckPackage.Parameters.PurveyorData.PurveyorVATIN;
                        }
                    }

                    // Position-level values come after the package-level ones, so on the same
                    // register they overwrite them.
                    if (Position.FiscalString.SignSubjectCalculationAgent != null)                  
                        Register.AgentSign = (int)Position.FiscalString.SignSubjectCalculationAgent;
                    
                    // The position's own AgentData replaces any package-level copy.
                    if (Position.FiscalString.AgentData != null)
                    {
                        Register.AgentData = new DataCommand.TypeAgentData();
                        Register.AgentData.PayingAgentOperation = Position.FiscalString.AgentData.PayingAgentOperation;
                        Register.AgentData.PayingAgentPhone = Position.FiscalString.AgentData.PayingAgentPhone;
                        Register.AgentData.ReceivePaymentsOperatorPhone = Position.FiscalString.AgentData.ReceivePaymentsOperatorPhone;
                        Register.AgentData.MoneyTransferOperatorPhone = Position.FiscalString.AgentData.MoneyTransferOperatorPhone;
                        Register.AgentData.MoneyTransferOperatorName = Position.FiscalString.AgentData.MoneyTransferOperatorName;
                        Register.AgentData.MoneyTransferOperatorAddress = Position.FiscalString.AgentData.MoneyTransferOperatorAddress;
                        Register.AgentData.MoneyTransferOperatorVATIN = Position.FiscalString.AgentData.MoneyTransferOperatorVATIN;

                        // When neither the package step nor the position's own sign supplied a
                        // sign, the package-level AgentSign is used.
                        if (Register.AgentSign == null)
                            Register.AgentSign = (int)TableCheckPackage.Parameters.AgentSign;
                        
                    }

                    // The position's PurveyorData follows the same rule as its AgentData,
                    // including the fallback to the package AgentSign.
                    if (Position.FiscalString.PurveyorData != null)
                    {
                        Register.PurveyorData = new DataCommand.TypePurveyorData();
                        Register.PurveyorData.PurveyorPhone = Position.FiscalString.PurveyorData.PurveyorPhone;
                        Register.PurveyorData.PurveyorName = Position.FiscalString.PurveyorData.PurveyorName;
                        Register.PurveyorData.PurveyorVATIN = Position.FiscalString.PurveyorData.PurveyorVATIN;

                        if (Register.AgentSign == null)
                            Register.AgentSign = (int)TableCheckPackage.Parameters.AgentSign;
                    }

                    // Empty texts are not copied, so CountryOfOrigin and CustomsDeclaration stay
                    // null on the register; ExciseAmount likewise stays null unless it is
                    // non-zero.
                    if (Position.FiscalString.CountryOfOrigin != "")
                    {
                        Register.CountryOfOrigin = Position.FiscalString.CountryOfOrigin;
                    }
                    if (Position.FiscalString.CustomsDeclaration != "")
                    {
                        Register.CustomsDeclaration = Position.FiscalString.CustomsDeclaration;
                    }
                    if (Position.FiscalString.ExciseAmount != 0)
                    {
                        Register.ExciseAmount = Position.FiscalString.ExciseAmount;
                    }

                    // Добавляем регистр
                    Array.Resize(ref Command.CheckStrings, Command.CheckStrings.Length + 1);
                    // Array.Resize grows CheckStrings by one and the new last slot is filled, so
                    // the array order is the order in which lines were added.
                    Command.CheckStrings[Command.CheckStrings.Length - 1] = new DataCommand.CheckString();
                    Command.CheckStrings[Command.CheckStrings.Length - 1].Register = Register;
                }
                // A barcode goes out on paper and electronic checks alike; only text lines depend
                // on Electronically.
                if (Position.Barcode != null)
                {
                    var Barcode = new DataCommand.PrintBarcode();
                    Barcode.BarcodeType = Position.Barcode.BarcodeType;
                    Barcode.Barcode = Position.Barcode.Barcode;

                    // Добавляем регистр
                    Array.Resize(ref Command.CheckStrings, Command.CheckStrings.Length + 1);
                    Command.CheckStrings[Command.CheckStrings.Length - 1] = new DataCommand.CheckString();
                    Command.CheckStrings[Command.CheckStrings.Length - 1].BarCode = Barcode;
                }
                if (Position.TextString != null)
                {
                    // Electronic checks leave text lines out altogether.
                    if (!Electronically)
                    {
                        var Text = new DataCommand.PrintString();
                        Text.Text = Position.TextString.Text;

                        // Добавляем регистр
                        Array.Resize(ref Command.CheckStrings, Command.CheckStrings.Length + 1);
                        Command.CheckStrings[Command.CheckStrings.Length - 1] = new DataCommand.CheckString();
                        Command.CheckStrings[Command.CheckStrings.Length - 1].PrintText = Text;
                    }
                }
            }

            // The payment amounts are copied unchanged; when the XML has no Payments element they
            // stay at 0.
            Command.Cash = TableCheckPackage.Payments.Cash;
            Command.ElectronicPayment = TableCheckPackage.Payments.ElectronicPayment;
            Command.AdvancePayment = TableCheckPackage.Payments.AdvancePayment;
            Command.Credit = TableCheckPackage.Payments.Credit;
            Command.CashProvision = TableCheckPackage.Payments.CashProvision;

            // The server receives 480 in Timeout, and the HTTP request waits (480 + 10) * 1000 =
            // 490000 ms, ten seconds longer than the limit sent to the server.
            Command.Timeout = 480;
            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm(), (Command.Timeout + 10)*1000);

            if (Rezult.Error == "")
            {
                FiscalSign = "";
                // FiscalSign is taken from the QR code text between "fp=" and the next "&". For
                // example "a=1&fp=777&b=2" gives "777". Without "fp=" it stays "", and without an
                // "&" after it the rest of the text is kept.
                if (Rezult.QRCode.IndexOf("fp=") != -1)
                    FiscalSign = Rezult.QRCode.Substring(Rezult.QRCode.IndexOf("fp=") + 3);
                if (FiscalSign.IndexOf("&") != -1)
                    FiscalSign = FiscalSign.Substring(0, FiscalSign.IndexOf("&"));

                // Keeps the URL up to, but not including, the character just before the first "=".
                // For example "site?t=1" has "=" at index 6 and yields the first five characters,
                // "site?". A URL that has no "=", or starts with one, leaves the argument as
                // received.
                if (Rezult.URL.IndexOf("=") >= 1)
                    АдресСайтаПроверки = Rezult.URL.Substring(0, Rezult.URL.IndexOf("=") - 1);

                // Slots 4 and 5 take the check and session numbers from the reply, cast to double;
                // the package text is echoed unchanged in slot 3.
                return CreateRetunParams(true, DeviceID, Electronically, CheckPackage, (double)Rezult.CheckNumber, (double)Rezult.SessionNumber, FiscalSign, АдресСайтаПроверки);
            }

            LastError = Rezult.Error;

            // On failure the numbers and texts go back as the host sent them.
            return CreateRetunParams(false, DeviceID, Electronically, CheckPackage, CheckNumber, SessionNumber, FiscalSign, АдресСайтаПроверки);
        }

        // Печать чека коррекции
        public object[] ProcessCorrectionCheck(string DeviceID, string CheckCorrectionPackage, double CheckNumber, double SessionNumber, string FiscalSign, string АдресСайтаПроверки)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, CheckCorrectionPackage, CheckNumber, SessionNumber, FiscalSign, АдресСайтаПроверки);

            tCheckCorrectionPackage TableCheckCorrectionPackage = new tCheckCorrectionPackage();
            GetCheckPackageFromXML(CheckCorrectionPackage, TableCheckCorrectionPackage);

            var Command = new DataCommand();
            Command.Command = "RegisterCheck";
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableCheckCorrectionPackage.Parameters.CashierName;
            Command.CashierVATIN = TableCheckCorrectionPackage.Parameters.CashierVATIN;
            Command.IsFiscalCheck = true;
            Command.IdCommand = Guid.NewGuid().ToString();
            // Correction checks use TypeCheck 2, 3, 12 and 13 for PaymentType 1 to 4; any other
            // value leaves 0.
            switch (TableCheckCorrectionPackage.Parameters.PaymentType)
            {
                case 1:
                    Command.TypeCheck = 2;
                    break;
                case 2:
                    Command.TypeCheck = 3;
                    break;
                case 3:
                    Command.TypeCheck = 12;
                    break;
                case 4:
                    Command.TypeCheck = 13;
                    break;
            }

            Command.TaxVariant = TableCheckCorrectionPackage.Parameters.TaxVariant.ToString();
            // CorrectionType is a uint in the package and is cast to int. CorrectionBaseDate was
            // parsed by SeveNodeParams under its '.'-to-',' rule.
            Command.CorrectionType = (int)TableCheckCorrectionPackage.Parameters.CorrectionType;
            Command.CorrectionBaseName = TableCheckCorrectionPackage.Parameters.CorrectionBaseName;
            Command.CorrectionBaseDate = TableCheckCorrectionPackage.Parameters.CorrectionBaseDate;
            Command.CorrectionBaseNumber = TableCheckCorrectionPackage.Parameters.CorrectionBaseNumber;

            // Amount carries the correction total, and the SumTax fields carry the per-rate
            // totals, all copied unchanged.
            Command.Amount = TableCheckCorrectionPackage.Parameters.Sum;

            Command.SumTax18 = TableCheckCorrectionPackage.Parameters.SumTAX18;
            Command.SumTax10 = TableCheckCorrectionPackage.Parameters.SumTAX10;
            Command.SumTax0 = TableCheckCorrectionPackage.Parameters.SumTAX0;
            Command.SumTaxNone = TableCheckCorrectionPackage.Parameters.SumTAXNone;
            Command.SumTax110 = TableCheckCorrectionPackage.Parameters.SumTAX110;
            Command.SumTax118 = TableCheckCorrectionPackage.Parameters.SumTAX118;

            Command.Cash = TableCheckCorrectionPackage.Payments.Cash;
            Command.ElectronicPayment = TableCheckCorrectionPackage.Payments.ElectronicPayment;
            Command.AdvancePayment = TableCheckCorrectionPackage.Payments.AdvancePayment;
            Command.Credit = TableCheckCorrectionPackage.Payments.Credit;
            Command.CashProvision = TableCheckCorrectionPackage.Payments.CashProvision;

            // Sent with the default 60-second timeout and no server Timeout, unlike ProcessCheck.
            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                FiscalSign = "";
                // Here the fiscal sign is cut from the URL, not the QR code, with the same "fp="
                // and "&" rule.
                if (Rezult.URL.IndexOf("fp=") != -1)
                    FiscalSign = Rezult.URL.Substring(Rezult.URL.IndexOf("fp=") + 3);
                if (FiscalSign.IndexOf("&") != -1)
                    FiscalSign = FiscalSign.Substring(0, FiscalSign.IndexOf("&"));

                if (Rezult.URL.IndexOf("=") >= 1)
                    АдресСайтаПроверки = Rezult.URL.Substring(0, Rezult.URL.IndexOf("=") - 1);

                // The numbers go into the array as the reply's long and int instead of being cast
                // to double as in ProcessCheck, so the host receives them boxed as those types.
                return CreateRetunParams(true, DeviceID, CheckCorrectionPackage, Rezult.CheckNumber, Rezult.SessionNumber, FiscalSign, АдресСайтаПроверки);

            }

            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CheckCorrectionPackage, CheckNumber, SessionNumber, FiscalSign, АдресСайтаПроверки);
        }

        // Печать нефискального документа
        public bool PrintTextDocument(string DeviceID, string DocumentPackage)
        {
            if (FindDevice(DeviceID) == null) return false;

            tDocument TableDocumentPackage = new tDocument();
            // For a tDocument, GetCheckPackageFromXML has already turned FiscalString elements
            // into text positions, so only barcodes and text are left to handle here.
            GetCheckPackageFromXML(DocumentPackage, TableDocumentPackage);


            var Command = new DataCommand();
            Command.Command = "RegisterCheck";
            Command.NumDevice = int.Parse(NumDevice);
            // Uses the same RegisterCheck command as fiscal checks, marked as non-fiscal.
            Command.IsFiscalCheck = false;
            Command.IdCommand = Guid.NewGuid().ToString();

            // A position with neither a barcode nor text, such as the placeholder added for each
            // FiscalString element, adds nothing.
            foreach (tDocument.tPosition Position in TableDocumentPackage.Positions)
            {
                if (Position.Barcode != null)
                {
                    var Barcode = new DataCommand.PrintBarcode();
                    Barcode.BarcodeType = Position.Barcode.BarcodeType;
                    Barcode.Barcode = Position.Barcode.Barcode;

                    // Добавляем регистр
                    Array.Resize(ref Command.CheckStrings, Command.CheckStrings.Length + 1);
                    Command.CheckStrings[Command.CheckStrings.Length - 1] = new DataCommand.CheckString();
                    Command.CheckStrings[Command.CheckStrings.Length - 1].BarCode = Barcode;
                }
                if (Position.TextString != null)
                {
                    var Text = new DataCommand.PrintString();
                    Text.Text = Position.TextString.Text;

                    // Добавляем регистр
                    Array.Resize(ref Command.CheckStrings, Command.CheckStrings.Length + 1);
                    Command.CheckStrings[Command.CheckStrings.Length - 1] = new DataCommand.CheckString();
                    Command.CheckStrings[Command.CheckStrings.Length - 1].PrintText = Text;
                }
            }

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {

                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        // Внесения выемки
        public bool CashInOutcome(string DeviceID, string ParametersIn, double Amount)
        {
            if (FindDevice(DeviceID) == null) return false;

            tInputParameters TableParameter = new tInputParameters();

            GetCheckPackageFromXML(ParametersIn, TableParameter);

            var Command = new DataCommand();

            // The sign chooses the command. A negative Amount sends PaymentCash with its absolute
            // value, and zero or positive sends DepositingCash. For example, -150 becomes
            // PaymentCash 150 and 0 becomes DepositingCash 0.
            if (Amount < 0)
            {
                Command.Command = "PaymentCash";
                Command.Amount = (decimal)-Amount;
            }
            else
            {
                Command.Command = "DepositingCash";
                Command.Amount = (decimal)Amount;
            }
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableParameter.Parameters.CashierName;
            Command.CashierVATIN = TableParameter.Parameters.CashierVATIN;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        // Напечатать XОтчет
        public bool PrintXReport(string DeviceID, string ParametersIn)
        {
            if (FindDevice(DeviceID) == null) return false;

            tInputParameters TableParameter = new tInputParameters();

            GetCheckPackageFromXML(ParametersIn, TableParameter);

            var Command = new DataCommand();
            // Cashier details come from ParametersIn; the overload that takes only DeviceID sends
            // the same command without them.
            Command.Command = "XReport";
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableParameter.Parameters.CashierName;
            Command.CashierVATIN = TableParameter.Parameters.CashierVATIN;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        // Получить текущее состояние
        public object[] GetCurrentStatus(string DeviceID, double CheckNumber, double SessionNumber, double SessionState, string StatusParameters)
        {

            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, CheckNumber, SessionNumber, SessionState, StatusParameters);

            var Command = new DataCommand();

            Command.NumDevice = int.Parse(NumDevice);
            Command.Command = "GetDataKKT";
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                tStatusParameters StatusParametersRec = new tStatusParameters();
                // The backlog count and first date come from Info; the first backlog number is
                // always written as 1.
                StatusParametersRec.BacklogDocumentsCounter = Rezult.Info.OFD_NumErrorDoc;
                StatusParametersRec.BacklogDocumentFirstNumber = 1;
                StatusParametersRec.BacklogDocumentFirstDateTime = Rezult.Info.OFD_DateErrorDoc;

                StatusParameters = GetXML(StatusParametersRec, typeof(tStatusParameters), "StatusParameters");

                // The check and session numbers are the top-level fields of the reply, while the
                // session state comes from Info.
                CheckNumber = Rezult.CheckNumber;
                SessionNumber = Rezult.SessionNumber; 
                SessionState = Rezult.Info.SessionState;

                // The slots follow the host's order: flag, DeviceID, check number, session number,
                // session state, status XML.
                return CreateRetunParams(true, DeviceID, CheckNumber, SessionNumber, SessionState, StatusParameters);
            }
            else LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CheckNumber, SessionNumber, SessionState, StatusParameters);
        }

        // ОтчетОТекущемСостоянииРасчетовВОфд
        public object[] ReportCurrentStatusOfSettlements(string DeviceID, string ParametersIn, string ParametersOt)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, "", "");

            tInputParameters TableParameter = new tInputParameters();

            GetCheckPackageFromXML(ParametersIn, TableParameter);

            var Command = new DataCommand();
            // Carries an IdCommand, so it is polled while running. On success, a separate
            // GetDataKKT request builds the output flags the same way CloseShift does.
            Command.Command = "OfdReport";
            Command.NumDevice = int.Parse(NumDevice);
            Command.CashierName = TableParameter.Parameters.CashierName;
            Command.CashierVATIN = TableParameter.Parameters.CashierVATIN;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                var OutputParameters = new tOutputParameters();

                Command = new DataCommand();

                Command.NumDevice = int.Parse(NumDevice);
                Command.Command = "GetDataKKT";
                Command.IdCommand = Guid.NewGuid().ToString();

                var RezultKKT = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

                if (RezultKKT.Error == "")
                {
                    OutputParameters.Parameters.BacklogDocumentsCounter = (uint)RezultKKT.Info.OFD_NumErrorDoc;
                    OutputParameters.Parameters.BacklogDocumentFirstDateTime = RezultKKT.Info.OFD_DateErrorDoc;
                    OutputParameters.Parameters.UrgentReplacementFN = (RezultKKT.Info.FN_DateEnd.AddDays(-5) <= DateTime.Now);
                    OutputParameters.Parameters.MemoryOverflowFN = RezultKKT.Info.FN_MemOverflowl;
                }
                OutputParameters.Parameters.ResourcesExhaustionFN = false;
                OutputParameters.Parameters.OFDtimeout = false;

                ParametersOt = GetXML(OutputParameters, typeof(tOutputParameters), "OutputParameters");

                // Slot 2 stays "", and slot 3 carries the output XML.
                return CreateRetunParams(true, DeviceID, "", ParametersOt);
            }
            else LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, "", "");
        }

        // Добавляет/устанавливает реквизиты в оперативную таблицу Справочника «Реквизиты чека»
        private void SetProp(DataCommand DataCommand, bool Print, bool PrintInHeader, int Teg, dynamic Prop)
        {
            // Null and "" are skipped; any other value is appended to CheckProps as one more
            // entry, with Prop kept as the object passed in.
            if (Prop != null && Prop != "")
            {
                DataCommand.CheckProp CheckProp = new DataCommand.CheckProp();
                CheckProp.Print = Print;
                CheckProp.PrintInHeader = PrintInHeader;
                CheckProp.Teg = Teg;
                CheckProp.Prop = Prop;

                // CheckProps starts as an empty array, so the first call grows it to a single
                // element.
                Array.Resize(ref DataCommand.CheckProps, DataCommand.CheckProps.Length + 1);
                DataCommand.CheckProps[DataCommand.CheckProps.Length - 1] = CheckProp;
            }
        }

        // Получить строку XML
        public string GetXML(object Data, Type TypeData, string RootAttribute)
        {
            // The root name given here overrides the class's XmlRoot, so a class can be written
            // under a different element name.
            var xml = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));

            var stream = new System.IO.MemoryStream();
            // UTF8Encoding(false) writes no byte-order mark, so the decoded string starts directly
            // with the XML declaration.
            var XMLWriter = new XmlTextWriter(stream, new System.Text.UTF8Encoding(false));

            xml.Serialize(XMLWriter, Data);
            // Flush pushes the writer's buffered output into the stream before ToArray copies it.
            XMLWriter.Flush();

            byte[] buf = stream.ToArray();

            System.Text.Encoding enc = System.Text.Encoding.UTF8;

            var Result = enc.GetString(buf);

            // Closed only after the bytes have been copied; closing the writer also closes the
            // MemoryStream it wraps.
            XMLWriter.Close();

            // XmlSerializer adds xsd and xsi namespace declarations to the root element, and these
            // two Replace calls remove them by their exact text.
            Result = Result.Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");

            return Result;
        }

        // Заполнить значение по строке XML
        public object SetXML(string Data, Type TypeData, string RootAttribute)
        {
            // As in GetXML, the root name overrides the class's XmlRoot. XML whose root element
            // has another name makes Deserialize throw InvalidOperationException.
            var xml = new XmlSerializer(TypeData, new XmlRootAttribute(RootAttribute));

            var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(Data));

            // DTDs are refused and no resolver is set, so the reader loads no external content
            // while parsing.
            var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

            // Returns an object of TypeData, which the caller casts.
            return xml.Deserialize(reader);
        }

        // Получить параметры пакета чеков документов
        public void GetCheckPackageFromXML(string Data, object Rez)
        {
            // Reads the host's package node by node instead of through XmlSerializer, and fills
            // the object passed in. It dispatches on the object's exact runtime type among
            // tCheckPackage, tCheckCorrectionPackage, tDocument and tInputParameters; an object of
            // any other type is left untouched.
            XmlDocument RootNode = new XmlDocument();
            // With no resolver, external entities and DTD references are not fetched while the
            // text loads.
            RootNode.XmlResolver = null;
            RootNode.LoadXml(Data);

            // The loop casts each child to XmlElement, so the root must contain only elements; a
            // comment or text node makes the foreach throw InvalidCastException. Element names are
            // matched with case, and unknown names are ignored.
            foreach (XmlElement Node in RootNode.DocumentElement.ChildNodes)
            {
                if (Node.Name == "Parameters")
                {
                    // The attributes of Parameters fill the Parameters object of the matching
                    // type; tDocument has no such object, so its Parameters attributes are not
                    // read.
                    if (typeof(tCheckPackage) == Rez.GetType())
                        SeveNodeParams(Node, ((tCheckPackage)Rez).Parameters);
                    else if (typeof(tCheckCorrectionPackage) == Rez.GetType())
                        SeveNodeParams(Node, ((tCheckCorrectionPackage)Rez).Parameters);
                    else if (typeof(tInputParameters) == Rez.GetType())
                        SeveNodeParams(Node, ((tInputParameters)Rez).Parameters);

                    // Child elements of Parameters: AgentData and PurveyorData with at least one
                    // attribute create and fill the package-level objects. The casts assume that
                    // Rez is a tCheckPackage.
                    foreach (XmlElement NodeParameters in Node.ChildNodes)
                    {
                        if (NodeParameters.Name == "AgentData" && NodeParameters.Attributes.Count != 0)
                        {
                            ((tCheckPackage)Rez).Parameters.AgentData = new tCheckPackage.tAgentData();
                            SeveNodeParams(NodeParameters, ((tCheckPackage)Rez).Parameters.AgentData);
                        }

                        if (NodeParameters.Name == "PurveyorData" && NodeParameters.Attributes.Count != 0)
                        {
                            ((tCheckPackage)Rez).Parameters.PurveyorData = new tCheckPackage.tPurveyorData();
                            SeveNodeParams(NodeParameters, ((tCheckPackage)Rez).Parameters.PurveyorData);
                        }
                    }
                }
                if (Node.Name == "Positions")
                {
                    // Every child element of Positions first appends one empty position, whatever
                    // its name, so the position index follows the element order; the blocks below
                    // then fill that last position.
                    foreach (XmlElement NodePosition in Node.ChildNodes)
                    {
                        if (typeof(tCheckPackage) == Rez.GetType())
                        {
                            Array.Resize(ref ((tCheckPackage)Rez).Positions, ((tCheckPackage)Rez).Positions.Length + 1);
                            ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1] = new tCheckPackage.tPosition();
                        }
                        else if (typeof(tDocument) == Rez.GetType())
                        {
                            Array.Resize(ref ((tDocument)Rez).Positions, ((tDocument)Rez).Positions.Length + 1);
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1] = new tDocument.tPosition();
                        }
                        // In a check package, the fiscal string's attributes fill tFiscalString,
                        // and its GoodCodeData, AgentData and PurveyorData children are read only
                        // when they carry attributes.
                        if (NodePosition.Name == "FiscalString" && typeof(tCheckPackage) == Rez.GetType())
                        {
                            ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString = new tCheckPackage.tPosition.tFiscalString();
                            SeveNodeParams(NodePosition, ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString);

                            foreach (XmlElement NodeChildPosition in NodePosition.ChildNodes)
                            {
                                if (NodeChildPosition.Name == "GoodCodeData" && NodeChildPosition.Attributes.Count != 0)
                                {
                                    ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString.GoodCodeData = new tCheckPackage.tPosition.tFiscalString.tGoodCodeData();
                                    SeveNodeParams(NodeChildPosition, ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString.GoodCodeData);
                                }

                                if (NodeChildPosition.Name == "AgentData" && NodeChildPosition.Attributes.Count != 0)
                                {
                                    ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString.AgentData = new tCheckPackage.tAgentData();
                                    SeveNodeParams(NodeChildPosition, ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString.AgentData);
                                }

                                if (NodeChildPosition.Name == "PurveyorData" && NodeChildPosition.Attributes.Count != 0)
                                {
                                    ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString.PurveyorData = new tCheckPackage.tPurveyorData();
                                    SeveNodeParams(NodeChildPosition, ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].FiscalString.PurveyorData);
                                }
                            }
                        }
                        // A plain document turns a FiscalString into text lines instead: the empty
                        // position added above stays empty and two or three text positions follow.
                        // For example Name "Tea", Quantity 2, Price 50, DiscountSum 10 and Amount
                        // 90 give "Tea:<#0#>2 X 50", "Скидка:<#0#>10" and "Итого:<#0#>= 90". A
                        // DiscountSum of -5 gives "Наценка:<#0#>5" instead, and 0 gives no
                        // discount line.
                        if (NodePosition.Name == "FiscalString" && typeof(tDocument) == Rez.GetType())
                        {
                            // The numbers are turned into text with ToString under the current
                            // culture, so the decimal separator in the printed line follows the
                            // machine's settings.
                            var TableFiscalString = new tDocument.tFiscalString();
                            SeveNodeParams(NodePosition, TableFiscalString);

                            Array.Resize(ref ((tDocument)Rez).Positions, ((tDocument)Rez).Positions.Length + 1);
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1] = new tDocument.tPosition();
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString = new tDocument.tPosition.tTextString();
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString.Text = TableFiscalString.Name + ":<#0#>" + TableFiscalString.Quantity.ToString() + " X " + TableFiscalString.Price.ToString();

                            if (TableFiscalString.DiscountSum != 0)
                            {
                                Array.Resize(ref ((tDocument)Rez).Positions, ((tDocument)Rez).Positions.Length + 1);
                                ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1] = new tDocument.tPosition();
                                ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString = new tDocument.tPosition.tTextString();
                                ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString.Text = (TableFiscalString.DiscountSum > 0 ? "Скидка:<#0#>" + TableFiscalString.DiscountSum.ToString() : "Наценка:<#0#>" + (-TableFiscalString.DiscountSum).ToString());
                            }
                            Array.Resize(ref ((tDocument)Rez).Positions, ((tDocument)Rez).Positions.Length + 1);
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1] = new tDocument.tPosition();
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString = new tDocument.tPosition.tTextString();
                            ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString.Text = "Итого:<#0#>= " + TableFiscalString.Amount.ToString();
                        }
                        // A TextString or Barcode element fills the position appended for it; for
                        // other object types the element adds nothing.
                        if (NodePosition.Name == "TextString")
                        {
                            if (typeof(tCheckPackage) == Rez.GetType())
                            {
                                ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].TextString = new tCheckPackage.tPosition.tTextString();
                                SeveNodeParams(NodePosition, ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].TextString);
                            }
                            else if (typeof(tDocument) == Rez.GetType())
                            {
                                ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString = new tDocument.tPosition.tTextString();
                                SeveNodeParams(NodePosition, ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].TextString);
                            }

                        }
                        if (NodePosition.Name == "Barcode")
                        {
                            if (typeof(tCheckPackage) == Rez.GetType())
                            {
                                ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].Barcode = new tCheckPackage.tPosition.tBarcode();
                                SeveNodeParams(NodePosition, ((tCheckPackage)Rez).Positions[((tCheckPackage)Rez).Positions.Length - 1].Barcode);
                            }
                            else if (typeof(tDocument) == Rez.GetType())
                            {
                                ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].Barcode = new tDocument.tPosition.tBarcode();
                                SeveNodeParams(NodePosition, ((tDocument)Rez).Positions[((tDocument)Rez).Positions.Length - 1].Barcode);
                            }
                        }
                    }
                }
                // The attributes of Payments fill the two package types that have a Payments
                // object; for any other type the element is ignored.
                if (Node.Name == "Payments")
                    if (typeof(tCheckPackage) == Rez.GetType())
                        SeveNodeParams(Node, ((tCheckPackage)Rez).Payments);
                    else if (typeof(tCheckCorrectionPackage) == Rez.GetType())
                        SeveNodeParams(Node, ((tCheckCorrectionPackage)Rez).Payments);
            }
        }

        // Переносит атрибуты узла XML в поля объекта
        public void SeveNodeParams(XmlElement RootNode, object Rez)
        {
            // Copies each attribute into the public field of the same name, found with a
            // case-sensitive GetField. Attributes without such a field are skipped, and fields
            // without an attribute keep their current value.
            foreach (XmlAttribute Attribute in RootNode.Attributes)
            {
                var FieldInfo = Rez.GetType().GetField(Attribute.Name);
                if (FieldInfo == null) continue;

                // For int and int?, an empty attribute sets 0 only when the field is not null, so
                // a nullable field that is still null stays null. Any other text goes through
                // int.Parse under the current culture and throws on text it cannot read.
                if (FieldInfo.FieldType == typeof(int) || FieldInfo.FieldType == typeof(int?))
                {
                    if (Attribute.Value == "")
                    {
                        if (FieldInfo.GetValue(Rez) != null) FieldInfo.SetValue(Rez, 0);
                    }
                    else FieldInfo.SetValue(Rez, int.Parse(Attribute.Value));
                }
                else if (FieldInfo.FieldType == typeof(uint) || FieldInfo.FieldType == typeof(uint?))
                {
                    // uint and uint? follow the same rule, so AgentSign and
                    // SignSubjectCalculationAgent keep null when their attribute is empty.
                    if (Attribute.Value == "")
                    {
                        if (FieldInfo.GetValue(Rez) != null) FieldInfo.SetValue(Rez, 0u);
                    }
                    else FieldInfo.SetValue(Rez, uint.Parse(Attribute.Value));
                }
                else if (FieldInfo.FieldType == typeof(decimal) || FieldInfo.FieldType == typeof(decimal?))
                {
                    // "none" becomes -1, "" becomes 0 even for a nullable field, and any other
                    // text has ',' replaced by '.' and is parsed with the invariant culture. So
                    // "12,50" and "12.50" both give 12.50.
                    if (Attribute.Value == "none")
                        FieldInfo.SetValue(Rez, -1m);
                    else if (Attribute.Value == "")
                    {
                        FieldInfo.SetValue(Rez, 0m);
                    }
                    else FieldInfo.SetValue(Rez, decimal.Parse(Attribute.Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (FieldInfo.FieldType == typeof(DateTime))
                {
                    // Dates get a '.'-to-',' change and are parsed with the current culture.
                    FieldInfo.SetValue(Rez, DateTime.Parse(Attribute.Value.Replace('.', ',')));
                }
                else FieldInfo.SetValue(Rez, Attribute.Value);
            }
        }

        // Команда открытия смены
        public bool OpenShift(string DeviceID)
        {
            // The simpler overload with no cashier data returns only a flag. Unlike the
            // five-argument form it sets an IdCommand, so a Run reply is polled.
            if (FindDevice(DeviceID) == null) return false;

            var Command = new DataCommand();
            Command.Command = "OpenShift";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        /// <summary>
        /// Starts a check held on the Device; nothing is sent until CloseCheck.
        /// </summary>
        public object[] OpenCheck(string DeviceID, bool IsFiscalCheck, bool IsReturnCheck, bool CancelOpenedCheck, double CheckNumber, double SessionNumber)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return CreateRetunParams(false, DeviceID, IsFiscalCheck, IsReturnCheck, CancelOpenedCheck, CheckNumber, SessionNumber);

            // The numbers returned are the last ones stored by CloseCheck or CloseDocument, each
            // plus one. For example, stored values 41 and 7 give 42 and 8.
            CheckNumber = OldCheckNumber + 1;
            SessionNumber = OldSessionNumber + 1;

            // Инициализируем данные 
            var Command = new DataCommand();
            // This command replaces any unsent check or document already held by the Device, and
            // its lines are lost.
            Command.Command = "RegisterCheck";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IsFiscalCheck = IsFiscalCheck;
            // A return check gets TypeCheck 1, any other check 0.
            Command.TypeCheck = (IsReturnCheck ? 1 : 0);
            Command.CancelOpenedCheck = CancelOpenedCheck;
            // The IdCommand is fixed now and travels with the held command to CloseCheck, which
            // lets HttpRequest poll for it then.
            Command.IdCommand = Guid.NewGuid().ToString();

            // Сохраняем команду для последующих строк чека
            Device.DataCommand = Command;

            return CreateRetunParams(true, DeviceID, IsFiscalCheck, IsReturnCheck, CancelOpenedCheck, CheckNumber, SessionNumber);
        }

        // Добавить фискальную строку в чек
        public bool PrintFiscalString(string DeviceID, string Name, double Quantity, double Price, double Amount, double Department, double Tax)
        {
            // Appends one register line to the check held by OpenCheck; nothing is sent here.
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            var CheckString = new DataCommand.CheckString();
            var Register = new DataCommand.Register();
            Register.Name = Name;
            // The host's doubles are cast to decimal as given, with no rounding, and Amount is not
            // recomputed from Quantity and Price.
            Register.Quantity = (decimal)Quantity;
            Register.Price = (decimal)Price;
            Register.Amount = (decimal)Amount;
            // The int cast drops any fraction of Department, so 2.9 becomes 2.
            Register.Department = (int)Department;
            // Tax goes across as a number as given, while ProcessCheck maps tax texts to numbers.
            Register.Tax = (decimal)Tax;
            CheckString.Register = Register;

            Array.Resize(ref Device.DataCommand.CheckStrings, Device.DataCommand.CheckStrings.Length + 1);
            Device.DataCommand.CheckStrings[Device.DataCommand.CheckStrings.Length - 1] = CheckString;

            return true;
        }

        // Печать текстовой строки на нефискальной печати
        public bool PrintNonFiscalString(string DeviceID, string TextString)
        {
            // Appends a text line to the held command; PrintString performs the same steps.
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            var CheckString = new DataCommand.CheckString();
            var PrintString = new DataCommand.PrintString();
            PrintString.Text = TextString;
            CheckString.PrintText = PrintString;

            Array.Resize(ref Device.DataCommand.CheckStrings, Device.DataCommand.CheckStrings.Length + 1);
            Device.DataCommand.CheckStrings[Device.DataCommand.CheckStrings.Length - 1] = CheckString;
            return true;
        }

        /// <summary>
        /// Appends a barcode line; BarcodeType goes across as the host's text without any check.
        /// </summary>
        public bool PrintBarCode(string DeviceID, string BarcodeType, string Barcode)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            // Добавляем строку чека
            var CheckString = new DataCommand.CheckString();
            CheckString.BarCode = new DataCommand.PrintBarcode();
            CheckString.BarCode.BarcodeType = BarcodeType;
            CheckString.BarCode.Barcode = Barcode;

            Array.Resize(ref Device.DataCommand.CheckStrings, Device.DataCommand.CheckStrings.Length + 1);
            Device.DataCommand.CheckStrings[Device.DataCommand.CheckStrings.Length - 1] = CheckString;
            return true;
        }



        /// <summary>
        /// Sends the command built up since OpenCheck, with the payments filled in.
        /// </summary>
        public bool CloseCheck(string DeviceID, double Cash, double PayByCard, double PayByCredit, double PayByCertificate)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            // Заполняем оплаты чека
            Device.DataCommand.Cash = (decimal)Cash;
            // The three non-cash amounts go into CashLessType1 to 3, not into ElectronicPayment,
            // Credit or AdvancePayment.
            Device.DataCommand.CashLessType1 = (decimal)PayByCard;
            Device.DataCommand.CashLessType2 = (decimal)PayByCredit;
            Device.DataCommand.CashLessType3 = (decimal)PayByCertificate;

            // The held command keeps its IdCommand from OpenCheck, so a Run reply is polled; its
            // Timeout member stays 0.
            var Rezult = (RezultCommandKKm)HttpRequest(Device.DataCommand, new RezultCommandKKm(), 60000);

            if (Rezult.Error == "")
            {
                // Stored for the next OpenCheck, which reports these values plus one. The held
                // command stays on the Device after both success and failure.
                OldCheckNumber = Rezult.CheckNumber;
                OldSessionNumber = Rezult.SessionNumber;

                return true;
            }
            else LastError = Rezult.Error;

            return false;
        }

        public bool CancelCheck(string DeviceID)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            // Drops the held command locally only; no request goes to the server, so a check
            // already sent is not affected.
            if (Device.DataCommand != null) Device.DataCommand = null;

            return true;
        }

        /// <summary>
        /// Overload without cashier data; it sends the same XReport command with an IdCommand.
        /// </summary>
        public bool PrintXReport(string DeviceID)
        {
            if (FindDevice(DeviceID) == null) return false;

            var Command = new DataCommand();

            Command.Command = "XReport";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        /// <summary>
        /// Sends ZReport with an IdCommand, so the call can wait through up to 15 GetRezult polls.
        /// </summary>
        public bool PrintZReport(string DeviceID)
        {

            if (FindDevice(DeviceID) == null) return false;

            var Command = new DataCommand();

            Command.Command = "ZReport";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        public bool OpenCashDrawer(string DeviceID)
        {
            if (FindDevice(DeviceID) == null) return false;

            var Command = new DataCommand();

            // ККТ and ФискальныйРегистратор send OpenCashDrawer, and ПринтерЧеков sends
            // PrintOpenCashDrawer. Any other type leaves Command at "", and the request is still
            // sent.
            if (DeviceType == TypeDevice.ККТ)
                Command.Command = "OpenCashDrawer";
            else if (DeviceType == TypeDevice.ФискальныйРегистратор)
                Command.Command = "OpenCashDrawer";
            else if (DeviceType == TypeDevice.ПринтерЧеков)
                Command.Command = "PrintOpenCashDrawer";


            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                return true;
            }

            LastError = Rezult.Error;

            return false;
        }

        public object[] GetLineLength(string DeviceID, double LineLength)
        {
            // The unknown-device path puts the int 0 in slot 2.
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();

            if (DeviceType == TypeDevice.ККТ)
                Command.Command = "GetLineLength";
            else if (DeviceType == TypeDevice.ФискальныйРегистратор)
                Command.Command = "GetLineLength";
            else if (DeviceType == TypeDevice.ПринтерЧеков)
                Command.Command = "PrintLineLength";


            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandKKm)HttpRequest(Command, new RezultCommandKKm());

            if (Rezult.Error == "")
            {
                // Both success and failure copy the reply's int LineLength into the double
                // parameter, so slot 2 holds a double on those paths.
                LineLength = Rezult.LineLength;

                return CreateRetunParams(true, DeviceID, LineLength);
            }
            else
            {
                LastError = Rezult.Error;
                LineLength = Rezult.LineLength;
            }

            return CreateRetunParams(false, DeviceID, LineLength);
        }

        public object[] OpenDocument(string DeviceID)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return CreateRetunParams(false, DeviceID);

            // Инициализируем данные 

            var Command = new DataCommand();
            // A PrintDocument command held on the Device the same way as a check: PrintString adds
            // lines and CloseDocument sends them.
            Command.Command = "PrintDocument";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            // Сохраняем команду для последующих строк документа
            Device.DataCommand = Command;

            return CreateRetunParams(true, DeviceID);
        }

        /// <summary>
        /// Requires OpenDocument or OpenCheck first, since it appends to the held command.
        /// </summary>
        public bool PrintString(string DeviceID, string TextString)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            // Добавляем строку чека
            var CheckString = new DataCommand.CheckString();
            var PrintString = new DataCommand.PrintString();
            PrintString.Text = TextString;
            CheckString.PrintText = PrintString;

            Array.Resize(ref Device.DataCommand.CheckStrings, Device.DataCommand.CheckStrings.Length + 1);
            Device.DataCommand.CheckStrings[Device.DataCommand.CheckStrings.Length - 1] = CheckString;
            return true;
        }

        public bool CloseDocument(string DeviceID)
        {
            var Device = FindDevice(DeviceID);

            if (Device == null) return false;

            // Отправляем накопленный документ
            var Rezult = (RezultCommandKKm)HttpRequest(Device.DataCommand, new RezultCommandKKm(), 60000);

            if (Rezult.Error == "")
            {
                // As in CloseCheck, the reply's numbers are stored for the next OpenCheck, and the
                // held command stays on the Device.
                OldCheckNumber = Rezult.CheckNumber;
                OldSessionNumber = Rezult.SessionNumber;

                return true;
            }

            LastError = Rezult.Error;
            return false;
        }

        #endregion

        #region Команды печати этикеток ************************************************

        // Инициализировать принтер
        public object[] InitializePrinter(string DeviceID)
        {
            // The unknown-device path returns three slots with an int 0 in slot 2, while the other
            // paths return two slots.
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "InitializePrinter";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            // A plain RezultCommand template, so any polling goes through the
            // RezultCommandGetRezultOll wrapper.
            var Rezult = HttpRequest(Command, new RezultCommand());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID);
        }

        public object[] PrintLabels(string DeviceID, string LabelsTable, string PackageStatus)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();

            Command.Command = "PrintLabels";
            Command.NumDevice = int.Parse(NumDevice);
            Command.PackageStatus = PackageStatus;
            // The labels table is passed through as raw XML with IsXML set; PackageStatus is sent
            // as well and echoed back unchanged.
            Command.IsXML = true;
            Command.XML = LabelsTable;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = HttpRequest(Command, new RezultCommand());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID, LabelsTable, PackageStatus);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, LabelsTable, PackageStatus);
        }

        #endregion

        #region Команды дисплея покупателя ************************************************
        // Выполнить команду вывода текста на дисплей покупателя
        public object[] StringOutputOnCustomerDisplay(string DeviceID, string Strings)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "StringOutputOnCustomerDisplay";
            Command.NumDevice = int.Parse(NumDevice);
            // The display text goes out in Strings exactly as the host gave it.
            Command.Strings = Strings;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandDilplay)HttpRequest(Command, new RezultCommandDilplay());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID, Strings);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, Strings);
        }

        // Выполнить команду очистки дисплея покупателя
        public object[] ClearCustomerDisplay(string DeviceID)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "ClearCustomerDisplay";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandDilplay)HttpRequest(Command, new RezultCommandDilplay());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID);
        }

        // Получить возможные параметры вывода для устройства
        public object[] GetOutputOptions(string DeviceID, double DeviceColumns, double DeviceRows)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "GetOutputOptions";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandDilplay)HttpRequest(Command, new RezultCommandDilplay());

            if (Rezult.Error == "")
            {
                // Columns and rows come back as ints and are stored in the double parameters; on
                // failure slots 2 and 3 echo the caller's values.
                DeviceColumns = Rezult.DeviceColumns;
                DeviceRows = Rezult.DeviceRows;
                return CreateRetunParams(true, DeviceID, DeviceColumns, DeviceRows);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, DeviceColumns, DeviceRows);
        }
        #endregion

        #region Команды ТСД ************************************************

        public object[] UploadTable(string DeviceID, string GoodsTable, string PackageStatus)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "UploadTable";
            Command.NumDevice = int.Parse(NumDevice);
            Command.PackageStatus = PackageStatus;
            // The goods table goes as raw XML with IsXML set, and the structured GoodsTable member
            // stays null.
            Command.IsXML = true;
            Command.XML = GoodsTable;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandTSD)HttpRequest(Command, new RezultCommandTSD());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID, GoodsTable, PackageStatus);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, GoodsTable, PackageStatus);
        }

        public object[] DownloadTable(string DeviceID, string DownloadTable)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "DownloadTable";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IsXML = true;
            // The host's DownloadTable text is sent as XML and, on success, replaced in slot 2 by
            // the XML from the reply.
            Command.XML = DownloadTable;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandTSD)HttpRequest(Command, new RezultCommandTSD());

            if (Rezult.Error == "")
            {
                DownloadTable = Rezult.XML;
                return CreateRetunParams(true, DeviceID, DownloadTable);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, DownloadTable);
        }

        // Очистить таблицу
        public object[] ClearTable(string DeviceID)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "ClearTable";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            // A RezultCommandTSD template, so any polling goes through RezultCommandGetRezultTSD.
            var Rezult = (RezultCommandTSD)HttpRequest(Command, new RezultCommandTSD());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID);
        }

        #endregion

        #region Команды Эквайринга ************************************************

        /// <summary>
        /// Card commands allow 120000 ms per request, twice the default, and are polled like other
        /// commands that carry an IdCommand.
        /// </summary>
        public object[] PayByPaymentCard(string DeviceID, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "PayByPaymentCard";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.CardNumber = CardNumber;
            Command.Amount = (decimal)Amount;
            Command.ReceiptNumber = ReceiptNumber;

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                // Card number, receipt number, RRN, authorization code and slip are replaced from
                // the reply, while Amount goes back as the caller passed it.
                CardNumber = Rezult.CardNumber;
                ReceiptNumber = Rezult.ReceiptNumber;
                RRNCode = Rezult.RRNCode;
                AuthorizationCode = Rezult.AuthorizationCode;
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
        }

        public object[] ReturnPaymentByPaymentCard(string DeviceID, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "ReturnPaymentByPaymentCard";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.CardNumber = CardNumber;
            Command.Amount = (decimal)Amount;
            Command.ReceiptNumber = ReceiptNumber;
            // A return also sends the RRNCode and AuthorizationCode that the host passed in;
            // CancelPaymentByPaymentCard below fills the same fields.
            Command.RRNCode = RRNCode;
            Command.AuthorizationCode = AuthorizationCode;

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                CardNumber = Rezult.CardNumber;
                ReceiptNumber = Rezult.ReceiptNumber;
                RRNCode = Rezult.RRNCode;
                AuthorizationCode = Rezult.AuthorizationCode;
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
        }

        public object[] CancelPaymentByPaymentCard(string DeviceID, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "CancelPaymentByPaymentCard";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.CardNumber = CardNumber;
            Command.Amount = (decimal)Amount;
            Command.ReceiptNumber = ReceiptNumber;
            Command.RRNCode = RRNCode;
            Command.AuthorizationCode = AuthorizationCode;

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                CardNumber = Rezult.CardNumber;
                ReceiptNumber = Rezult.ReceiptNumber;
                RRNCode = Rezult.RRNCode;
                AuthorizationCode = Rezult.AuthorizationCode;
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
        }

        /// <summary>
        /// Sends the same fields as PayByPaymentCard under its own command name and returns the
        /// same slots.
        /// </summary>
        public object[] AuthorisationByPaymentCard(string DeviceID, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "AuthorisationByPaymentCard";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.CardNumber = CardNumber;
            Command.Amount = (decimal)Amount;
            Command.ReceiptNumber = ReceiptNumber;

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                CardNumber = Rezult.CardNumber;
                ReceiptNumber = Rezult.ReceiptNumber;
                RRNCode = Rezult.RRNCode;
                AuthorizationCode = Rezult.AuthorizationCode;
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
        }

        public object[] AuthConfirmationByPaymentCard(string DeviceID, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "AuthConfirmationByPaymentCard";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.CardNumber = CardNumber;
            Command.Amount = (decimal)Amount;
            Command.ReceiptNumber = ReceiptNumber;
            Command.RRNCode = RRNCode;
            Command.AuthorizationCode = AuthorizationCode;
            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                // Only the card number, receipt number and slip come from the reply; RRNCode and
                // AuthorizationCode go back as the host sent them.
                // CancelAuthorisationByPaymentCard below does the same.
                CardNumber = Rezult.CardNumber;
                ReceiptNumber = Rezult.ReceiptNumber;
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
        }

        public object[] CancelAuthorisationByPaymentCard(string DeviceID, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "CancelAuthorisationByPaymentCard";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();
            Command.CardNumber = CardNumber;
            Command.Amount = (decimal)Amount;
            Command.ReceiptNumber = ReceiptNumber;
            Command.RRNCode = RRNCode;
            Command.AuthorizationCode = AuthorizationCode;

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                CardNumber = Rezult.CardNumber;
                ReceiptNumber = Rezult.ReceiptNumber;
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, Slip);
        }


        public object[] EmergencyReversal(string DeviceID)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            // No card data is sent, only the command, device number and IdCommand.
            Command.Command = "EmergencyReversal";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID);
        }

        public object[] Settlement(string DeviceID, string Slip)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "Settlement";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                // Only the slip text comes back, in slot 2.
                Slip = Rezult.Slip;

                return CreateRetunParams(true, DeviceID, Slip);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, Slip);
        }

        /// <summary>
        /// Takes no DeviceID and skips FindDevice, so it sends its request even when no device is
        /// open; the array holds only the flag.
        /// </summary>
        public object[] PrintSlipOnTerminal()
        {
            var Command = new DataCommand();
            Command.Command = "PrintSlipOnTerminal";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandProcessing)HttpRequest(Command, new RezultCommandProcessing(), 120000);

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false);
        }
        #endregion

        #region Команды электронных весов ************************************************

        public object[] Calibrate(string DeviceID, double TareWeight)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "Calibrate";
            Command.NumDevice = int.Parse(NumDevice);
            // TareWeight is sent as a decimal and echoed back unchanged in slot 2.
            Command.TareWeight = (decimal)TareWeight;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandLibra)HttpRequest(Command, new RezultCommandLibra());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID, TareWeight);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, TareWeight);
        }

        // Вернуть вес
        public object[] GetWeight(string DeviceID, double Weight)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "GetWeight";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = (RezultCommandLibra)HttpRequest(Command, new RezultCommandLibra());

            if (Rezult.Error == "")
            {
                // The reply's decimal weight is converted to double for the host.
                Weight = (double)Rezult.Weight;
                return CreateRetunParams(true, DeviceID, Weight);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, Weight);
        }
        #endregion

        #region Команды Весов с печатью этикеток ************************************************

        public object[] UploadGoods(string DeviceID, string GoodsTable, string PackageStatus)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "UploadGoods";
            Command.NumDevice = int.Parse(NumDevice);
            Command.PackageStatus = PackageStatus;
            // The goods go out as raw XML, and the structured UploadGoods array stays null.
            Command.IsXML = true;
            Command.XML = GoodsTable;
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = HttpRequest(Command, new RezultCommand());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID, GoodsTable, PackageStatus);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID, GoodsTable, PackageStatus);
        }

        // Очистить таблицу
        public object[] ClearGoods(string DeviceID)
        {
            if (FindDevice(DeviceID) == null) return CreateRetunParams(false, DeviceID, 0);

            var Command = new DataCommand();
            Command.Command = "ClearGoods";
            Command.NumDevice = int.Parse(NumDevice);
            Command.IdCommand = Guid.NewGuid().ToString();

            var Rezult = HttpRequest(Command, new RezultCommand());

            if (Rezult.Error == "")
            {
                return CreateRetunParams(true, DeviceID);
            }
            LastError = Rezult.Error;

            return CreateRetunParams(false, DeviceID);
        }

        #endregion

        #region XML
        /// <summary>
        /// Output only: GetXML writes every field as an attribute of the root element, bools as
        /// true or false and DateTime in XmlSerializer's own format.
        /// </summary>
        [XmlRoot("Parameters")]
        public class tTableParametersKKT
        {
            [XmlAttribute] public bool Fiscal;
            [XmlAttribute] public DateTime DateTime;
            [XmlAttribute] public string KKTNumber = "";
            [XmlAttribute] public string KKTSerialNumber = "";
            [XmlAttribute] public string FFDVersionFN = "";
            [XmlAttribute] public string FFDVersionKKT = "";
            [XmlAttribute] public string FNSerialNumber = "";
            [XmlAttribute] public string DocumentNumber = "";
            [XmlAttribute] public string OrganizationName = "";
            [XmlAttribute] public string VATIN = "";
            [XmlAttribute] public string AddressSettle = "";
            [XmlAttribute] public string PlaceSettle = "";
            [XmlAttribute] public string TaxVariant = "";
            [XmlAttribute] public bool OfflineMode;
            [XmlAttribute] public bool DataEncryption;
            [XmlAttribute] public bool ServiceSign;
            [XmlAttribute] public bool SaleExcisableGoods;
            [XmlAttribute] public bool SignOfGambling;
            [XmlAttribute] public bool SignOfLottery;
            [XmlAttribute] public string SignOfAgent = "";
            [XmlAttribute] public bool BSOSign;
            [XmlAttribute] public bool CalcOnlineSign;
            [XmlAttribute] public bool PrinterAutomatic;
            [XmlAttribute] public bool AutomaticMode;
            [XmlAttribute] public string AutomaticNumber = "";
            [XmlAttribute] public string OFDOrganizationName = "";
            [XmlAttribute] public string OFDVATIN = "";
            [XmlAttribute] public string SenderEmail = "";
            [XmlAttribute] public string FNSWebSite = "";
        };

        /// <summary>
        /// Read only through SetXML in OperationFN, which replaces this XmlRoot with "Parameters";
        /// attribute names must match the field names exactly.
        /// </summary>
        [XmlRoot("ParametersFiscal")]
        public class tParametersFiscal
        {
            [XmlAttribute] public string CashierName = "";
            [XmlAttribute] public string CashierVATIN = "";
            [XmlAttribute] public string KKTNumber = "";
            [XmlAttribute] public string OrganizationName = "";
            [XmlAttribute] public string VATIN = "";
            [XmlAttribute] public string AddressSettle = "";
            [XmlAttribute] public string PlaceSettle = "";
            [XmlAttribute] public string TaxVariant = "";
            [XmlAttribute] public bool OfflineMode;
            [XmlAttribute] public bool DataEncryption;
            [XmlAttribute] public bool ServiceSign;
            [XmlAttribute] public bool SaleExcisableGoods;
            [XmlAttribute] public bool SignOfGambling;
            [XmlAttribute] public bool SignOfLottery;
            [XmlAttribute] public bool BSOSing;
            [XmlAttribute] public bool CalcOnlineSign;
            [XmlAttribute] public bool PrinterAutomatic;
            [XmlAttribute] public bool AutomaticMode;
            [XmlAttribute] public string SignOfAgent = "";
            [XmlAttribute] public string AutomaticNumber = "";
            /// <summary>
            /// Compared with 1 to 4 in OperationFN to pick the change sub-command.
            /// </summary>
            [XmlAttribute] public long ReasonCode;
            [XmlAttribute] public string InfoChangesReasonsCodes = "";
            [XmlAttribute] public string OFDOrganizationName = "";
            [XmlAttribute] public string OFDVATIN = "";
            [XmlAttribute] public string SenderEmail = "";
            [XmlAttribute] public string FNSWebSite = "";
        };

        /// <summary>
        /// Written by GetCurrentStatus. DefaultValue(0) lets XmlSerializer leave out
        /// BacklogDocumentFirstNumber when it equals 0, and that method always sets it to 1.
        /// </summary>
        [XmlRoot("StatusParameters")]
        public class tStatusParameters
        {
            [XmlAttribute] public int BacklogDocumentsCounter;
            [XmlAttribute][DefaultValue(0)] public int BacklogDocumentFirstNumber;
            [XmlAttribute] public DateTime BacklogDocumentFirstDateTime;
        };

        /// <summary>
        /// Filled by GetCheckPackageFromXML through reflection, not by XmlSerializer, so the field
        /// names, not the Xml attributes, decide which XML attributes are read.
        /// </summary>
        [XmlRoot("CheckPackage")]
        public class tCheckPackage
        {
            /// <summary>
            /// Created up front so SeveNodeParams can fill it without a null test.
            /// </summary>
            public tParameters Parameters = new tParameters();

            /// <summary>
            /// Created only when an AgentData element with attributes is present; otherwise the
            /// owning field stays null and ProcessCheck skips it.
            /// </summary>
            public class tAgentData
            {
                [XmlAttribute][DefaultValue("")] public string PayingAgentOperation = "";
                [XmlAttribute][DefaultValue("")] public string PayingAgentPhone = "";
                [XmlAttribute][DefaultValue("")] public string ReceivePaymentsOperatorPhone = "";
                [XmlAttribute][DefaultValue("")] public string MoneyTransferOperatorPhone = "";
                [XmlAttribute][DefaultValue("")] public string MoneyTransferOperatorName = "";
                [XmlAttribute][DefaultValue("")] public string MoneyTransferOperatorAddress = "";
                [XmlAttribute][DefaultValue("")] public string MoneyTransferOperatorVATIN = "";
            }

            public class tPurveyorData
            {
                [XmlAttribute][DefaultValue("")] public string PurveyorPhone = "";
                [XmlAttribute][DefaultValue("")] public string PurveyorName = "";
                [XmlAttribute][DefaultValue("")] public string PurveyorVATIN = "";
            }

            public class tParameters
            {
                [XmlAttribute] public int PaymentType;
                [XmlAttribute] public int TaxVariant;
                /// <summary>
                /// Null unless the Parameters element has a non-empty AgentSign attribute;
                /// ProcessCheck attaches it only when it is not null.
                /// </summary>
                [XmlAttribute][DefaultValue(0)] public uint? AgentSign = null;
                [XmlAttribute] public tAgentData AgentData = null;
                [XmlAttribute] public tPurveyorData PurveyorData = null;
                [XmlAttribute][DefaultValue("")] public string CashierName = "";
                [XmlAttribute][DefaultValue("")] public string CashierVATIN = "";
                [XmlAttribute][DefaultValue("")] public string CustomerEmail = "";
                [XmlAttribute][DefaultValue("")] public string CustomerPhone = "";
                [XmlAttribute][DefaultValue("")] public string CustomerInfo = "";
                [XmlAttribute][DefaultValue("")] public string CustomerINN = "";
                [XmlAttribute][DefaultValue("")] public string SenderEmail = "";
                [XmlAttribute][DefaultValue("")] public string SaleLocation = "";
            }

            public class tPosition
            {
                /// <summary>
                /// Null unless this position's element was a FiscalString; ProcessCheck tests each
                /// of the three parts for null.
                /// </summary>
                public tFiscalString FiscalString = null;

                public class tFiscalString
                {
                    [XmlAttribute] public decimal Quantity;
                    [XmlAttribute] public decimal SumWithDiscount;
                    [XmlAttribute] public decimal PriceWithDiscount;
                    [XmlAttribute] public decimal DiscountSum;
                    [XmlAttribute] public int Department;
                    [XmlAttribute] public decimal TaxSum;
                    [XmlAttribute] public uint? SignSubjectCalculationAgent = null;
                    [XmlAttribute] public tAgentData AgentData = null;
                    [XmlAttribute] public tPurveyorData PurveyorData = null;
                    public class tGoodCodeData
                    {
                        [XmlAttribute] public string StampType = "";
                        [XmlAttribute] public string GTIN = "";
                        [XmlAttribute] public string SerialNumber = "";
                    }

                    // Дополнительные атрибуты
                    [XmlAttribute] public tGoodCodeData GoodCodeData = null;
                    [XmlAttribute] public string Name = "";
                    [XmlAttribute] public string Tax = "";
                    /// <summary>
                    /// Defaults used when the FiscalString element leaves out these attributes.
                    /// </summary>
                    [XmlAttribute] public int SignMethodCalculation = 4;
                    [XmlAttribute] public int SignCalculationObject = 1;
                    [XmlAttribute] public string MeasurementUnit = "";
                    [XmlAttribute] public string CountryOfOrigin = "";
                    [XmlAttribute] public string CustomsDeclaration = "";
                    /// <summary>
                    /// Stays 0 unless the attribute is present; ProcessCheck sends it only when it
                    /// is non-zero.
                    /// </summary>
                    [XmlAttribute] public decimal ExciseAmount = 0;
                }

                public tTextString TextString = null;

                public class tTextString
                {
                    [XmlAttribute] public string Text = "";
                }

                public tBarcode Barcode = null;

                public class tBarcode
                {
                    [XmlAttribute] public string Barcode = "";
                    [XmlAttribute] public string BarcodeType = "";
                }
            }

            /// <summary>
            /// Starts empty and grows by one for each child of Positions, so XML without a
            /// Positions element leaves no positions.
            /// </summary>
            public tPosition[] Positions = new tPosition[0];

            public class tPayments
            {
                [XmlAttribute] public decimal Cash;
                [XmlAttribute] public decimal ElectronicPayment;
                [XmlAttribute] public decimal AdvancePayment;
                [XmlAttribute] public decimal Credit;
                [XmlAttribute] public decimal CashProvision;
            }

            public tPayments Payments = new tPayments();
        };


        /// <summary>
        /// Read by GetCheckPackageFromXML like tCheckPackage, but with no positions: only the
        /// attributes of Parameters and Payments are used.
        /// </summary>
        [XmlRoot("CheckCorrectionPackage")]
        public class tCheckCorrectionPackage
        {
            public tParameters Parameters = new tParameters();

            public class tParameters
            {
                /// <summary>
                /// Sent to the server as the int CorrectionType.
                /// </summary>
                [XmlAttribute] public uint CorrectionType;
                [XmlAttribute] public uint TaxVariant;
                [XmlAttribute] public int PaymentType;
                /// <summary>
                /// Parsed by SeveNodeParams after its '.'-to-',' replacement under the current
                /// culture; without the attribute it stays DateTime.MinValue and is still sent.
                /// </summary>
                [XmlAttribute] public DateTime CorrectionBaseDate;
                [XmlAttribute][DefaultValue("")] public string CashierName = "";
                [XmlAttribute][DefaultValue("")] public string CashierVATIN = "";
                [XmlAttribute][DefaultValue("")] public string CorrectionBaseName = "";
                [XmlAttribute][DefaultValue("")] public string CorrectionBaseNumber = "";
                [XmlAttribute] public decimal Sum;
                [XmlAttribute] public decimal SumTAX18;
                [XmlAttribute] public decimal SumTAX10;
                [XmlAttribute] public decimal SumTAX0;
                [XmlAttribute] public decimal SumTAXNone;
                [XmlAttribute] public decimal SumTAX110;
                [XmlAttribute] public decimal SumTAX118;
            }

            public class tPayments
            {
                [XmlAttribute] public decimal Cash;
                [XmlAttribute] public decimal ElectronicPayment;
                [XmlAttribute] public decimal AdvancePayment;
                [XmlAttribute] public decimal Credit;
                [XmlAttribute] public decimal CashProvision;
            }

            public tPayments Payments = new tPayments();
        };

        /// <summary>
        /// Plain-text document: FiscalString elements are never kept as such but become text
        /// positions.
        /// </summary>
        [XmlRoot("Document")]
        public class tDocument
        {
            public class tPosition
            {
                public tTextString TextString = null;

                public class tTextString
                {
                    [XmlAttribute] public string Text = "";
                }

                public tBarcode Barcode = null;

                public class tBarcode
                {
                    [XmlAttribute] public string Barcode = "";
                    [XmlAttribute] public string BarcodeType = "";
                }

            }
            /// <summary>
            /// The placeholder positions appended for FiscalString elements remain here with both
            /// fields null.
            /// </summary>
            public tPosition[] Positions = new tPosition[0];

            /// <summary>
            /// Holds a FiscalString's attributes only while its text lines are built.
            /// </summary>
            public class tFiscalString
            {
                [XmlAttribute] public decimal Quantity;
                [XmlAttribute] public string Name = "";
                [XmlAttribute] public string Tax = "";
                [XmlAttribute] public decimal Amount;
                [XmlAttribute] public decimal Price;
                [XmlAttribute] public decimal DiscountSum;
                [XmlAttribute] public int Department;
            }
        }

        /// <summary>
        /// Only the cashier fields are read; the shift, report and cash methods copy them into the
        /// command.
        /// </summary>
        [XmlRoot("InputParameters")]
        public class tInputParameters
        {
            public tParameters Parameters = new tParameters();

            public class tParameters
            {
                [XmlAttribute] public string CashierName = "";
                [XmlAttribute] public string CashierVATIN = "";
            }
        }

        /// <summary>
        /// Written by the shift and report methods under the root "OutputParameters".
        /// NumberOfChecks, NumberOfDocuments and BacklogDocumentFirstNumber are never set and go
        /// out as 0.
        /// </summary>
        [XmlRoot("OutputParameters")]
        public class tOutputParameters
        {
            public tParameters Parameters = new tParameters();

            public class tParameters
            {
                [XmlAttribute] public uint NumberOfChecks;
                [XmlAttribute] public uint NumberOfDocuments;
                [XmlAttribute] public uint BacklogDocumentsCounter;
                [XmlAttribute] public uint BacklogDocumentFirstNumber;
                [XmlAttribute] public DateTime BacklogDocumentFirstDateTime;
                [XmlAttribute] public bool UrgentReplacementFN;
                [XmlAttribute] public bool MemoryOverflowFN;
                [XmlAttribute] public bool ResourcesExhaustionFN;
                [XmlAttribute] public bool OFDtimeout;
            }
        }
        #endregion // XML

        /// <summary>
        /// Request body for every server call, serialized by DataContractJsonSerializer. Only
        /// members marked DataMember go into the JSON, under the Name given there.
        /// </summary>
        [DataContract]
        public class DataCommand
        {
            [DataMember(Name = "Command")] public string Command = "";
            [DataMember(Name = "NumDevice")] public int NumDevice;
            [DataMember(Name = "IdDevice")] public string IdDevice = "";
            /// <summary>
            /// Has no DataMember, so it is never sent.
            /// </summary>
            public bool IsGood = true;
            [DataMember(Name = "KktNumber")] public string KktNumber = "";
            /// <summary>
            /// A non-empty value is what lets HttpRequest poll with GetRezult, and the same id goes
            /// into each poll request.
            /// </summary>
            [DataMember(Name = "IdCommand")] public string IdCommand = "";
            [DataMember(Name = "AdditionalActions")] public string AdditionalActions = "";
            [DataMember(Name = "XML")] public string XML = "";
            [DataMember(Name = "IsXML")] public bool IsXML;

            [DataMember(Name = "KeySubLicensing")] public string KeySubLicensing = "";
            [DataMember(Name = "UnitPassword")] public string UnitPassword = "";
            [DataMember(Name = "InnKkm")] public string InnKkm = "";
            // --------------------------------- 

            [DataMember(Name = "Timeout")] public int Timeout;

            /// <summary>
            /// Starts as an empty array instead of null so every append can resize it without a
            /// test; it goes out as an empty list when nothing was added.
            /// </summary>
            [DataMember(Name = "CheckStrings")] public CheckString[] CheckStrings = new CheckString[0];
            [DataContract]
            public class PrintImage
            {
                [DataMember(Name = "Image")] public string Image = "";
            }

            public class PrintBarcode
            {
                [DataMember(Name = "BarcodeType")] public string BarcodeType = "";
                [DataMember(Name = "Barcode")] public string Barcode = "";
            }

            public class PrintString
            {
                [DataMember(Name = "Text")] public string Text = "";
                [DataMember(Name = "Font")] public int Font = 0;
                [DataMember(Name = "Intensity")] public int Intensity = 0;
            }

            /// <summary>
            /// One sale line. ProcessCheck computes Price and copies Amount, while
            /// PrintFiscalString copies Quantity, Price and Amount from the host.
            /// </summary>
            public class Register
            {
                [DataMember(Name = "Name")] public string Name = "";
                [DataMember(Name = "EAN13")] public string EAN13 = "";
                [DataMember(Name = "Quantity")] public decimal Quantity;
                [DataMember(Name = "Price")] public decimal Price;
                [DataMember(Name = "Amount")] public decimal Amount;
                [DataMember(Name = "Department")] public int Department;
                [DataMember(Name = "Tax")] public decimal Tax;

                /// <summary>
                /// Nullable with null defaults, so lines from PrintFiscalString, which sets
                /// neither, send null.
                /// </summary>
                [DataMember(Name = "SignMethodCalculation")] public int? SignMethodCalculation = null;
                [DataMember(Name = "SignCalculationObject")] public int? SignCalculationObject = null;
                [DataMember(Name = "GoodCodeData")] public tGoodCodeData GoodCodeData = null;
                [DataContract]
                public class tGoodCodeData
                {
                    [DataMember(Name = "StampType")] public string StampType = "";
                    [DataMember(Name = "GTIN")] public string GTIN = "";
                    [DataMember(Name = "SerialNumber")] public string SerialNumber = "";
                }
                /// <summary>
                /// Stays null unless ProcessCheck finds an agent sign in the package or the
                /// position.
                /// </summary>
                [DataMember(Name = "AgentSign")] public int? AgentSign = null;
                [DataMember(Name = "AgentData")] public TypeAgentData AgentData = null;
                [DataMember(Name = "PurveyorData")] public TypePurveyorData PurveyorData = null;
                [DataMember(Name = "MeasurementUnit")] public string MeasurementUnit = "";
                /// <summary>
                /// Null unless ProcessCheck finds a non-empty text; ExciseAmount likewise gets a
                /// value only when it is non-zero.
                /// </summary>
                [DataMember(Name = "CountryOfOrigin")] public string CountryOfOrigin = null;
                [DataMember(Name = "CustomsDeclaration")] public string CustomsDeclaration = null;
                [DataMember(Name = "ExciseAmount")] public decimal? ExciseAmount = null;
            }

            /// <summary>
            /// One printed or registered line. Each method that creates one sets exactly one of its
            /// four parts and leaves the rest null.
            /// </summary>
            [DataContract]
            public class CheckString
            {
                [DataMember(Name = "PrintImage")] public PrintImage PrintImage = null;
                [DataMember(Name = "BarCode")] public PrintBarcode BarCode = null;
                [DataMember(Name = "PrintText")] public PrintString PrintText = null;
                [DataMember(Name = "Register")] public Register Register = null;

                [DataMember(Name = "EndPage")] public bool EndPage = false;
            }
            [DataMember(Name = "PlaceMarket")] public string PlaceMarket = "";
            [DataMember(Name = "IsFiscalCheck")] public bool IsFiscalCheck;
            /// <summary>
            /// Set by ProcessCheck, ProcessCorrectionCheck and OpenCheck from the host's payment or
            /// return type, and 0 otherwise.
            /// </summary>
            [DataMember(Name = "TypeCheck")] public int TypeCheck;
            [DataMember(Name = "CheckProps")] public CheckProp[] CheckProps = new CheckProp[0];
            [DataMember(Name = "CashierName")] public string CashierName = "";
            [DataMember(Name = "CashierVATIN")] public string CashierVATIN = "";
            /// <summary>
            /// ProcessCheck sets it to the customer email, the phone or null, in that order of
            /// preference.
            /// </summary>
            [DataMember(Name = "ClientAddress")] public string ClientAddress = "";
            [DataMember(Name = "ClientInfo")] public string ClientInfo = "";
            [DataMember(Name = "ClientINN")] public string ClientINN = "";

            [DataMember(Name = "SenderEmail")] public string SenderEmail = "";

            /// <summary>
            /// True for electronic checks sent by ProcessCheck.
            /// </summary>
            [DataMember(Name = "NotPrint")] public bool NotPrint;
            [DataMember(Name = "NumberCopies")] public int NumberCopies;
            [DataMember(Name = "CancelOpenedCheck")] public bool CancelOpenedCheck;
            [DataMember(Name = "Cash")] public decimal Cash;
            [DataMember(Name = "ElectronicPayment")] public decimal ElectronicPayment;
            [DataMember(Name = "AdvancePayment")] public decimal AdvancePayment;
            [DataMember(Name = "Credit")] public decimal Credit;
            [DataMember(Name = "CashProvision")] public decimal CashProvision;
            /// <summary>
            /// Filled only by CloseCheck, from the host's card, credit and certificate amounts.
            /// </summary>
            [DataMember(Name = "CashLessType1")] public decimal CashLessType1;
            [DataMember(Name = "CashLessType2")] public decimal CashLessType2;
            [DataMember(Name = "CashLessType3")] public decimal CashLessType3;

            [DataMember(Name = "CorrectionBaseName")] public string CorrectionBaseName = "";
            [DataMember(Name = "CorrectionBaseDate")] public DateTime? CorrectionBaseDate = null;
            [DataMember(Name = "CorrectionBaseNumber")] public string CorrectionBaseNumber = "";
            /// <summary>
            /// Starts at 1 and is overwritten by ProcessCorrectionCheck from the package.
            /// </summary>
            [DataMember(Name = "CorrectionType")] public int CorrectionType = 1;
            [DataMember(Name = "TaxVariant")] public string TaxVariant = "";

            [DataMember(Name = "SumTaxNone")] public decimal SumTaxNone;
            [DataMember(Name = "SumTax18")] public decimal SumTax18;
            [DataMember(Name = "SumTax10")] public decimal SumTax10;
            [DataMember(Name = "SumTax0")] public decimal SumTax0;
            [DataMember(Name = "SumTax118")] public decimal SumTax118;
            [DataMember(Name = "SumTax110")] public decimal SumTax110;
            [DataMember(Name = "Amount")] public decimal Amount;

            [DataMember(Name = "AdditionalProps")] public AdditionalProp[] AdditionalProps = null;
            /// <summary>
            /// Entries added by SetProp. Prop is typed object, so its JSON form follows the value
            /// that was passed in.
            /// </summary>
            [DataContract]
            public class CheckProp
            {
                [DataMember(Name = "Print")] public bool Print;
                [DataMember(Name = "PrintInHeader")] public bool PrintInHeader = true;
                [DataMember(Name = "Teg")] public int Teg;
                [DataMember(Name = "Prop")] public object Prop = null;
            }
            [DataContract]
            public class AdditionalProp
            {
                [DataMember(Name = "Print")] public bool Print;
                [DataMember(Name = "PrintInHeader")] public bool PrintInHeader = true;
                [DataMember(Name = "NameProp")] public string NameProp = "";
                [DataMember(Name = "Prop")] public string Prop = "";
            }

            [DataMember(Name = "CardNumber")] public string CardNumber = "";
            [DataMember(Name = "ReceiptNumber")] public string ReceiptNumber = "";
            [DataMember(Name = "RRNCode")] public string RRNCode = "";
            [DataMember(Name = "AuthorizationCode")] public string AuthorizationCode = "";

            // -------------------------------------------------
            [DataMember(Name = "RegKkmOfd")]
            public TypeRegKkmOfd RegKkmOfd = null;

            /// <summary>
            /// Used in both directions: OperationFN fills it to send registration data, and replies
            /// carry it back as RezultCommandKKm.Info for GetDataKKT and the status methods.
            /// </summary>
            [DataContract]
            public class TypeRegKkmOfd
            {
                /// <summary>
                /// With EmitDefaultValue false, SetFfdVersion is left out of the JSON while it
                /// equals 0.
                /// </summary>
                [DataMember(Name = "SetFfdVersion", EmitDefaultValue = false)]
                public int SetFfdVersion = 0;
                [DataMember(Name = "Command", EmitDefaultValue = false)]
                [DefaultValue("")]
                public String Command = "";
                [DataMember(Name = "EncryptionMode")]
                public bool EncryptionMode;
                [DataMember(Name = "OfflineMode")]
                public bool OfflineMode;
                [DataMember(Name = "AutomaticMode")]
                public bool AutomaticMode;
                [DataMember(Name = "InternetMode")]
                public bool InternetMode;
                [DataMember(Name = "OFD_NumErrorDoc")]
                public int OFD_NumErrorDoc;
                [DataMember(Name = "OFD_DateErrorDoc")]
                public DateTime OFD_DateErrorDoc;
                [DataMember(Name = "OFD_Error")]
                public string OFD_Error = "";
                [DataMember(Name = "FN_DateStart")]
                public DateTime FN_DateStart;
                [DataMember(Name = "FN_DateEnd")]
                public DateTime FN_DateEnd;
                [DataMember(Name = "FFDVersion")]
                public string FFDVersion = "1.0";
                [DataMember(Name = "FFDVersionFN")]
                public string FFDVersionFN = "1.0";
                [DataMember(Name = "FFDVersionKKT")]
                public string FFDVersionKKT = "1.0";
                [DataMember(Name = "BSOMode")]
                public bool BSOMode;
                [DataMember(Name = "ServiceMode")]
                public bool ServiceMode;
                [DataMember(Name = "BalanceCash")]
                public decimal BalanceCash = -1;
                [DataMember(Name = "PrinterAutomatic")]
                public bool PrinterAutomatic;
                [DataMember(Name = "SaleExcisableGoods")]
                public bool SaleExcisableGoods;
                [DataMember(Name = "SignOfGambling")]
                public bool SignOfGambling;
                [DataMember(Name = "SignOfLottery")]
                public bool SignOfLottery;
                [DataMember(Name = "SessionState")]
                public int SessionState;
                [DataMember(Name = "PaperOver")]
                public bool PaperOver;
                [DataMember(Name = "OnOff")]
                public bool OnOff;
                [DataMember(Name = "Active")]
                public bool Active;
                [DataMember(Name = "LessType1")]
                public String LessType1 = "";
                [DataMember(Name = "LessType2")]
                public String LessType2 = "";
                [DataMember(Name = "LessType3")]
                public String LessType3 = "";
                [DataMember(Name = "DateTimeKKT")]
                public DateTime DateTimeKKT;
                [DataMember(Name = "FN_IsFiscal")]
                public bool FN_IsFiscal;
                [DataMember(Name = "FN_MemOverflowl")]
                public bool FN_MemOverflowl;
                [DataMember(Name = "LicenseExpirationDate")]
                public DateTime LicenseExpirationDate;
                [DataMember(Name = "Firmware_Version", EmitDefaultValue = false)]
                [DefaultValue("")]
                public String Firmware_Version = "";
                [DataMember(Name = "Firmware_Status")]
                public int Firmware_Status = -1;
                [DataMember(Name = "UrlServerOfd")]
                public string UrlServerOfd = "";
                [DataMember(Name = "PortServerOfd")]
                public string PortServerOfd = "";
                [DataMember(Name = "NameOFD")]
                public string NameOFD = "";
                [DataMember(Name = "UrlOfd")]
                public string UrlOfd = "";
                [DataMember(Name = "InnOfd")]
                public string InnOfd = "";
                [DataMember(Name = "NameOrganization")]
                public string NameOrganization = "";
                [DataMember(Name = "TaxVariant")]
                public string TaxVariant = "";
                [DataMember(Name = "AddressSettle")]
                public string AddressSettle = "";
                [DataMember(Name = "PlaceSettle")]
                public string PlaceSettle = "";
                [DataMember(Name = "SenderEmail")]
                public string SenderEmail = "";
                [DataMember(Name = "AutomaticNumber")]
                public string AutomaticNumber = "";
                [DataMember(Name = "SignOfAgent")]
                public string SignOfAgent = "";
                [DataMember(Name = "InnOrganization")]
                public string InnOrganization = "";
                [DataMember(Name = "KktNumber")]
                public string KktNumber = "";
                [DataMember(Name = "FnNumber")]
                public string FnNumber = "";
                [DataMember(Name = "RegNumber")]
                public string RegNumber = "";
            }

            /// <summary>
            /// Display text for StringOutputOnCustomerDisplay.
            /// </summary>
            [DataMember(Name = "Strings")] public string Strings = "";

            /// <summary>
            /// Agent and purveyor data that ProcessCheck attaches to Register lines.
            /// </summary>
            public class TypeAgentData
            {
                [DataMember(Name = "PayingAgentOperation")] public string PayingAgentOperation = "";
                [DataMember(Name = "PayingAgentPhone")] public string PayingAgentPhone = "";
                [DataMember(Name = "ReceivePaymentsOperatorPhone")] public string ReceivePaymentsOperatorPhone = "";
                [DataMember(Name = "MoneyTransferOperatorPhone")] public string MoneyTransferOperatorPhone = "";
                [DataMember(Name = "MoneyTransferOperatorName")] public string MoneyTransferOperatorName = "";
                [DataMember(Name = "MoneyTransferOperatorAddress")] public string MoneyTransferOperatorAddress = "";
                [DataMember(Name = "MoneyTransferOperatorVATIN")] public string MoneyTransferOperatorVATIN = "";
            }

            public class TypePurveyorData
            {
                [DataMember(Name = "PurveyorPhone")] public string PurveyorPhone = "";
                [DataMember(Name = "PurveyorName")] public string PurveyorName = "";
                [DataMember(Name = "PurveyorVATIN")] public string PurveyorVATIN = "";
            }
            [DataContract]
            public class GoodsRecord
            {
                [DataMember(Name = "BarCode")] public String BarCode = "";
                [DataMember(Name = "Name")] public String Name = "";
                [DataMember(Name = "Article")] public String Article = "";
                [DataMember(Name = "Price")] public decimal Price = 0;
                [DataMember(Name = "UnitOfMeasurement")] public String UnitOfMeasurement = "";
                [DataMember(Name = "CharacteristicOfNomenclature")] public String CharacteristicOfNomenclature = "";
                [DataMember(Name = "SeriesOfNomenclature")] public String SeriesOfNomenclature = "";
                [DataMember(Name = "Quality")] public String Quality = "";
                [DataMember(Name = "Quantity")] public decimal Quantity = 0;
            }

            [DataContract]
            public class Formattings
            {
                [DataContract]
                public class Field
                {
                    [DataMember(Name = "Type")] public string Type = "";
                    [DataMember(Name = "FieldName")] public string FieldName = "";
                    [DataMember(Name = "Left")] public decimal Left = 0;
                    [DataMember(Name = "Top")] public decimal Top = 0;
                    [DataMember(Name = "Width")] public decimal Width = 0;
                    [DataMember(Name = "Height")] public decimal Height = 0;
                    [DataMember(Name = "Orientation")] public long Orientation = 0;
                    [DataMember(Name = "FontName")] public string FontName = "";
                    [DataMember(Name = "FontSize")] public long FontSize = 0;
                    [DataMember(Name = "FontStyle")] public string FontStyle = "";
                    [DataMember(Name = "Border")] public string Border = "";
                    [DataMember(Name = "BorderWidth")] public long BorderWidth = 0;
                    [DataMember(Name = "BorderStyle")] public string BorderStyle = "";
                    [DataMember(Name = "Align")] public string Align = "";
                    [DataMember(Name = "VAlign")] public string VAlign = "";
                    [DataMember(Name = "Multiline")] public bool Multiline = false;
                    [DataMember(Name = "Static")] public bool Static = false;
                    [DataMember(Name = "Value")] public string Value = "";
                    [DataMember(Name = "TypeBarCode")] public string TypeBarCode = "EAN13";
                    [DataMember(Name = "PrintHRI")] public bool PrintHRI = true;
                    [DataMember(Name = "CheckSymbol")] public bool CheckSymbol = true;
                }

                [DataMember(Name = "Width")] public decimal Width;
                [DataMember(Name = "Height")] public decimal Height;

                [DataMember(Name = "Fields")] public Field[] Fields;
            }

            [DataContract]
            public class Label
            {
                [DataContract]
                public class Field
                {
                    [DataMember(Name = "FieldName")] public string FieldName = "";
                    [DataMember(Name = "Value")] public string Value = "";
                }

                [DataMember(Name = "Quantity")] public long Quantity;
                [DataMember(Name = "Fields")] public Field[] Fields;
            }

            [DataMember(Name = "FullLoad")] public bool FullLoad = true;
            [DataMember(Name = "GoodsTable")] public GoodsRecord[] GoodsTable = null;

            [DataMember(Name = "PackageStatus")] public string PackageStatus = "";
            [DataMember(Name = "LabelFormattings")] public Formattings LabelFormattings = null;
            [DataMember(Name = "Labels")] public Label[] Labels = null;
            [DataMember(Name = "Sound")] public bool Sound;
            [DataMember(Name = "PayByProcessing")] public bool PayByProcessing;
            [DataMember(Name = "PrintSlipAfterCheck")] public bool PrintSlipAfterCheck;
            [DataMember(Name = "PrintSlipForCashier")] public bool PrintSlipForCashier;
            [DataMember(Name = "TareWeight")] public decimal TareWeight;

            [DataMember(Name = "UploadGoods")] public UploadGood[] UploadGoods;
            [DataContract]
            public class UploadGood
            {
                [DataMember(Name = "PLU")] public long PLU = 0;
                [DataMember(Name = "Name")] public string Name = "";
                [DataMember(Name = "Description")] public string Description = "";
                [DataMember(Name = "Code")] public long Code = 0;
                [DataMember(Name = "Price")] public decimal Price = 0;
                [DataMember(Name = "ShelfLife")] public long ShelfLife = 0;
                [DataMember(Name = "IsWeightGoods ")] public bool IsWeightGoods = true;
            }
            [DataMember(Name = "Active")] public object Active;
            [DataMember(Name = "OnOff")] public object OnOff;
            [DataMember(Name = "OFD_DateErrorDoc")] public DateTime? OFD_DateErrorDoc;
            [DataMember(Name = "OFD_Error")] public object OFD_Error;
            [DataMember(Name = "FN_DateEnd")] public DateTime? FN_DateEnd;
            [DataMember(Name = "FN_MemOverflowl")] public object FN_MemOverflowl;
            [DataMember(Name = "FN_IsFiscal")] public object FN_IsFiscal;
            [DataMember(Name = "KkmIP")] public string KkmIP;
            [DataMember(Name = "FiscalNumber")] public int? FiscalNumber;
            /// <summary>
            /// The field named NotClearText travels as "ClearText"; the JSON name, not the field
            /// name, is what the server receives.
            /// </summary>
            [DataMember(Name = "ClearText")] public bool NotClearText = false;
            [DataMember(Name = "TypeDevice")] public string TypeDevice = "";
            [DataMember(Name = "IdTypeDevice")] public string IdTypeDevice = "";
        }

        /// <summary>
        /// Base reply. DataContractJsonSerializer runs no constructor or field initializer for the
        /// [DataContract] types it creates, so a member missing from the reply comes back as null,
        /// 0 or false, not the initial value written here.
        /// </summary>
        [DataContract]
        public class RezultCommand
        {
            /// <summary>
            /// An enum, which this serializer reads as a number; see ExecuteStatus for the order.
            /// </summary>
            [DataMember(Name = "Status")] public ExecuteStatus Status;
            [DataMember(Name = "Command")] public string Command = "";
            [DataMember(Name = "NumDevice", EmitDefaultValue = false)][DefaultValue(0)] public int NumDevice;
            /// <summary>
            /// Every caller counts exactly "" as success; HttpRequest also puts the exception text
            /// here when the request itself fails.
            /// </summary>
            [DataMember(Name = "Error")] public string Error = "";
            /// <summary>
            /// Not a DataMember, so it is never read from or written to JSON.
            /// </summary>
            public bool CommandEnd = false;
            [DataMember(Name = "IdCommand")] public string IdCommand = "";
            [DataMember(Name = "UnitName", EmitDefaultValue = false)][DefaultValue("")] public string UnitName = "";
        }

        /// <summary>
        /// Reply for fiscal commands; HttpRequest polls for it through RezultCommandGetRezultKkm.
        /// </summary>
        [DataContract]
        public class RezultCommandKKm : RezultCommand
        {
            [DataMember(Name = "CheckNumber", EmitDefaultValue = false)][DefaultValue(0)] public long CheckNumber = 0;
            [DataMember(Name = "SessionNumber", EmitDefaultValue = false)][DefaultValue(0)] public int SessionNumber = 0;
            [DataMember(Name = "SessionCheckNumber", EmitDefaultValue = false)][DefaultValue(0)] public int SessionCheckNumber = 0;
            /// <summary>
            /// Present in GetDataKKT replies, and read after a success by GetDataKKT, the shift and
            /// report methods and GetCurrentStatus.
            /// </summary>
            [DataMember(Name = "Info", EmitDefaultValue = false)][DefaultValue(null)] public DataCommand.TypeRegKkmOfd Info = null;
            [DataMember(Name = "RezultProcessing", EmitDefaultValue = false)][DefaultValue(null)] public RezultCommandProcessing RezultProcessing = null;
            /// <summary>
            /// LineLength is read by GetLineLength, and URL and QRCode by the check methods to get
            /// the fiscal sign and the address.
            /// </summary>
            [DataMember(Name = "LineLength", EmitDefaultValue = false)][DefaultValue(-1)] public int LineLength = -1;
            [DataMember(Name = "URL", EmitDefaultValue = false)][DefaultValue("")] public String URL = "";
            [DataMember(Name = "QRCode", EmitDefaultValue = false)][DefaultValue("")] public String QRCode = "";
        }

        [DataContract]
        public class RezultCommandCheck : RezultCommand
        {
            [DataContract]
            public class Register
            {
                [DataMember(Name = "Name")] public string Name = "";
                [DataMember(Name = "Quantity")] public decimal Quantity;
                [DataMember(Name = "Amount")] public decimal Amount;
                [DataMember(Name = "Tax")] public decimal Tax;
            }

            [DataContract]
            public class RegisterCheck
            {
                [DataMember(Name = "FiscalNumber")] public string FiscalNumber = "";
                [DataMember(Name = "FiscalDate")] public DateTime FiscalDate;
                [DataMember(Name = "CheckType")] public string CheckType;
                [DataMember(Name = "FiscalSign")] public string FiscalSign;
                [DataMember(Name = "CashierName")] public string CashierName = "";
                [DataMember(Name = "CashierVATIN")] public string CashierVATIN = "";
                [DataMember(Name = "TaxVariant")] public string TaxVariant = "";
                [DataMember(Name = "ClientAddress")] public string ClientAddress = "";

                [DataMember(Name = "Register")] public Register[] Register = null;

                [DataMember(Name = "Cash")] public decimal Cash;
                [DataMember(Name = "ElectronicPayment")] public decimal ElectronicPayment;
                [DataMember(Name = "AdvancePayment")] public decimal AdvancePayment;
                [DataMember(Name = "Credit")] public decimal Credit;
                [DataMember(Name = "CashProvision")] public decimal CashProvision;
                [DataMember(Name = "AllSumm")] public decimal AllSumm;
            }


            [DataMember(Name = "Slip", EmitDefaultValue = false)][DefaultValue(null)] public string Slip = null;
            [DataMember(Name = "RegisterCheck", EmitDefaultValue = false)][DefaultValue(null)] public RegisterCheck Check = null;
            [DataMember(Name = "URL", EmitDefaultValue = false)][DefaultValue("")] public String URL = "";
            [DataMember(Name = "QRCode", EmitDefaultValue = false)][DefaultValue("")] public String QRCode = "";
        }


        /// <summary>
        /// Reply to the scanner and card-reader polls. When a reply carries no Event, it stays null
        /// and RunScanBarCode calls nothing.
        /// </summary>
        [DataContract]
        public class RezultCommandBarCode : RezultCommand
        {
            [DataContract]
            public class UnitEvent
            {
                [DataMember(Name = "Source")] public string Source = "";
                [DataMember(Name = "Message")] public string Message = "";
                [DataMember(Name = "Data")] public string Data = "";
            }
            [DataMember(Name = "Event")] public UnitEvent Event = null;
        }

        /// <summary>
        /// Reply for the table commands; DownloadTable hands its XML text to the host.
        /// </summary>
        public class RezultCommandTSD : RezultCommand
        {
            [DataContract]
            public class GoodsRecord
            {
                [DataMember(Name = "BarCode")] public string BarCode = "";
                [DataMember(Name = "Quantity")] public string Quantity = "";
            }

            [DataMember(Name = "IsXML")] public bool IsXML = false;
            [DataMember(Name = "XML")] public string XML = "";
            [DataMember(Name = "GoodsTable")] public GoodsRecord[] GoodsTable = null;
        }

        /// <summary>
        /// GetWeight converts Weight to double for the host.
        /// </summary>
        public class RezultCommandLibra : RezultCommand
        {
            [DataMember(Name = "Weight")] public decimal Weight;
        }

        /// <summary>
        /// One reply type shared by all card commands, whose fields are copied back into the host's
        /// parameters.
        /// </summary>
        public class RezultCommandProcessing : RezultCommand
        {
            [DataMember(Name = "PrintSlipOnTerminal")] public bool PrintSlipOnTerminal;
            [DataMember(Name = "Amount")] public decimal Amount;
            [DataMember(Name = "CardNumber")] public string CardNumber = "";
            [DataMember(Name = "ReceiptNumber")] public string ReceiptNumber = "";
            [DataMember(Name = "RRNCode")] public string RRNCode = "";
            [DataMember(Name = "AuthorizationCode")] public string AuthorizationCode = "";
            [DataMember(Name = "Slip")] public string Slip = "";
        }

        /// <summary>
        /// DeviceColumns and DeviceRows are read by GetOutputOptions.
        /// </summary>
        public class RezultCommandDilplay : RezultCommand
        {
            [DataMember(Name = "DeviceColumns")] public int DeviceColumns;
            [DataMember(Name = "DeviceRows")] public int DeviceRows;
        }

        /// <summary>
        /// The serializer reads this enum as a number, so member order sets the values: Ok 0, Run
        /// 1, Error 2, NotFound 3, NotRun 4, AlreadyDone 5, ErrorInEGAIS 6. HttpRequest treats Run
        /// and NotRun as unfinished, so reordering the members changes what it waits for.
        /// </summary>
        public enum ExecuteStatus { Ok, Run, Error, NotFound, NotRun, AlreadyDone, ErrorInEGAIS }


        /// <summary>
        /// Base for the GetRezult wrappers. Each subclass types its Rezult member to one reply
        /// family, so the inner result deserializes as that family.
        /// </summary>
        public class RezultCommandGetRezult : RezultCommand
        {

        }

        /// <summary>
        /// The wrapper used when the original template was a plain RezultCommand.
        /// </summary>
        public class RezultCommandGetRezultOll : RezultCommandGetRezult
        {
            [DataMember(Name = "Rezult")] public RezultCommand Rezult = null;
        }

        public class RezultCommandGetRezultKkm : RezultCommandGetRezult
        {
            [DataMember(Name = "Rezult")] public RezultCommandKKm Rezult = null;
        }

        public class RezultCommandGetRezultBarCode : RezultCommandGetRezult
        {
            [DataMember(Name = "Rezult")] public RezultCommandBarCode Rezult = null;
        }

        public class RezultCommandGetRezultLibra : RezultCommandGetRezult
        {
            [DataMember(Name = "Rezult")] public RezultCommandLibra Rezult = null;
        }

        public class RezultCommandGetRezultProcessing : RezultCommandGetRezult
        {
            [DataMember(Name = "Rezult")] public RezultCommandProcessing Rezult = null;
        }

        public class RezultCommandGetRezultTSD : RezultCommandGetRezult
        {
            [DataMember(Name = "Rezult")] public RezultCommandTSD Rezult = null;
        }
    }
}
