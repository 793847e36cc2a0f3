// The README's example: it does the part of the 1C:Enterprise host, which loads the driver and
// can't be had here. It sets the driver's parameters from its arguments (Name=Value), hands it a
// callback for external events, opens the device, then makes one call a line of standard input
// (Method<TAB>arg<TAB>arg…) and prints what comes back; at the end of its input it closes the device.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelmeVel.Example
{
    public static class Program
    {
        static Native.RunExternalEvent ExternalEvent = (Source, Message, Data) =>
            Console.WriteLine("ExternalEvent: " + Source + " | " + Message + " | " + Data);

        public static void Main(string[] args)
        {
            // Mono takes the console's encoding from the system locale, which may lack ru_RU.UTF-8.
            Console.InputEncoding = Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            var Driver = new Native();
            foreach (var Arg in args)
            {
                var Eq = Arg.IndexOf('=');
                Driver.SetParameter(Arg.Substring(0, Eq), Arg.Substring(Eq + 1));
            }
            Driver.SetFunExternalEvent(Marshal.GetFunctionPointerForDelegate(ExternalEvent).ToInt64());
            var DeviceID = (string)Driver.Open("")[1];

            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                var Parts = Line.Split('\t');
                if (Parts[0] == "") continue;
                // The method by its name or its local one, the overload by the number of arguments:
                // the fewest parameters that take them all; missing ones get their type's default.
                var Methods = typeof(Native).GetMethods()
                    .Where(M => M.Name == Parts[0] || M.Name == Driver.GetLocalName(Parts[0]))
                    .Select(M => new { Method = M, Parameters = M.GetParameters() })
                    .Select(M => new { M.Method, M.Parameters, Device = M.Parameters.Length > 0 && M.Parameters[0].Name == "DeviceID" ? 1 : 0 })
                    .Where(M => M.Parameters.Length - M.Device >= Parts.Length - 1)
                    .OrderBy(M => M.Parameters.Length).ToList();
                if (Methods.Count == 0)
                {
                    Console.WriteLine(Parts[0] + ": no such method");
                    continue;
                }
                var Call = Methods[0];
                var Values = new object[Call.Parameters.Length];
                for (int i = 0; i < Values.Length; i++)
                {
                    var Type = Call.Parameters[i].ParameterType;
                    if (Type.IsByRef) Type = Type.GetElementType();
                    var Index = i + 1 - Call.Device;
                    var Text = i < Call.Device ? DeviceID : Index < Parts.Length ? Parts[Index] : null;
                    Values[i] = Text == null ? (Type == typeof(string) ? "" : Activator.CreateInstance(Type)) : Convert.ChangeType(Text, Type, CultureInfo.InvariantCulture);
                }
                object Result;
                try
                {
                    Result = Call.Method.Invoke(Driver, Values);
                }
                catch (System.Reflection.TargetInvocationException E)
                {
                    Console.WriteLine(Parts[0] + ": exception: " + E.InnerException.Message);
                    continue;
                }
                var Results = Result as object[] ?? new[] { Result };
                Console.WriteLine(Parts[0] + ": " + string.Join(" | ", Results.Select(Value => Convert.ToString(Value, CultureInfo.InvariantCulture))));
                if (Results.Length > 0 && false.Equals(Results[0]))
                {
                    var Error = Driver.GetLastError("");
                    Console.WriteLine("GetLastError: " + Error[0] + " | " + Error[1]);
                }
            }
            Driver.Close(DeviceID);
        }
    }
}
