/*
 * Declares the contract between the host and a device module. IModule lists what the host calls
 * and the two events it listens to. ISysCtrl with SysStatus is the host object through which a
 * module reads and sets the state of the whole device.
 */
using System;
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    /// <summary>
    /// Serves only to hold the two event delegate types; each passes the module that raised the
    /// event.
    /// </summary>
    public class ModuleDef
    {
        public delegate void DataChangedFunc(IModule module);
        public delegate void ModuleStateFunc(IModule module);
    }

    // What the host system calls on each module it loads.
    public interface IModule
    {
        event ModuleDef.DataChangedFunc DataChanged;
        event ModuleDef.ModuleStateFunc StateChanged;
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }
        /// <summary>
        /// Takes the paths of a system settings file and a user settings file.
        /// </summary>
        bool Init(string sysFile, string usrFile);
        void Run();
        bool SaveUsrCfg();
        void SetModules(List<IModule> modules);
        void SetRunState(RUNState state);
        bool SetMtdValue(MtdValue data);
        DataStruct GetData(string key);
        bool SetDataRange(string key, double Min, double Max);
        string GetName();
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        ModuleState GetState();
        string GetVersion();
        List<IModule> GetChildren();
        void SetEnable(bool enable);
    }

    // The host's control of the whole device; the host hands it to each module.
    public interface ISysCtrl
    {
        SysStatus Status { get; }
        bool SetDeviceState(DeviceState state);
    }

    public class SysStatus
    {
        public DeviceState DeviceStat { get; set; }
    }
}
