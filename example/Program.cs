/*
 * Runs a CLink146i module from the command line against a host object of its own. The module gets
 * the host control and is started from the system and user settings files named in the first two
 * arguments. The program waits for the module to come online and prints what it reports. With six
 * or more arguments it also sends the two method values, waits and prints the status the module
 * read back. It then saves the user settings and disables the module.
 */
using System;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Example
{
    // The host's part: it hands the module its device control, starts it and uses its calls.
    public class SysCtrl : ISysCtrl
    {
        public SysStatus Status { get; } = new SysStatus { DeviceStat = DeviceState.State_Fetch };

        /// <summary>
        /// Only records the requested state and reports success, so the program can later print the
        /// state the module asked for.
        /// </summary>
        public bool SetDeviceState(DeviceState state)
        {
            Status.DeviceStat = state;
            return true;
        }
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            SysCtrl sysCtrl = new SysCtrl();
            CLink146i module = new CLink146i();
            module.SysCtrl = sysCtrl;
            module.StateChanged += m => Console.WriteLine("StateChanged: " + m.GetState());
            // The first two arguments must be present, since they are indexed before anything is
            // checked.
            if (!module.Init(args[0], args[1]))
            {
                Console.WriteLine("Init failed: " + args[0] + " " + args[1]);
                return 1;
            }
            module.Run();
            // Polls at most 100 times at 100 ms, about ten seconds, then carries on whether or not
            // the module is online.
            for (int i = 0; i < 100 && module.GetState() != ModuleState.ST_ONLINE; i++) { Thread.Sleep(100); }
            Console.WriteLine("Name: " + module.GetName());
            Console.WriteLine("Version: " + module.GetVersion());
            Console.WriteLine("State: " + module.GetState());
            foreach (MtdItem item in module.GetMtdItems()) { Console.WriteLine("Method: " + item.Name); }
            foreach (ErrorCfg cfg in module.GetErrorCfgs()) { Console.WriteLine("Error of module " + cfg.ModuleId); }
            // Arguments 2 and 3 are the two values for the gas and span method, and 4 and 5 the
            // two values for the flow and concentration method.
            if (args.Length >= 6)
            {
                Console.WriteLine("MtdParam: " + module.SetMtdValue(Value(module.SysCfg.MtdParam.Name, args[2], args[3])));
                Console.WriteLine("MtdCon: " + module.SetMtdValue(Value(module.SysCfg.MtdCon.Name, args[4], args[5])));
                // Waits for a whole poll cycle after the settings.
                Thread.Sleep(2000);
                CLink146i.CLink146iStatus status = module.Status;
                Console.WriteLine("Channel " + status.ChannelAct + ", span level " + status.SpanLevelAct + ", total flow "
                    + status.TotalFlowSet + ", concentration " + status.GasConSet);
                Console.WriteLine("Device state: " + sysCtrl.Status.DeviceStat);
            }
            Console.WriteLine("SaveUsrCfg: " + module.SaveUsrCfg());
            module.SetEnable(false);
            Console.WriteLine("State: " + module.GetState());
            return 0;
        }
        /// <summary>
        /// Builds a method value with exactly two parameters; double.Parse uses the current culture
        /// and throws on text that is not a number.
        /// </summary>
        static MtdValue Value(string name, string first, string second)
        {
            MtdValue value = new MtdValue { Name = name };
            value.Params.Add(new MtdParamValue { Value = double.Parse(first) });
            value.Params.Add(new MtdParamValue { Value = double.Parse(second) });
            return value;
        }
    }
}
