/*
 * Controls a remote gas mixing device over a text command link and keeps its requested and
 * reported values in one shared status object. Init loads the system and user XML configs, and Run
 * registers one reply parser per query and then connects. Each PeriodSend polls status,
 * concentration and both flows, and the matching do* parser fills in the status. SetMtdValue sets
 * the gas channel before the span level, and the concentration and flow setters reuse both, so
 * that order matters. Every command goes through CSendData, which locks the instance and sends an
 * address byte before the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public class CLink146i : ClientInterface, IModule
    {
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        /// <summary>
        /// Read from the system XML file in Init, where a null result makes Init fail. SetMtdValue
        /// accepts only the names of MtdParam and MtdCon, and GetMtdItems adds both to MtdList.
        /// </summary>
        public class CLink146iSysCfg
        {
            public UInt32 ModuleId;
            public string ComId; //通讯通道
            public string Name;
            public List<ClientCmd> CmdList = new List<ClientCmd>();
            public List<ClientCmd> InitCmds = new List<ClientCmd>();
            public List<ClientCmd> PeriodCmds = new List<ClientCmd>();
            public MtdItem MtdParam;
            public MtdItem MtdCon;
            public List<MtdItem> MtdList = new List<MtdItem>();
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        }
        /// <summary>
        /// Read from the user XML file and replaced by these defaults when it can't be read.
        /// SaveUsrCfg writes it back to the same file. GasCalibs holds channel numbers in the same
        /// numbering as ChannelAct.
        /// </summary>
        public class CLink146iUsrCfg
        {
            public Boolean CalibCtrl = false; //标定时是否控制标定
            public Boolean IsEnable = true; //是否启用此模块
            public byte ClinkId = 0x33; //CLink代号
            public string IP = "192.168.0.146"; //IP
            public int Port = 9880;
            public List<int> GasCalibs = new List<int>();
        }
        /// <summary>
        /// The *Set fields hold what the setters last asked for, and the *Act fields hold what the
        /// parsers last read from the device. A value of -1 means that nothing has been set or
        /// reported yet.
        /// </summary>
        public class CLink146iStatus
        {
            public double GasConAct;
            public double GasConSet;
            public double TotalFlowSet;
            public double TotalFlowAct;
            public double GasFlowSet;
            public double GasFlowAct;
            public double ZeroFlowSet;
            public double ZeroFlowAct;
            public int SpanLevelSet = -1;
            public int SpanLevelAct = -1;
            public int ChannelSet = -1;
            public int ChannelAct = -1;
        }
        public CLink146iSysCfg SysCfg
        {
            get { return _sysCfg; }
            set => _sysCfg = value;
        }
        public CLink146iUsrCfg UsrCfg
        {
            get { return _usrCfg; }
            set => _usrCfg = value;
        }
        public CLink146iStatus Status
        {
            get { return _status; }
            set => _status = value;
        }
        CLink146iSysCfg _sysCfg = new CLink146iSysCfg();
        CLink146iUsrCfg _usrCfg = new CLink146iUsrCfg();
        CLink146iStatus _status = new CLink146iStatus();
        string _version = "CLink146i V1.0.20170321";
        string _usrCfgFile = "";
        string _sysCfgFile = "";
        Semaphore _semRecv = new Semaphore(0, 1);
        public string ModuleSN = "";
        /// <summary>
        /// Limits the raise of error 1 in ConnectBeginTrying to the first connection attempt.
        /// </summary>
        bool _firstConnect = true;

        List<IModule> _modules;
        Thread _runThread;

        private static CLink146i mSelf = null;
        /// <summary>
        /// Maps a channel number to its letter for commands, so 1 gives "a" and 0 gives "none". Any
        /// index outside 0 to 6, including the initial -1, throws inside the setters' try blocks,
        /// and those setters then return false.
        /// </summary>
        static string[] gasChan = { "none", "a", "b", "c", "d", "e", "f" };

        public CLink146i()
        {
        }
        ~CLink146i()
        {
        }

        /// <summary>
        /// Creates the instance lazily on the first call. The public constructor can still create
        /// separate instances that don't share this one's state.
        /// </summary>
        public static CLink146i GetInstance()
        {
            if (mSelf == null) { mSelf = new CLink146i(); }
            return mSelf;
        }

        public bool Init(string sysFile, string usrFile)
        {
            try
            {
                _sysCfgFile = sysFile;
                _usrCfgFile = usrFile;
                // Both paths are kept so that SaveUsrCfg writes to the same user file later. A
                // failed read gives null through the as cast.
                _sysCfg = mConfig.XmlRead(sysFile, typeof(CLink146iSysCfg)) as CLink146iSysCfg;
                _usrCfg = mConfig.XmlRead(usrFile, typeof(CLink146iUsrCfg)) as CLink146iUsrCfg;
                if (_usrCfg == null) { _usrCfg = new CLink146iUsrCfg(); }
                if (_sysCfg == null) { return false; }
                // Commands go out as ASCII text ending in "\r". ExtractCmd strips this terminator
                // again.
                EncodeType = Encoding.ASCII;
                TerminalStr = "\r";

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        public void Run()
        {
            try
            {
                AddParseFunc("program no", doProgramNo);
                AddParseFunc("status", doStatus);
                AddParseFunc("gas conc", doGasConc);
                AddParseFunc("gflow", doGasFlow);
                AddParseFunc("zflow", doZeroFlow);
                // Connects with the address and port from the user config once the reply parsers
                // are registered, so that the handshake's reply already reaches doProgramNo.
                Init(_usrCfg.IP, _usrCfg.Port);
                DataChanged?.Invoke(null);
                // SetEnable returns early when IsRunning already matches the requested state. When
                // it doesn't match and IsEnable is false, this call disconnects and clears the
                // module's errors.
                SetEnable(_usrCfg.IsEnable);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

        }
        /// <summary>
        /// Writes to the path that Init stored, which is empty if Init hasn't run.
        /// </summary>
        public bool SaveUsrCfg()
        {
            return mConfig.XmlWrite(_usrCfgFile, _usrCfg, null);
        }
        public void SetModules(List<IModule> modules)
        {
            try
            {
                _modules = modules;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        public void SetRunState(RUNState state)
        {
        }
        /// <summary>
        /// A call that matches a name and has exactly two parameters returns true, whatever the
        /// individual setters return. A value that isn't numeric makes Convert throw, and the call
        /// then returns false.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            try
            {
                if (data.Name == _sysCfg.MtdParam.Name && data.Params.Count == 2)
                {
                    int GasIndex = Convert.ToInt32(data.Params[0].Value);
                    int SpanIndex = Convert.ToInt32(data.Params[1].Value);
                    // The gas index goes first because SetSpanIndex builds its command from the
                    // ChannelSet that SetGasIndex stores. For example, parameters 2 and 1 send
                    // "set gas index 2" and then "set gas b span 1".
                    SetGasIndex(GasIndex);
                    SetSpanIndex(SpanIndex);
                    return true;
                }
                else if (data.Name == _sysCfg.MtdCon.Name && data.Params.Count == 2)
                {
                    double TotalFlow = Convert.ToDouble(data.Params[0].Value);
                    double Con = Convert.ToDouble(data.Params[1].Value);
                    // Both setters use the channel and span level stored by the earlier method
                    // call.
                    SetTotalFlow(TotalFlow);
                    SetConc(Con);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        public DataStruct GetData(string key)
        {
            return null;
        }
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }
        public string GetName()
        {
            if (_sysCfg == null) { return ""; }
            return _sysCfg.Name;
        }
        /// <summary>
        /// Stamps the module's id onto every entry on each call and returns the config's own list,
        /// not a copy.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (ErrorCfg cfg in _sysCfg.ErrorList)
            {
                cfg.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }
        public List<MtdItem> GetMtdItems()
        {
            // The Contains checks stop repeated calls from adding the two items again.
            if (_sysCfg.MtdParam != null && !_sysCfg.MtdList.Contains(_sysCfg.MtdParam)) { _sysCfg.MtdList.Add(_sysCfg.MtdParam); }
            if (_sysCfg.MtdCon != null && !_sysCfg.MtdList.Contains(_sysCfg.MtdCon)) { _sysCfg.MtdList.Add(_sysCfg.MtdCon); }
            return _sysCfg.MtdList;
        }
        public ModuleState GetState()
        {
            if (IsConnected())
                return ModuleState.ST_ONLINE;
            return ModuleState.ST_OFFLINE;
        }
        public string GetVersion()
        {
            return _version;
        }
        public List<IModule> GetChildren()
        {
            return null;
        }
        /// <summary>
        /// Accepts 0 to 16. For example, index 3 sends "set gas index 3", and a reply containing
        /// "ok" stores ChannelSet 3. A follow-up "status" query then lets doStatus update
        /// ChannelAct. CSendData returns "" on failure, so an empty reply is logged and the call
        /// returns false.
        /// </summary>
        public bool SetGasIndex(int index)
        {
            try
            {
                if (index < 0 || index > 16) { return false; }
                string cmd = "set gas index " + index.ToString();
                string strResult = CSendData(cmd, 2000);
                if (strResult.Contains("ok"))
                {
                    _status.ChannelSet = index;
                    Log.Info("146i Set Gas Index to " + index.ToString());
                    CSendData("status", 2000);
                    return true;
                }
                else { Log.Error(strResult); }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Accepts 0 to 6. With ChannelSet 2 and index 4 the command is "set gas b span 4". A reply
        /// without "ok" still counts as success while the device reports channel 15.
        /// </summary>
        public bool SetSpanIndex(int index)
        {
            try
            {
                if (index < 0 || index > 6) { return false; }
                Log.Info("SetSpanIndex:" + index.ToString() + "  _status.ChannelSet:" + _status.ChannelSet);
                string cmd = "set gas " + gasChan[_status.ChannelSet] + " span " + index.ToString();
                if (CSendData(cmd, 2000).Contains("ok"))
                {
                    _status.SpanLevelSet = index;
                    Log.Info("146i Set Span Index to " + index.ToString());
                    CSendData("status", 2000);
                    return true;
                }
                else { if (_status.ChannelAct == 15) { return true; } }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Scales the value by 1000 before sending, so 0.5 becomes 500. With ChannelSet 2 and
        /// SpanLevelSet 4 the command is "set gas b span conc 4 500".
        /// </summary>
        public bool SetConc(double con)
        {
            try
            {
                con *= 1000;
                string cmd = $"set gas {gasChan[_status.ChannelSet]} span conc {_status.SpanLevelSet} {con}";
                if (CSendData(cmd, 2000).Contains("ok"))
                {
                    CSendData("status", 2000);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Sends the flow unscaled, with the same channel letter and span level as SetConc.
        /// </summary>
        public bool SetTotalFlow(double flow)
        {
            try
            {
                string cmd = $"set gas {gasChan[_status.ChannelSet]} span flow {_status.SpanLevelSet} {flow}";
                if (CSendData(cmd, 2000).Contains("ok"))
                {
                    CSendData("status", 2000);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Calls for a state the client is already in do nothing. Disabling clears error ids 1, 2
        /// and 3, the same ids that ConnectBeginTrying and ConnectTried set.
        /// </summary>
        public void SetEnable(bool enable)
        {
            try
            {
                if (enable && IsRunning()) { return; }
                if (!enable && !IsRunning()) { return; }
                if (enable)
                {
                    Init(_usrCfg.IP, _usrCfg.Port);
                }
                else
                {
                    DeInit();
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 1, false);
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 2, false);
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 3, false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        public string CSendData(string str, int waittime = 0)
        {
            try
            {
                // The lock keeps concurrent callers from interleaving one caller's address byte
                // with another caller's command text.
                lock (this)
                {
                    byte[] bCmd = new byte[1];
                    // With the default ClinkId 0x33 the byte is 0xB3. The cast keeps only the low
                    // byte, so 0x90 would give 0x10.
                    bCmd[0] = (byte)(_usrCfg.ClinkId + 0x80);
                    if (SendRawData(bCmd) < 0) { return ""; }
                    string strRet = SendData(str, waittime);
                    if (!string.IsNullOrEmpty(strRet)) { return strRet; }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return "";
        }

        protected override bool HandShake()
        {
            // Sets a placeholder first so that a failed handshake doesn't leave an older version
            // in place. The "program no" reply, routed to doProgramNo, then replaces it.
            _version = "-------------";
            string strCmd = "program no";
            string strResult = CSendData(strCmd, 1500);
            if (!strResult.Contains("146i")) { return false; }
            return true;
        }
        protected override void InitClient()
        {
        }

        protected override void ConnectBeginTrying()
        {
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 1, true);
                _firstConnect = false;
            }
        }
        /// <summary>
        /// Error 3 is raised when the client is running but not connected. Error 2 is raised on
        /// connect, and only SetEnable(false) clears it.
        /// </summary>
        protected override void ConnectTried()
        {
            StateChanged?.Invoke(this);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 1, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 3, !bIsConnect & IsRunning());
            if (bIsConnect) { ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, 2, true); }
        }
        /// <summary>
        /// The queries go out in sequence with 200 ms pauses between them. doGasFlow and doZeroFlow
        /// each recompute the totals, so the totals are current after either reply.
        /// </summary>
        protected override bool PeriodSend()
        {
            CSendData("status", 2000);
            Thread.Sleep(200);
            CSendData("gas conc", 2000);
            Thread.Sleep(200);
            CSendData("gflow", 2000);
            Thread.Sleep(200);
            CSendData("zflow", 2000);
            Thread.Sleep(200);
            if (SysCtrl != null && _usrCfg.CalibCtrl)
            {
                // For example, with GasCalibs [2, 3] and ChannelAct 3, the lookup gives 1 and the
                // device enters calibration if it is fetching. A channel not in the list returns
                // it from calibration.
                int ind = _usrCfg.GasCalibs.FindIndex(a => a == _status.ChannelAct);
                if (ind < 0 && SysCtrl.Status.DeviceStat == DeviceState.State_GasCalib)
                {
                    if (SysCtrl.SetDeviceState(DeviceState.State_Fetch)) { Log.Info("146i将设备从标定状态转到正常状态"); }
                }
                else if (ind >= 0 && SysCtrl.Status.DeviceStat == DeviceState.State_Fetch)
                {
                    Log.Info("146i将设备从正常状态转到标定状态");
                    // The switch into calibration writes DeviceStat directly, while the switch
                    // back out goes through SetDeviceState.
                    SysCtrl.Status.DeviceStat = DeviceState.State_GasCalib;
                }
            }
            return true;
        }
        /// <summary>
        /// A reply is accepted only if it has more than one line, contains the last sent command
        /// and is longer than that command. The first line, with '*' removed, is expected to start
        /// with the echoed command and one separator. For example, "gflow 10 a 20" gives ["gflow",
        /// "10 a 20"].
        /// </summary>
        public override string[] SplitRecv(string strRecv)
        {
            string[] strRes = new string[2];
            String[] lines = strRecv.Split('\n');
            if (lines.Length > 1 && strRecv.Contains(sSendCmd) && strRecv.Length > sSendCmd.Length)
            {
                strRes[0] = sSendCmd;
                string strTemp = lines[0].Replace("*", "");
                strRes[1] = strTemp.Substring(sSendCmd.Length + 1, strTemp.Length - sSendCmd.Length - 1);
            }
            else
            {
                strRes[0] = "";
                strRes[1] = "";
            }
            return strRes;
        }
        /// <summary>
        /// Removes the terminator, so "gflow\r" becomes "gflow", which is the key that Run
        /// registered.
        /// </summary>
        public override string ExtractCmd(string strSend)
        {
            return strSend.Replace(TerminalStr, "");
        }

        bool doProgramNo(string strCmd, string strParam)
        {
            // Stores the whole parameter text as the version.
            _version = strParam;
            return true;
        }
        /// <summary>
        /// Needs at least five space-separated fields. The first letter of the third field maps A
        /// to 1 and B to 2, which matches the gasChan numbering, and the fifth field is the span
        /// level.
        /// </summary>
        bool doStatus(string strCmd, string strParam)
        {
            string[] strs = strParam.Split(' ');
            if (strs.Length < 5) { return false; }
            _status.ChannelAct = strs[2][0] - 'A' + 1;
            _status.SpanLevelAct = Convert.ToInt32(strs[4]);
            return true;
        }
        /// <summary>
        /// Field 1 is the actual value, field 3 the set value and field 4 the unit. For example, "x
        /// 250 y 500 ppb" stores 0.25 and 0.5.
        /// </summary>
        bool doGasConc(string strCmd, string strParam)
        {
            string[] strs = strParam.Split(' ');
            if (strs.Length < 5) { return false; }
            _status.GasConAct = Convert.ToDouble(strs[1]);
            _status.GasConSet = Convert.ToDouble(strs[3]);
            // Values reported in ppb are divided by 1000 to ppm, the inverse of the factor SetConc
            // applies before sending.
            if (strs[4] == "ppb")
            {
                _status.GasConAct /= 1000;
                _status.GasConSet /= 1000;
            }
            return true;
        }
        /// <summary>
        /// Fields 1 and 3 give the actual and set gas flow. The totals add the last zero flows, so
        /// a gas flow of 0.1 with a zero flow of 4.9 gives a total of 5.0.
        /// </summary>
        bool doGasFlow(string strCmd, string strParam)
        {
            string[] strs = strParam.Split(' ');
            if (strs.Length < 4) { return false; }
            _status.GasFlowAct = Convert.ToDouble(strs[1]);
            _status.GasFlowSet = Convert.ToDouble(strs[3]);
            _status.TotalFlowAct = _status.GasFlowAct + _status.ZeroFlowAct;
            _status.TotalFlowSet = _status.GasFlowSet + _status.ZeroFlowSet;
            return true;
        }
        /// <summary>
        /// This mirrors doGasFlow for the zero flow, recomputing the totals with the last gas
        /// flows.
        /// </summary>
        bool doZeroFlow(string strCmd, string strParam)
        {
            string[] strs = strParam.Split(' ');
            if (strs.Length < 4) { return false; }
            _status.ZeroFlowAct = Convert.ToDouble(strs[1]);
            _status.ZeroFlowSet = Convert.ToDouble(strs[3]);
            _status.TotalFlowAct = _status.GasFlowAct + _status.ZeroFlowAct;
            _status.TotalFlowSet = _status.GasFlowSet + _status.ZeroFlowSet;
            return true;
        }

    }
}
