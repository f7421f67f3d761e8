// Stand-in for the 146i dynamic gas calibrator, which is not here: a loopback TCP listener that
// answers the C-Link commands of the CLink146i module after its own address byte (0x80 + id) and
// reports what follows from what was set. It is not the device and knows only these commands.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelteTor.Stubs
{
    public class Device146i
    {
        // Concentration in ppm of the cylinder that the gas flow is taken from.
        const double CylinderConc = 100;
        // The unit that "gas conc" reports in: ppm, or ppb.
        public string Unit = "ppm";
        TcpListener _listener;
        byte _id;
        int _gas = 0;
        int _level = 0;
        Dictionary<string, double> _conc = new Dictionary<string, double>();
        Dictionary<string, double> _flow = new Dictionary<string, double>();

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public Device146i(int port, byte id)
        {
            _id = id;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder cmd = new StringBuilder();
                    bool mine = false;
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b >= 0x80)
                        {
                            mine = b == 0x80 + _id;
                            cmd.Clear();
                        }
                        else if (b != '\r') { cmd.Append((char)b); }
                        else if (mine)
                        {
                            string reply = cmd + " " + Answer(cmd.ToString());
                            Console.WriteLine(reply);
                            byte[] data = Encoding.ASCII.GetBytes(reply + "\n");
                            stream.Write(data, 0, data.Length);
                            mine = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        string Answer(string cmd)
        {
            lock (this)
            {
                string[] t = cmd.Split(' ');
                string key = (char)('a' + _gas - 1) + _level.ToString();
                double conc = (_conc.ContainsKey(key) ? _conc[key] : 0) / 1000;
                double flow = _flow.ContainsKey(key) ? _flow[key] : 0;
                double gasFlow = flow * conc / CylinderConc;
                double shown = Unit == "ppb" ? conc * 1000 : conc;
                switch (cmd)
                {
                    case "program no": return "146i stand-in";
                    case "status": return "00 run " + (char)('A' + _gas - 1) + " span " + _level;
                    case "gas conc": return "act " + shown + " set " + shown + " " + Unit;
                    case "gflow": return "act " + gasFlow + " set " + gasFlow;
                    case "zflow": return "act " + (flow - gasFlow) + " set " + (flow - gasFlow);
                }
                if (t.Length == 4 && cmd.StartsWith("set gas index ") && int.TryParse(t[3], out int index))
                {
                    _gas = index;
                    return "ok";
                }
                bool span = t.Length > 4 && cmd.StartsWith("set gas ") && t[3] == "span" && "abcdef".Contains(t[2]) && t[2].Length == 1;
                if (span && t.Length == 5 && int.TryParse(t[4], out int level))
                {
                    _gas = t[2][0] - 'a' + 1;
                    _level = level;
                    return "ok";
                }
                if (span && t.Length == 7 && (t[4] == "conc" || t[4] == "flow") && double.TryParse(t[6], out double value))
                {
                    (t[4] == "conc" ? _conc : _flow)[t[2] + t[5]] = value;
                    return "ok";
                }
                return "bad cmd";
            }
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9880;
            byte id = args.Length > 1 ? byte.Parse(args[1]) : (byte)51;
            Device146i device = new Device146i(port, id);
            Console.WriteLine("146i stand-in listening on 127.0.0.1:" + device.Port + ", id " + id);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
