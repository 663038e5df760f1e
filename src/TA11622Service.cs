/*
 * Talks to Modbus RTU devices addressed by site id through two helpers. Read sends one
 * holding-register read and Write sends one single-register write; each sends the frame through
 * Device, passes the reply to SetMsg and returns IsSuccess. Each typed getter reads one register,
 * decodes it, and records the value under the site id in a public dictionary, locking that
 * dictionary while writing it. Every request first passes _check, which also calls ConfigChange
 * and may pause. Exceptions are logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports.ModBus_RTU;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Leader.Services;

namespace Midelia;

public class TA11622Service : ModBus_RTUService {
  private const String _ConfigSectionName = "Device_HotWater";
  public override String ConfigSectionName { get { return _ConfigSectionName; } }
  /// <summary>
  /// Site id of the most recent request, shared by all callers so that _check can tell when the
  /// target device changes.
  /// </summary>
  private Interlocked_Int32 last_siteId = new();

  /// <summary>裝置站碼</summary>
  public Dictionary<int, int> SiteIdValue = new Dictionary<int, int>();

  /// <summary>
  /// Bit flags. GetIOState keeps only the low byte of register 0x01, and SetIOState writes the same
  /// byte back.
  /// </summary>
  [Flags]
  public enum IOState : byte {
    進水電磁閥 = 1
  }

  /// <summary>裝置輸出狀態</summary>
  public Dictionary<int, IOState> IOStateValue = new Dictionary<int, IOState>();

  /// <summary>
  /// Register 0x04 is cast directly, so a raw value outside 0–2 becomes an unnamed WorkStatus.
  /// </summary>
  public enum WorkStatus {
    閒置中,
    工作中,
    故障停機,
  };

  /// <summary>裝置工作狀態</summary>
  public Dictionary<int, WorkStatus> WorkStatusValue = new Dictionary<int, WorkStatus>();

  /// <summary>
  /// Bits combine; a raw value of 3 reads as 進水電磁閥開 | 水泵開.
  /// </summary>
  [Flags]
  public enum MachineState : byte {
    全關 = 0,
    進水電磁閥開 = 1,
    水泵開 = 2,
    發熱絲開 = 4,
    KEY1閉合 = 8,
    KEY2閉合 = 16
  }

  /// <summary>裝置機器狀態</summary>
  public Dictionary<int, MachineState> MachineStateValue = new Dictionary<int, MachineState>();

  /// <summary>
  /// All eight bits are assigned, so any byte decodes into named flags, and 0 means no fault bit is
  /// set.
  /// </summary>
  [Flags]
  public enum MachineFault : byte {
    無故障 = 0,
    NTC開路 = 1,
    NTC短路 = 2,
    超溫 = 4,
    加熱故障 = 8,
    通訊故障 = 16,
    缺水 = 32,
    水泵故障 = 64,
    過零訊號故障 = 128
  }

  /// <summary>裝置故障狀態</summary>
  public Dictionary<int, MachineFault> MachineFaultValue = new Dictionary<int, MachineFault>();

  /// <summary>裝置韌體版本</summary>
  public Dictionary<int, int> VersionValue = new Dictionary<int, int>();

  /// <summary>裝置出水量</summary>
  public Dictionary<int, int> VolumeValue = new Dictionary<int, int>();
  /// <summary>
  /// Filled by GetDispense together with VolumeValue. Entries keep the last successful reading, and
  /// failed reads leave them untouched.
  /// </summary>
  public Dictionary<int, int> TemperatureValue = new Dictionary<int, int>();

  /// <summary>裝置校正比</summary>
  public Dictionary<int, int> RatioValue = new Dictionary<int, int>();

  public TA11622Service(IServiceProvider service) : base(service) { }

  /// <summary>
  /// DefaultValue is only metadata and does not assign 9600 to the property.
  /// </summary>
  [DefaultValue(9600)]
  public override Int32 BaudRate { get => base.BaudRate; set => base.BaudRate = value; }

  /// <summary>
  /// When name is omitted, CallerMemberName supplies the caller's name for SetMsg. The getters pass
  /// an explicit name instead. addr and len are cut to 16 bits.
  /// </summary>
  public Boolean Read(Int32 siteId, Int32 addr, Int32 len, out Data msg, [CallerMemberName] String name = null) {
    if (_check(siteId)) {
      try {
        msg = new(siteId, FunctionCode.ReadHoldingRegister);
        msg.WriteUInt16((UInt16)addr);
        msg.WriteUInt16((UInt16)len);
        Device!.SendAndGetResponse(msg);
        SetMsg(siteId, name, msg);
        return msg.IsSuccess;
      } catch (Exception err) { _logger!.LogError(err, err.Message); }
    }
    // msg is null whenever _check fails or an exception is caught. A device that answers with
    // IsSuccess false still yields a non-null msg alongside a false result.
    msg = null!;
    return false;
  }

  public Boolean Write(Int32 siteId, Int32 addr, Int32 value, out Data msg, [CallerMemberName] String name = null) {
    if (_check(siteId)) {
      try {
        msg = new(siteId, FunctionCode.PresetSingleRegister);
        msg.WriteUInt16((UInt16)addr);
        msg.WriteUInt16((UInt16)value);
        Device!.SendAndGetResponse(msg);
        SetMsg(siteId, name, msg);
        return msg.IsSuccess;
      } catch (Exception err) { _logger!.LogError(err, err.Message); }
    }
    msg = null!;
    return false;
  }

  private Boolean _check(Int32 siteId) {
    // Site 0 and ids above 255 are rejected before any traffic reaches the device.
    if (siteId is < 1 or > 255) { return false; }
    ConfigChange();
    // 如果站碼改了 要延遲一下
    if (last_siteId.Exchange(siteId) != siteId) { Thread.Sleep(100); }
    return true;
  }

  /// <summary>取得裝置站碼</summary>
  public Boolean GetSiteId(Int32 siteId, out Int32 result) {
    if (Read(siteId, 0x00, 1, out Data data, "GetSiteId")) {
      result = data.ReadInt16();
      lock (SiteIdValue) { SiteIdValue[siteId] = result; }
      return true;
    }
    result = 0;
    return false;
  }

  /// <summary>設置裝置站碼</summary>
  public Boolean SetSiteId(Int32 siteId, Int32 device_siteId) {
    // Writes the new id into register 0, the same register that GetSiteId reads back.
    return Write(siteId, 0x00, device_siteId, out _, "SetSiteId");
  }

  /// <summary>取得裝置輸出 工作狀態</summary>
  public Boolean GetIOState(Int32 siteId, out IOState state) {
    if (Read(siteId, 0x01, 1, out Data data, "GetIOState")) {
      // The (Byte) cast drops the high byte of the register.
      state = (IOState)(Byte)data.ReadInt16();
      lock (IOStateValue) { IOStateValue[siteId] = state; }
      return true;
    }
    state = default;
    return false;
  }

  /// <summary>設置裝置輸出 工作狀態</summary>
  public Boolean SetIOState(Int32 siteId, IOState state) {
    return Write(siteId, 0x01, (Byte)state, out _, "SetIOState");
  }

  /// <summary>取得裝置工作狀態</summary>
  public Boolean GetWorkStatus(Int32 siteId, out WorkStatus status) {
    if (Read(siteId, 0x04, 1, out Data data, "GetWorkStatus")) {
      status = (WorkStatus)data.ReadUInt16();
      lock (WorkStatusValue) { WorkStatusValue[siteId] = status; }
      return true;
    }
    status = WorkStatus.閒置中;
    return false;
  }

  /// <summary>取得裝置機器狀態</summary>
  public Boolean GetMachineState(Int32 siteId, out MachineState status) {
    if (Read(siteId, 0x05, 1, out Data data, "GetMachineState")) {
      status = (MachineState)(Byte)data.ReadUInt16();
      lock (MachineStateValue) { MachineStateValue[siteId] = status; }
      return true;
    }
    status = MachineState.全關;
    return false;
  }

  /// <summary>取得裝置故障狀態</summary>
  public Boolean GetMachineFault(Int32 siteId, out MachineFault status) {
    if (Read(siteId, 0x08, 1, out Data data, "GetMachineFault")) {
      status = (MachineFault)(Byte)data.ReadUInt16();
      lock (MachineFaultValue) { MachineFaultValue[siteId] = status; }
      return true;
    }
    status = MachineFault.無故障;
    return false;
  }

  /// <summary>取得裝置韌體版本</summary>
  public Boolean GetVersion(Int32 siteId, out Int32 version) {
    if (Read(siteId, 0x09, 1, out Data data, "GetVersion")) {
      version = data.ReadUInt16();
      lock (VersionValue) { VersionValue[siteId] = version; }
      return true;
    }
    version = 0;
    return false;
  }

  /// <summary>取得裝置出水量 溫度</summary>
  /// <param name="siteId"></param>
  /// <param name="volume">mL</param>
  /// <param name="temperature">度</param>
  /// <returns></returns>
  public Boolean GetDispense(Int32 siteId, out Int32 volume, out Int32 temperature) {
    if (Read(siteId, 0x0A, 1, out Data data, "GetDispense")) {
      // Register 0x0A holds two bytes: first the temperature, then the volume in 10 mL units.
      // Bytes 60 and 25 give 60 degrees and 250 mL.
      temperature = data.ReadByte();
      volume = data.ReadByte() * 10;
      lock (VolumeValue) { VolumeValue[siteId] = volume; }
      lock (TemperatureValue) { TemperatureValue[siteId] = temperature; }
      return true;
    }
    volume = 0;
    temperature = 0;
    return false;
  }

  /// <summary>設置裝置出水量</summary>
  /// <param name="volume">出水量 mL</param>
  /// <param name="temperature">出水溫度 度C</param>
  public Boolean SetDispense(Int32 siteId, Int32 volume, Int32 temperature) {
    // Calls _check directly, because this frame carries two bytes instead of a single UInt16
    // value.
    if (!_check(siteId)) { return false; }
    try {
      Data msg = new(siteId, FunctionCode.PresetSingleRegister);
      msg.WriteUInt16(0x0B);
      // Uses the byte order that GetDispense reads. Volume is divided by 10 with truncation, then
      // clamped, so 1234 mL is sent as 123, and 5000 mL is sent as 255, which means 2550 mL.
      msg.WriteByte((Byte)Math.Clamp(temperature, 0, 100));  //度
      msg.WriteByte((Byte)Math.Clamp(volume / 10, 0, 255));  //10mL
      Device!.SendAndGetResponse(msg);
      SetMsg(siteId, "SetDispense", msg);
      return msg.IsSuccess;
    } catch (Exception err) { _logger!.LogError(err, err.Message); }
    return false;
  }

  /// <summary>停止裝置出水</summary>
  public Boolean StopDispense(Int32 siteId) {
    // Writing 0 to register 0x0C.
    return Write(siteId, 0x0C, 0, out _, "StopDispense");
  }

  /// <summary>取得裝置流量校正值</summary>
  public Boolean GetFlowCalibration(Int32 siteId, out Int32 ratio) {
    // Reads register 0x0D, the same register that SetFlowCalibration writes.
    if (Read(siteId, 0x0D, 1, out Data data, "GetFlowCalibration")) {
      ratio = data.ReadUInt16();
      lock (RatioValue) { RatioValue[siteId] = ratio; }
      return true;
    }
    ratio = 0;
    return false;
  }
  /// <summary>設定裝置流量校正值</summary>
  /// <param name="siteId"></param>
  /// <param name="ratio">校正率 50% ~ 150%</param>
  /// <returns></returns>
  public Boolean SetFlowCalibration(Int32 siteId, Int32 ratio) {
    // Out-of-range ratios are pulled to the nearest limit: 200 is sent as 150, and 30 as 50.
    return Write(siteId, 0x0D, Math.Clamp(ratio, 50, 150), out _, "SetFlowCalibration");
  }

}
