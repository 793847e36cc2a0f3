// Stand-in for the Unit-server: the server that drives the real retail devices can't be had here.
// It answers the driver's JSON commands (POST /Execute/sync/, Basic auth) from the state it keeps
// per NumDevice while it runs, and prints what the devices would print, show or do. It is written
// from the driver's own code: what each method sends and what it reads back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace BelmeVel.Stubs
{
    /// <summary>
    /// Answers the driver's JSON commands over HTTP on the loopback address: Start opens a
    /// Basic-auth listener whose accept loop hands each request to the thread pool, and Handle
    /// rejects wrong credentials with 401 and passes the parsed body to Execute. Execute keeps one
    /// Device per NumDevice, made on first use, and changes it under a single lock, except
    /// GetBarcode and GetCodeCard, which wait up to three seconds, unlocked, for a line queued by
    /// Scan. Card-terminal commands answer Status 1 and park their outcome under IdCommand until
    /// one GetRezult takes it. An exception in a command becomes Status 2 with its message.
    /// </summary>
    public class UnitServer
    {
        public int Port = 5893;
        public string User = "User";
        public string Password = "";
        public decimal Weight = 0;
        public TextWriter Out = Console.Out;

        HttpListener Listener;
        readonly object Lock = new object();
        readonly Dictionary<int, Device> Devices = new Dictionary<int, Device>();
        // Итоги команд эквайринга, ожидающие GetRezult, по IdCommand
        readonly Dictionary<string, Dictionary<string, object>> Pending = new Dictionary<string, Dictionary<string, object>>();
        readonly BlockingCollection<string> Scans = new BlockingCollection<string>();
        readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        // Строковые члены Info, которые драйвер читает: в ответе они всегда есть
        static readonly string[] InfoStrings = { "RegNumber", "KktNumber", "FnNumber", "FFDVersionFN", "FFDVersionKKT",
            "NameOrganization", "InnOrganization", "AddressSettle", "PlaceSettle", "TaxVariant", "SignOfAgent",
            "NameOFD", "InnOfd", "SenderEmail", "UrlOfd" };

        static readonly Dictionary<int, string> CheckTypes = new Dictionary<int, string> {
            { 0, "ПРИХОД" }, { 1, "ВОЗВРАТ ПРИХОДА" }, { 10, "РАСХОД" }, { 11, "ВОЗВРАТ РАСХОДА" },
            { 2, "КОРРЕКЦИЯ ПРИХОДА" }, { 3, "КОРРЕКЦИЯ ВОЗВРАТА ПРИХОДА" }, { 12, "КОРРЕКЦИЯ РАСХОДА" }, { 13, "КОРРЕКЦИЯ ВОЗВРАТА РАСХОДА" } };

        static readonly Dictionary<string, string> Payments = new Dictionary<string, string> {
            { "Cash", "НАЛИЧНЫМИ" }, { "ElectronicPayment", "ЭЛЕКТРОННЫМИ" }, { "AdvancePayment", "ПРЕДОПЛАТА" }, { "Credit", "ПОСТОПЛАТА" },
            { "CashProvision", "ВСТРЕЧНОЕ ПРЕДОСТАВЛЕНИЕ" }, { "CashLessType1", "БЕЗНАЛИЧНЫМИ 1" }, { "CashLessType2", "БЕЗНАЛИЧНЫМИ 2" }, { "CashLessType3", "БЕЗНАЛИЧНЫМИ 3" } };

        // Операции эквайринга: название на слипе, знак в итогах дня и операция, на которую ссылается
        static readonly Dictionary<string, Tuple<string, int, string>> CardOperations = new Dictionary<string, Tuple<string, int, string>> {
            { "PayByPaymentCard", Tuple.Create("ОПЛАТА", 1, "") },
            { "ReturnPaymentByPaymentCard", Tuple.Create("ВОЗВРАТ", -1, "PayByPaymentCard") },
            { "CancelPaymentByPaymentCard", Tuple.Create("ОТМЕНА", -1, "PayByPaymentCard") },
            { "AuthorisationByPaymentCard", Tuple.Create("ПРЕАВТОРИЗАЦИЯ", 0, "") },
            { "AuthConfirmationByPaymentCard", Tuple.Create("ЗАВЕРШЕНИЕ ПРЕАВТОРИЗАЦИИ", 1, "AuthorisationByPaymentCard") },
            { "CancelAuthorisationByPaymentCard", Tuple.Create("ОТМЕНА ПРЕАВТОРИЗАЦИИ", 0, "AuthorisationByPaymentCard") } };

        class Device
        {
            public int Num;
            // ККТ
            public Dictionary<string, object> Reg = new Dictionary<string, object>();
            public bool Fiscal;
            public string FnNumber;
            public DateTime RegDate = DateTime.Now;
            public int DocNumber, Session, ShiftChecks, FnCount = 1;
            public bool ShiftOpen;
            public DateTime ShiftStart;
            public decimal Balance;
            public Dictionary<string, decimal> Totals = new Dictionary<string, decimal>();
            // ТСД, весы с печатью этикеток, весы
            public string Table = "", Goods = "";
            public decimal Tare;
            // Эквайринговый терминал
            public int Receipt;
            public List<CardOperation> Operations = new List<CardOperation>();
            public string Slip = "";
        }

        class CardOperation
        {
            public string Command, RRNCode;
            public decimal Amount, Used;
            public CardOperation Base;
        }

        public static void Main(string[] args)
        {
            var Server = new UnitServer();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") Server.Port = int.Parse(args[i + 1]);
                else if (args[i] == "--user") Server.User = args[i + 1];
                else if (args[i] == "--password") Server.Password = args[i + 1];
                else if (args[i] == "--weight") Server.Weight = decimal.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            Server.Start();
            Console.WriteLine("Unit-server (заглушка) слушает http://127.0.0.1:" + Server.Port + "/; строка, введенная здесь, - одно сканирование");
            string Line;
            while ((Line = Console.ReadLine()) != null) Server.Scan(Line);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Listener = new HttpListener();
            Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            Listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Close();
        }

        public void Scan(string Code)
        {
            Scans.Add(Code);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext Context;
                try { Context = Listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(Context));
            }
        }

        void Handle(HttpListenerContext Context)
        {
            // Суммы печатаются с точкой, какой бы ни была культура
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var Identity = Context.User == null ? null : Context.User.Identity as HttpListenerBasicIdentity;
            if (Identity == null || Identity.Name != User || Identity.Password != Password)
            {
                Context.Response.StatusCode = 401;
                Context.Response.Close();
                return;
            }
            string Body;
            using (var Reader = new StreamReader(Context.Request.InputStream, Encoding.UTF8)) Body = Reader.ReadToEnd();
            var Reply = Execute((Dictionary<string, object>)Json.DeserializeObject(Body));
            var Bytes = Encoding.UTF8.GetBytes(Json.Serialize(Reply));
            Context.Response.ContentType = "application/json; charset=UTF-8";
            Context.Response.ContentLength64 = Bytes.Length;
            Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
            Context.Response.Close();
        }

        Dictionary<string, object> Execute(Dictionary<string, object> C)
        {
            var Command = Str(C, "Command");
            var R = new Dictionary<string, object> { { "Status", 0 }, { "Command", Command }, { "IdCommand", Str(C, "IdCommand") }, { "Error", "" } };
            try
            {
                var Num = Math.Max(1, (int)Dec(C, "NumDevice"));
                // Сканер ждет следующего сканирования вне блокировки
                if (Command == "GetBarcode" || Command == "GetCodeCard")
                {
                    string Code;
                    if (Scans.TryTake(out Code, 3000))
                        R["Event"] = new Dictionary<string, object> { { "Source", "Устройство " + Num }, { "Message", Command == "GetBarcode" ? "Штрихкод" : "ДанныеКарты" }, { "Data", Code } };
                    return R;
                }
                lock (Lock)
                {
                    Device D;
                    if (!Devices.TryGetValue(Num, out D)) Devices[Num] = D = new Device { Num = Num, FnNumber = FnNumber(Num, 1) };
                    switch (Command)
                    {
                        case "GetRezult":
                            Dictionary<string, object> Outcome;
                            if (!Pending.TryGetValue(Str(C, "IdCommand"), out Outcome)) return Fail(R, 3, "Команда не найдена: " + Str(C, "IdCommand"));
                            Pending.Remove(Str(C, "IdCommand"));
                            R["Rezult"] = Outcome;
                            break;
                        case "KkmRegOfd": RegKkmOfd(D, Obj(C, "RegKkmOfd"), R); break;
                        case "GetDataKKT": DataKKT(D, R); break;
                        case "OpenShift":
                            NeedFiscal(D);
                            if (D.ShiftOpen) throw new Exception("Смена уже открыта");
                            D.ShiftOpen = true;
                            D.ShiftStart = DateTime.Now;
                            D.Session += 1;
                            D.ShiftChecks = 0;
                            D.Totals.Clear();
                            D.DocNumber += 1;
                            Print(D, "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", "Кассир: " + Str(C, "CashierName"), "СМЕНА " + D.Session + "  ФД " + D.DocNumber + "  ФН " + D.FnNumber);
                            R["SessionNumber"] = D.Session;
                            R["CheckNumber"] = D.DocNumber;
                            break;
                        case "CloseShift":
                        case "ZReport":
                            NeedShift(D);
                            D.ShiftOpen = false;
                            D.DocNumber += 1;
                            PrintTotals(D, "ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", "ФД " + D.DocNumber + "  ФН " + D.FnNumber);
                            R["SessionNumber"] = D.Session;
                            R["CheckNumber"] = D.DocNumber;
                            break;
                        case "XReport": PrintTotals(D, "ОТЧЕТ БЕЗ ГАШЕНИЯ"); break;
                        case "OfdReport":
                            Print(D, "ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", "Неотправленных документов: " + D.DocNumber, "Первый неотправленный: " + Date(D.RegDate));
                            break;
                        case "DepositingCash":
                        case "PaymentCash":
                            NeedShift(D);
                            var Amount = Dec(C, "Amount");
                            var Deposit = Command == "DepositingCash";
                            if (!Deposit && Amount > D.Balance) throw new Exception("Недостаточно наличных в кассе: " + D.Balance);
                            D.Balance += Deposit ? Amount : -Amount;
                            Add(D, Deposit ? "ВНЕСЕНО" : "ВЫПЛАЧЕНО", Amount);
                            Print(D, (Deposit ? "ВНЕСЕНИЕ: " : "ВЫПЛАТА: ") + Amount, "Наличных в кассе: " + D.Balance);
                            break;
                        case "RegisterCheck":
                        case "PrintDocument": RegisterCheck(D, C, R); break;
                        case "OpenCashDrawer":
                        case "PrintOpenCashDrawer": Print(D, "Денежный ящик открыт"); break;
                        case "GetLineLength":
                        case "PrintLineLength": R["LineLength"] = 48; break;
                        case "InitializePrinter": Print(D, "Принтер этикеток инициализирован"); break;
                        case "PrintLabels": Print(D, "ПЕЧАТЬ ЭТИКЕТОК (" + Str(C, "PackageStatus") + ")", Str(C, "XML")); break;
                        case "StringOutputOnCustomerDisplay": Print(D, "Дисплей: " + Str(C, "Strings")); break;
                        case "ClearCustomerDisplay": Print(D, "Дисплей очищен"); break;
                        case "GetOutputOptions":
                            R["DeviceColumns"] = 20;
                            R["DeviceRows"] = 2;
                            break;
                        case "UploadTable":
                            D.Table = Str(C, "XML");
                            Print(D, "ТСД: получено строк таблицы: " + Rows(D.Table));
                            break;
                        case "DownloadTable":
                            R["IsXML"] = true;
                            R["XML"] = D.Table;
                            break;
                        case "ClearTable":
                            D.Table = "";
                            Print(D, "ТСД: таблица очищена");
                            break;
                        case "PayByPaymentCard":
                        case "ReturnPaymentByPaymentCard":
                        case "CancelPaymentByPaymentCard":
                        case "AuthorisationByPaymentCard":
                        case "AuthConfirmationByPaymentCard":
                        case "CancelAuthorisationByPaymentCard":
                        case "EmergencyReversal":
                        case "Settlement":
                            // Терминал ждет покупателя: итог придет на GetRezult
                            var Result = new Dictionary<string, object>(R);
                            try { PaymentCard(D, C, Result); }
                            catch (Exception E) { Fail(Result, 2, E.Message); }
                            Pending[Str(C, "IdCommand")] = Result;
                            R["Status"] = 1;
                            break;
                        case "PrintSlipOnTerminal":
                            if (D.Slip == "") throw new Exception("Нет квитанции для печати");
                            Print(D, D.Slip);
                            Processing(R, "", "", "", "", D.Slip);
                            break;
                        case "Calibrate":
                            D.Tare = Dec(C, "TareWeight");
                            Print(D, "Весы: вес тары " + D.Tare);
                            break;
                        case "GetWeight": R["Weight"] = Weight - D.Tare; break;
                        case "UploadGoods":
                            D.Goods = Str(C, "XML");
                            Print(D, "Весы с печатью этикеток: получено товаров: " + Rows(D.Goods));
                            break;
                        case "ClearGoods":
                            D.Goods = "";
                            Print(D, "Весы с печатью этикеток: товары очищены");
                            break;
                        default: throw new Exception("Неизвестная команда: \"" + Command + "\"");
                    }
                }
            }
            catch (Exception E)
            {
                Fail(R, 2, E.Message);
            }
            return R;
        }

        static Dictionary<string, object> Fail(Dictionary<string, object> R, int Status, string Error)
        {
            R["Status"] = Status;
            R["Error"] = Error;
            return R;
        }

        #region ККТ

        void RegKkmOfd(Device D, Dictionary<string, object> Reg, Dictionary<string, object> R)
        {
            var Operation = Reg == null ? "" : Str(Reg, "Command");
            if (D.ShiftOpen) throw new Exception("Смена открыта: операция с ФН невозможна");
            string Title;
            switch (Operation)
            {
                case "Open":
                    if (D.Fiscal) throw new Exception("ККТ уже зарегистрирована");
                    Title = "ОТЧЕТ О РЕГИСТРАЦИИ";
                    D.RegDate = DateTime.Now;
                    D.DocNumber = 0;
                    break;
                case "ChangeFN":
                    NeedFiscal(D);
                    Title = "ОТЧЕТ ОБ ИЗМЕНЕНИИ ПАРАМЕТРОВ РЕГИСТРАЦИИ: ЗАМЕНА ФН";
                    D.FnNumber = FnNumber(D.Num, ++D.FnCount);
                    D.RegDate = DateTime.Now;
                    D.DocNumber = 0;
                    break;
                case "ChangeOFD":
                case "ChangeOrganization":
                case "ChangeKkm":
                    NeedFiscal(D);
                    Title = "ОТЧЕТ ОБ ИЗМЕНЕНИИ ПАРАМЕТРОВ РЕГИСТРАЦИИ: " + Operation;
                    break;
                case "Close":
                    NeedFiscal(D);
                    Title = "ОТЧЕТ О ЗАКРЫТИИ ФН";
                    break;
                default: throw new Exception("Не задана операция с ФН");
            }
            if (Operation != "Close")
            {
                D.Reg = new Dictionary<string, object>(Reg);
                D.Reg.Remove("Command");
            }
            D.Fiscal = Operation != "Close";
            D.DocNumber += 1;
            Print(D, Title, Str(D.Reg, "NameOrganization") + "  ИНН " + Str(D.Reg, "InnOrganization"),
                "РН ККТ " + Str(D.Reg, "RegNumber") + "  ФН " + D.FnNumber + "  ФД " + D.DocNumber);
            R["CheckNumber"] = D.DocNumber;
            R["SessionNumber"] = D.Session;
        }

        void DataKKT(Device D, Dictionary<string, object> R)
        {
            var Info = InfoStrings.ToDictionary(Name => Name, Name => (object)"");
            foreach (var Item in D.Reg) Info[Item.Key] = Item.Value;
            Info["KktNumber"] = "0001" + D.Num.ToString("D6");
            Info["FnNumber"] = D.FnNumber;
            Info["FN_IsFiscal"] = D.Fiscal;
            Info["FN_MemOverflowl"] = false;
            Info["FN_DateStart"] = Date(D.RegDate);
            Info["FN_DateEnd"] = Date(D.RegDate.AddMonths(13));
            Info["DateTimeKKT"] = Date(DateTime.Now);
            Info["SessionState"] = !D.ShiftOpen ? 1 : DateTime.Now - D.ShiftStart > TimeSpan.FromHours(24) ? 3 : 2;
            // Своего ОФД у заглушки нет: все документы с регистрации не отправлены
            Info["OFD_NumErrorDoc"] = D.DocNumber;
            Info["OFD_DateErrorDoc"] = Date(D.RegDate);
            Info["BalanceCash"] = D.Balance;
            R["Info"] = Info;
            R["CheckNumber"] = D.DocNumber;
            R["SessionNumber"] = D.Session;
        }

        void RegisterCheck(Device D, Dictionary<string, object> C, Dictionary<string, object> R)
        {
            var Lines = new List<string>();
            decimal Total = 0;
            foreach (Dictionary<string, object> Line in Arr(C, "CheckStrings"))
            {
                var Text = Obj(Line, "PrintText");
                var BarCode = Obj(Line, "BarCode");
                var Register = Obj(Line, "Register");
                if (Text != null) Lines.Add(Str(Text, "Text"));
                if (BarCode != null) Lines.Add("Штрихкод " + Str(BarCode, "BarcodeType") + ": " + Str(BarCode, "Barcode"));
                if (Register != null)
                {
                    var Purveyor = Obj(Register, "PurveyorData");
                    Lines.Add(Str(Register, "Name") + ", " + Dec(Register, "Quantity") + " × " + Dec(Register, "Price") + " = " + Dec(Register, "Amount")
                        + ", НДС " + Dec(Register, "Tax") + (Str(Register, "AgentSign") != "" ? ", агент " + Str(Register, "AgentSign") : "")
                        + (Purveyor != null ? ", поставщик " + Str(Purveyor, "PurveyorName") : ""));
                    Total += Dec(Register, "Amount");
                }
            }
            R["CheckNumber"] = D.DocNumber;
            R["SessionNumber"] = D.Session;
            if (!Bool(C, "IsFiscalCheck"))
            {
                Print(D, Lines.ToArray());
                return;
            }
            NeedFiscal(D);
            NeedShift(D);
            var Type = (int)Dec(C, "TypeCheck");
            string TypeName;
            if (!CheckTypes.TryGetValue(Type, out TypeName)) throw new Exception("Неизвестный тип чека: " + Type);
            if (Type % 10 == 2 || Type % 10 == 3) Total = Dec(C, "Amount");
            var Paid = Payments.Keys.Sum(Name => Dec(C, Name));
            if (Paid < Total) throw new Exception("Сумма оплаты " + Paid + " меньше суммы чека " + Total);
            var Change = Paid - Total;
            // Приход, возврат расхода и их коррекции вносят наличные, остальные выдают
            var Sign = Type == 0 || Type == 11 || Type == 2 || Type == 13 ? 1 : -1;
            D.Balance += Sign * (Dec(C, "Cash") - Change);
            D.DocNumber += 1;
            D.ShiftChecks += 1;
            Add(D, TypeName, Total);

            var Now = DateTime.Now;
            var Query = "t=" + Now.ToString("yyyyMMddTHHmm") + "&s=" + Total.ToString("0.00", CultureInfo.InvariantCulture) + "&fn=" + D.FnNumber + "&i=" + D.DocNumber;
            var FiscalSign = Hash(Query + "&n=" + TypeName);
            Query += "&fp=" + FiscalSign + "&n=" + ((Type % 10 == 0 || Type % 10 == 2 ? 1 : 2) + (Type >= 10 ? 2 : 0));
            R["CheckNumber"] = D.DocNumber;
            R["SessionCheckNumber"] = D.ShiftChecks;
            R["QRCode"] = Query;
            R["URL"] = "https://" + Str(D.Reg, "UrlOfd") + "/?" + Query;
            Lines.Insert(0, "КАССОВЫЙ ЧЕК: " + TypeName);
            // Электронный чек не печатается, а уходит покупателю
            if (Bool(C, "NotPrint")) Lines.Insert(0, "ЧЕК В ЭЛЕКТРОННОМ ВИДЕ, отправлен на " + Str(C, "ClientAddress"));
            Lines.Insert(0, Str(D.Reg, "NameOrganization") + "  ИНН " + Str(D.Reg, "InnOrganization"));
            Lines.Add("ИТОГ: " + Total);
            foreach (var Name in Payments.Keys.Where(Name => Dec(C, Name) != 0)) Lines.Add(Payments[Name] + ": " + Dec(C, Name));
            if (Change != 0) Lines.Add("СДАЧА: " + Change);
            Lines.Add("СМЕНА " + D.Session + "  ЧЕК " + D.ShiftChecks + "  ФД " + D.DocNumber + "  ФН " + D.FnNumber + "  ФП " + FiscalSign);
            Lines.Add("QR: " + Query);
            Print(D, Lines.ToArray());
        }

        void PrintTotals(Device D, string Title, params string[] Footer)
        {
            var Lines = new List<string> { Title, "СМЕНА " + D.Session, "Чеков за смену: " + D.ShiftChecks };
            Lines.AddRange(D.Totals.Select(Item => Item.Key + ": " + Item.Value));
            Lines.Add("Наличных в кассе: " + D.Balance);
            Lines.AddRange(Footer);
            Print(D, Lines.ToArray());
        }

        static void Add(Device D, string Name, decimal Amount)
        {
            decimal Sum;
            D.Totals.TryGetValue(Name, out Sum);
            D.Totals[Name] = Sum + Amount;
        }

        static void NeedFiscal(Device D)
        {
            if (!D.Fiscal) throw new Exception("ККТ не в фискальном режиме");
        }

        static void NeedShift(Device D)
        {
            if (!D.ShiftOpen) throw new Exception("Смена не открыта");
        }

        static string FnNumber(int Num, int Count)
        {
            return "99990789" + Num.ToString("D4") + Count.ToString("D4");
        }

        #endregion

        #region Эквайринг

        void PaymentCard(Device D, Dictionary<string, object> C, Dictionary<string, object> R)
        {
            var Command = Str(C, "Command");
            if (Command == "Settlement")
            {
                D.Slip = "ИТОГИ ДНЯ\nОпераций: " + D.Operations.Count + "\nСумма: " + D.Operations.Sum(Item => CardOperations[Item.Command].Item2 * Item.Amount);
                D.Operations.Clear();
                Print(D, D.Slip);
                Processing(R, "", "", "", "", D.Slip);
                return;
            }
            if (Command == "EmergencyReversal")
            {
                if (D.Operations.Count == 0) throw new Exception("Нет операции для отмены");
                var Last = D.Operations[D.Operations.Count - 1];
                D.Operations.Remove(Last);
                if (Last.Base != null) Last.Base.Used -= Last.Amount;
                D.Slip = "АВАРИЙНАЯ ОТМЕНА\n" + CardOperations[Last.Command].Item1 + " RRN " + Last.RRNCode + "\nСумма: " + Last.Amount;
                Print(D, D.Slip);
                Processing(R, "", "", Last.RRNCode, "", D.Slip);
                return;
            }
            var Kind = CardOperations[Command];
            var Operation = new CardOperation { Command = Command, Amount = Dec(C, "Amount") };
            if (Operation.Amount <= 0) throw new Exception("Сумма операции должна быть больше 0");
            if (Kind.Item3 != "")
            {
                Operation.Base = D.Operations.LastOrDefault(Item => Item.Command == Kind.Item3 && Item.RRNCode == Str(C, "RRNCode"));
                if (Operation.Base == null) throw new Exception("Не найдена операция с RRN " + Str(C, "RRNCode"));
                if (Operation.Amount > Operation.Base.Amount - Operation.Base.Used) throw new Exception("Сумма больше остатка операции: " + (Operation.Base.Amount - Operation.Base.Used));
                Operation.Base.Used += Operation.Amount;
            }
            D.Receipt += 1;
            Operation.RRNCode = DateTime.Now.ToString("yyMMdd") + D.Num.ToString("D2") + D.Receipt.ToString("D4");
            var Card = Str(C, "CardNumber") != "" ? Str(C, "CardNumber") : "2200000000001234";
            if (Card.Length >= 10) Card = Card.Substring(0, 6) + new string('*', Card.Length - 10) + Card.Substring(Card.Length - 4);
            var AuthorizationCode = (uint.Parse(Hash(Operation.RRNCode + Operation.Amount)) % 1000000).ToString("D6");
            D.Operations.Add(Operation);
            D.Slip = Kind.Item1 + "\nКарта: " + Card + "\nСумма: " + Operation.Amount + "\nЧек: " + D.Receipt + "  RRN: " + Operation.RRNCode
                + "\nКод авторизации: " + AuthorizationCode + "\nОДОБРЕНО";
            Print(D, D.Slip);
            Processing(R, Card, D.Receipt.ToString(), Operation.RRNCode, AuthorizationCode, D.Slip);
            R["Amount"] = Operation.Amount;
        }

        static void Processing(Dictionary<string, object> R, string CardNumber, string ReceiptNumber, string RRNCode, string AuthorizationCode, string Slip)
        {
            R["CardNumber"] = CardNumber;
            R["ReceiptNumber"] = ReceiptNumber;
            R["RRNCode"] = RRNCode;
            R["AuthorizationCode"] = AuthorizationCode;
            R["Slip"] = Slip;
        }

        #endregion

        void Print(Device D, params string[] Lines)
        {
            lock (Out)
            {
                Out.WriteLine("----- устройство " + D.Num + " -----");
                foreach (var Line in Lines) Out.WriteLine(Line);
                Out.Flush();
            }
        }

        // Число строк таблицы: элементы под корнем XML
        static int Rows(string Xml)
        {
            var Document = new XmlDocument { XmlResolver = null };
            Document.LoadXml(Xml);
            return Document.DocumentElement.ChildNodes.OfType<XmlElement>().Count();
        }

        static string Hash(string Data)
        {
            using (var Sha = SHA256.Create())
                return BitConverter.ToUInt32(Sha.ComputeHash(Encoding.UTF8.GetBytes(Data)), 0).ToString();
        }

        static string Date(DateTime Value)
        {
            return Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        static string Str(Dictionary<string, object> C, string Name)
        {
            object Value;
            return C.TryGetValue(Name, out Value) && Value != null ? Convert.ToString(Value, CultureInfo.InvariantCulture) : "";
        }

        static decimal Dec(Dictionary<string, object> C, string Name)
        {
            object Value;
            return C.TryGetValue(Name, out Value) && Value != null ? Convert.ToDecimal(Value, CultureInfo.InvariantCulture) : 0;
        }

        static bool Bool(Dictionary<string, object> C, string Name)
        {
            object Value;
            return C.TryGetValue(Name, out Value) && Value is bool && (bool)Value;
        }

        static Dictionary<string, object> Obj(Dictionary<string, object> C, string Name)
        {
            object Value;
            return C.TryGetValue(Name, out Value) ? Value as Dictionary<string, object> : null;
        }

        static object[] Arr(Dictionary<string, object> C, string Name)
        {
            object Value;
            return C.TryGetValue(Name, out Value) && Value is object[] ? (object[])Value : new object[0];
        }
    }
}
