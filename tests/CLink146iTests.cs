/*
 * xUnit tests that run CLink146i against a Device146i listener on a free loopback port with C-Link
 * id 51. Start loads the settings files and points the user settings at the listener's port and a
 * given id before Run. Online also waits up to five seconds for ST_ONLINE. All tests share one
 * host SysCtrl that records the device state the module sets. Every started module is kept so
 * Dispose can disable it and stop its threads after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Modules;
using PelteTor.Stubs;
using Xunit;

namespace PelteTor.Tests
{
    public class CLink146iTests : IDisposable
    {
        class SysCtrl : ISysCtrl
        {
            public SysStatus Status { get; } = new SysStatus { DeviceStat = DeviceState.State_Fetch };

            public bool SetDeviceState(DeviceState state)
            {
                Status.DeviceStat = state;
                return true;
            }
        }
        /// <summary>
        /// Sets the protected command field directly, so SplitRecv can be tested with no
        /// connection.
        /// </summary>
        class SentModule : CLink146i
        {
            public SentModule(string cmd)
            {
                sSendCmd = cmd;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which Device146i.Port reads back.
        /// </summary>
        Device146i _device = new Device146i(0, 51);
        SysCtrl _sysCtrl = new SysCtrl();
        List<CLink146i> _modules = new List<CLink146i>();

        public void Dispose()
        {
            foreach (CLink146i module in _modules) { module.SetEnable(false); }
        }

        // Starts a module as the host does, with the shipped settings pointed at the stand-in.
        CLink146i Start(byte clinkId = 51)
        {
            CLink146i module = new CLink146i();
            _modules.Add(module);
            Assert.True(module.Init("CLink146iSys.xml", "CLink146iUsr.xml"));
            module.UsrCfg.Port = _device.Port;
            module.UsrCfg.ClinkId = clinkId;
            module.SysCtrl = _sysCtrl;
            module.Run();
            return module;
        }
        CLink146i Online()
        {
            CLink146i module = Start();
            Assert.True(WaitFor(() => module.GetState() == ModuleState.ST_ONLINE));
            return module;
        }
        /// <summary>
        /// Polls the condition every 20 ms for up to five seconds and returns false on timeout.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > end) { return false; }
                Thread.Sleep(20);
            }
            return true;
        }
        static MtdValue Value(string name, params double[] values)
        {
            MtdValue value = new MtdValue { Name = name };
            value.Params.AddRange(values.Select(v => new MtdParamValue { Value = v }));
            return value;
        }

        [Fact]
        public void InitNeedsTheSystemFileAndDefaultsTheUserFile()
        {
            CLink146i module = new CLink146i();
            // A missing system file must fail Init, while a missing user file must fall back to
            // defaults, among them id 0x33, which is 51.
            Assert.False(module.Init("missing.xml", "CLink146iUsr.xml"));
            Assert.True(module.Init("CLink146iSys.xml", "missing.xml"));
            Assert.Equal("192.168.0.146", module.UsrCfg.IP);
            Assert.Equal(0x33, module.UsrCfg.ClinkId);
        }

        [Fact]
        public void RunConnectsOnlyToItsOwnAddress()
        {
            // The listener answers only its own address byte, 0x80 + 51, so the module with id 52
            // gets no reply. The test expects StateChanged to fire for its connect attempt while
            // it stays offline.
            CLink146i stranger = Start(52);
            bool tried = false;
            stranger.StateChanged += m => tried = true;
            CLink146i module = Online();
            // The version is the listener's reply to "program no".
            Assert.Equal("146i stand-in", module.GetVersion());
            Assert.True(WaitFor(() => tried));
            Assert.Equal(ModuleState.ST_OFFLINE, stranger.GetState());
        }

        [Fact]
        public void MtdParamSelectsGasAndSpan()
        {
            CLink146i module = Online();
            // Two values, gas 2 and span 3, are accepted and must show up in the status read back,
            // while a single value must be refused.
            Assert.True(module.SetMtdValue(Value(module.SysCfg.MtdParam.Name, 2, 3)));
            Assert.True(WaitFor(() => module.Status.ChannelAct == 2 && module.Status.SpanLevelAct == 3));
            Assert.False(module.SetMtdValue(Value(module.SysCfg.MtdParam.Name, 2)));
        }

        [Fact]
        public void MtdConSetsFlowAndConcentration()
        {
            CLink146i module = Online();
            module.SetMtdValue(Value(module.SysCfg.MtdParam.Name, 1, 3));
            Assert.True(module.SetMtdValue(Value(module.SysCfg.MtdCon.Name, 5, 0.25)));
            // Total flow is compared within 1e-9 because the listener reports the flow as a gas
            // part, flow × conc / 100, and a zero part, the rest, whose sum can round off 5.
            Assert.True(WaitFor(() => Math.Abs(module.Status.TotalFlowSet - 5) < 1e-9 && module.Status.GasConSet == 0.25));
            // After switching the listener to ppb, the test expects GasConSet still to equal the
            // requested 0.5.
            _device.Unit = "ppb";
            Assert.True(module.SetMtdValue(Value(module.SysCfg.MtdCon.Name, 5, 0.5)));
            Assert.True(WaitFor(() => module.Status.GasConSet == 0.5));
        }

        [Fact]
        public void CalibrationFollowsTheChannel()
        {
            CLink146i module = Online();
            // The test expects gas 1 to put the shared host state into State_GasCalib and gas 2 to
            // bring it back to State_Fetch.
            module.SetMtdValue(Value(module.SysCfg.MtdParam.Name, 1, 3));
            Assert.True(WaitFor(() => _sysCtrl.Status.DeviceStat == DeviceState.State_GasCalib));
            module.SetMtdValue(Value(module.SysCfg.MtdParam.Name, 2, 3));
            Assert.True(WaitFor(() => _sysCtrl.Status.DeviceStat == DeviceState.State_Fetch));
        }

        [Fact]
        public void SetEnableStopsAndRestarts()
        {
            CLink146i module = Online();
            module.SetEnable(false);
            Assert.False(module.IsRunning());
            Assert.Equal(ModuleState.ST_OFFLINE, module.GetState());
            module.SetEnable(true);
            Assert.True(WaitFor(() => module.GetState() == ModuleState.ST_ONLINE));
        }

        [Fact]
        public void SaveUsrCfgIsReadBack()
        {
            // A unique temp file means the user file does not exist yet, so Init starts from
            // defaults and SaveUsrCfg creates it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            CLink146i module = new CLink146i();
            module.Init("CLink146iSys.xml", file);
            module.UsrCfg.Port = 1234;
            module.UsrCfg.GasCalibs.Add(4);
            Assert.True(module.SaveUsrCfg());
            CLink146i again = new CLink146i();
            again.Init("CLink146iSys.xml", file);
            // Deleted before the asserts, so a failing assert does not leave the file behind.
            File.Delete(file);
            Assert.Equal(1234, again.UsrCfg.Port);
            Assert.Equal(new[] { 4 }, again.UsrCfg.GasCalibs);
        }

        [Fact]
        public void ErrorCfgsAndMtdItemsComeFromTheSystemFile()
        {
            CLink146i module = new CLink146i();
            module.Init("CLink146iSys.xml", "CLink146iUsr.xml");
            // The system file is expected to hold three error settings, all of module 146, and
            // exactly two method names.
            Assert.Equal(new UInt32[] { 146, 146, 146 }, module.GetErrorCfgs().Select(cfg => cfg.ModuleId));
            Assert.Equal(new[] { "146iGasSpan", "146iFlowConc" }, module.GetMtdItems().Select(item => item.Name));
        }

        [Fact]
        public void SplitRecvTakesOnlyTheEchoOfTheSentCommand()
        {
            SentModule module = new SentModule("gflow");
            // A reply to another command, or one without a newline, must give two empty strings.
            // The echo of "gflow" must split into the command and the text after it.
            Assert.Equal(new[] { "", "" }, module.SplitRecv("zflow act 1 set 1\n"));
            Assert.Equal(new[] { "", "" }, module.SplitRecv("gflow act 1"));
            Assert.Equal(new[] { "gflow", "act 1.2 set 1.2" }, module.SplitRecv("*gflow act 1.2 set 1.2\n"));
        }

        [Fact]
        public void SettersRefuseWhatTheyCannotSend()
        {
            CLink146i module = Online();
            // The test expects span index 3 and gas indexes 17 and -1 to be refused, and gas index
            // 16 to be accepted.
            Assert.False(module.SetSpanIndex(3));
            Assert.False(module.SetGasIndex(17));
            Assert.False(module.SetGasIndex(-1));
            Assert.True(module.SetGasIndex(16));
        }
    }
}
