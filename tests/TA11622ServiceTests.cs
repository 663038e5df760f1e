/*
 * Runs TA11622Service against a TA11622Unit that answers Modbus RTU on one end of a socat pty
 * pair, and builds the service as the example does but from an in-memory ConfigurationManager.
 * xUnit makes a new instance for each test, so each test gets a fresh unit: station 1, version
 * 0x0105, flow ratio 100. Tests check the Boolean result, the out values and the ...Value indexers
 * keyed by station. Some tests set the unit's Registers directly to control what the service
 * reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports.ModBus_RTU;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Midelia;
using Xunit;
using static Midelia.TA11622Service;

/// <summary>TA11622Service over a serial line to the stand-in, built as the example builds it</summary>
public class TA11622ServiceTests : IDisposable {
  /// <summary>
  /// The Guid keeps each instance's link path distinct, because TA11622Unit deletes and relinks
  /// whatever is at that path.
  /// </summary>
  private readonly String _portName = Path.Combine(Path.GetTempPath(), "ttyHotWater" + Guid.NewGuid().ToString("N"));
  private readonly ConfigurationManager _config = new ConfigurationManager();
  private readonly TA11622Unit _unit;
  private readonly ServiceProvider _provider;
  private readonly TA11622Service _hotWater;

  public TA11622ServiceTests() {
    _unit = new TA11622Unit(_portName);
    // BaudRate stays unset, so the service falls back to its default, which the baud-rate test
    // expects to be 9600.
    _config["Device_HotWater:PortName"] = _portName;
    _provider = new ServiceCollection().AddSingleton<IConfiguration>(_config).AddLogging().AddSingleton<TA11622Service>().BuildServiceProvider();
    _hotWater = _provider.GetRequiredService<TA11622Service>();
  }

  public void Dispose() { _provider.Dispose(); _unit.Dispose(); }

  [Fact]
  public void SetSiteIdMovesTheUnitToTheNewStation() {
    // The unit answers only when a request's station byte matches its register 0x00, so after this
    // write only station 7 reaches it.
    Assert.True(_hotWater.SetSiteId(1, 7));
    Assert.True(_hotWater.GetSiteId(7, out Int32 siteId));
    Assert.Equal(7, siteId);
    Assert.Equal(7, _hotWater.SiteIdValue[7]);
    // the old station no longer answers: false after the timeout, and the default value
    Assert.False(_hotWater.GetSiteId(1, out siteId));
    Assert.Equal(0, siteId);
  }

  [Fact]
  public void SetIOStateOpensTheInletValve() {
    Assert.True(_hotWater.SetIOState(1, IOState.進水電磁閥));
    Assert.True(_hotWater.GetIOState(1, out IOState state));
    Assert.Equal(IOState.進水電磁閥, state);
    Assert.Equal(state, _hotWater.IOStateValue[1]);
  }

  [Fact]
  public void GettersReadTheUnitsStatus() {
    // 0x06 has bits 1 and 2 set and 0x21 has bits 0 and 5 set, so each decodes to the two flags in
    // the expected tuple.
    _unit.Registers[0x04] = 2;
    _unit.Registers[0x05] = 0x06;
    _unit.Registers[0x08] = 0x21;
    Assert.True(_hotWater.GetWorkStatus(1, out WorkStatus status));
    Assert.True(_hotWater.GetMachineState(1, out MachineState state));
    Assert.True(_hotWater.GetMachineFault(1, out MachineFault fault));
    Assert.True(_hotWater.GetVersion(1, out Int32 version));
    (WorkStatus, MachineState, MachineFault, Int32) expected = (WorkStatus.故障停機, MachineState.水泵開 | MachineState.發熱絲開, MachineFault.NTC開路 | MachineFault.缺水, (Int32)_unit.Registers[0x09]);
    Assert.Equal(expected, (status, state, fault, version));
    Assert.Equal(expected, (_hotWater.WorkStatusValue[1], _hotWater.MachineStateValue[1], _hotWater.MachineFaultValue[1], _hotWater.VersionValue[1]));
  }

  [Fact]
  public void SetDispenseStartsAndStopDispenseStops() {
    // A write to register 0x0B makes the unit set work status to 1, read below as 工作中, and a write
    // to 0x0C sets it back to 0.
    Assert.True(_hotWater.SetDispense(1, 250, 85));
    Assert.True(_hotWater.GetDispense(1, out Int32 volume, out Int32 temperature));
    Assert.Equal((250, 85), (volume, temperature));
    Assert.Equal((250, 85), (_hotWater.VolumeValue[1], _hotWater.TemperatureValue[1]));
    Assert.True(_hotWater.GetWorkStatus(1, out WorkStatus status));
    Assert.Equal(WorkStatus.工作中, status);
    Assert.True(_hotWater.StopDispense(1));
    Assert.True(_hotWater.GetWorkStatus(1, out status));
    Assert.Equal(WorkStatus.閒置中, status);
  }

  [Fact]
  public void SetFlowCalibrationSetsTheRatio() {
    Assert.True(_hotWater.SetFlowCalibration(1, 120));
    Assert.True(_hotWater.GetFlowCalibration(1, out Int32 ratio));
    Assert.Equal(120, ratio);
    Assert.Equal(120, _hotWater.RatioValue[1]);
  }

  [Fact]
  public void ReadGivesTheRegistersInOrder() {
    // 0x0D holds 100 from the start, so reading two registers from 0x0D gives 100 and then the
    // value written here, high byte first.
    Assert.True(_hotWater.Write(1, 0x0E, 0xABCD, out _));
    Assert.True(_hotWater.Read(1, 0x0D, 2, out Data data));
    Assert.Equal(100, data.ReadUInt16());
    Assert.Equal(0xABCD, data.ReadUInt16());
  }

  [Fact]
  public void SettingsAreClamped() {
    // The unit stores written values unchanged, so reading back 2550 and 100 shows the service
    // clamped 3000 mL and 120 °C before sending.
    Assert.True(_hotWater.SetDispense(1, 3000, 120));
    Assert.True(_hotWater.GetDispense(1, out Int32 volume, out Int32 temperature));
    Assert.Equal((2550, 100), (volume, temperature));
    Assert.True(_hotWater.SetFlowCalibration(1, 200));
    Assert.True(_hotWater.GetFlowCalibration(1, out Int32 ratio));
    Assert.Equal(150, ratio);
  }

  [Fact]
  public void BaudRateIsTheDefaultUntilTheSettingsChangeIt() {
    Assert.True(_hotWater.GetVersion(1, out _));
    Assert.Equal("9600", Speed());
    // The next call rereads the settings and reopens the port at 19200. The pty carries bytes at
    // any speed, so the unit still answers.
    _config["Device_HotWater:BaudRate"] = "19200";
    Assert.True(_hotWater.GetVersion(1, out _));
    Assert.Equal("19200", Speed());
  }

  [Fact]
  public void StationsOutOfRangeAndExceptionRepliesGiveFalse() {
    Stopwatch watch = Stopwatch.StartNew();
    Assert.False(_hotWater.GetSiteId(0, out _));
    // 256 does not fit the one-byte station field of Data, where it would wrap to 0.
    Assert.False(_hotWater.SetSiteId(256, 1));
    // no exchange, so no timeout
    Assert.True(watch.ElapsedMilliseconds < 500);
    // past the unit's registers: exception reply 0x83
    Assert.False(_hotWater.Read(1, 0x0F, 2, out _));
  }

  /// <summary>The line speed set on the port</summary>
  private String Speed() {
    using Process stty = Process.Start(new ProcessStartInfo("stty", ["-F", _portName, "speed"]) { RedirectStandardOutput = true })!;
    // Trim drops the newline after stty's output, so the result compares directly with "9600".
    return stty.StandardOutput.ReadToEnd().Trim();
  }
}
