/*
 * Plain data passed between host and modules: device and module states, method names with their
 * numeric parameter values, and the module id of an error setting.
 */
using System;
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    public enum DeviceState { State_Fetch, State_GasCalib }
    public enum ModuleState { ST_ONLINE, ST_OFFLINE }
    /// <summary>
    /// Has no members here, so the only value is default(RUNState), zero.
    /// </summary>
    public enum RUNState { }

    public class MtdItem
    {
        public string Name;
    }
    public class MtdValue
    {
        public string Name;
        public List<MtdParamValue> Params = new List<MtdParamValue>();
    }
    public class MtdParamValue
    {
        public double Value;
    }
    public class ErrorCfg
    {
        public UInt32 ModuleId;
    }
    public class ClientCmd
    {
    }
    public class DataStruct
    {
    }
}
