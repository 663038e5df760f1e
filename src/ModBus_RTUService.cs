using System;
using System.ComponentModel;
using System.IO.Ports;
using System.IO.Ports.ModBus_RTU;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Leader.Services;

/// <summary>A device on a Modbus RTU serial line, set up from the settings section ConfigSectionName</summary>
public abstract class ModBus_RTUService {
  private readonly IConfiguration _config;
  protected readonly ILogger? _logger;
  private readonly Int32? _defaultBaudRate;

  public abstract String ConfigSectionName { get; }

  /// <summary>The section's BaudRate, else the [DefaultValue] of the most-derived property</summary>
  public virtual Int32 BaudRate { get; set; }

  /// <summary>The open serial port, null until it opens</summary>
  protected SerialPort? Device { get; private set; }

  protected ModBus_RTUService(IServiceProvider service) {
    _config = service.GetRequiredService<IConfiguration>();
    _logger = service.GetService<ILoggerFactory>()?.CreateLogger(GetType());
    _defaultBaudRate = GetType().GetProperty(nameof(BaudRate))!.GetCustomAttribute<DefaultValueAttribute>()?.Value as Int32?;
  }

  /// <summary>Reads the settings and (re)opens the port when PortName or BaudRate changed; logs, never throws</summary>
  protected void ConfigChange() {
    IConfigurationSection section = _config.GetSection(ConfigSectionName);
    String? portName = section["PortName"];
    BaudRate = Int32.TryParse(section["BaudRate"], out Int32 value) ? value : _defaultBaudRate ?? BaudRate;
    if (Device != null && Device.PortName == portName && Device.BaudRate == BaudRate) { return; }
    Device?.Dispose();
    Device = null;
    try {
      SerialPort port = new SerialPort(portName!, BaudRate, Parity.None, 8, StopBits.One) { ReadTimeout = 1000 };
      port.Open();
      Device = port;
    } catch (Exception err) { _logger?.LogError(err, "{Section}: cannot open port {PortName}", ConfigSectionName, portName); }
  }

  /// <summary>Logs the exchange under the caller's label</summary>
  protected void SetMsg(Int32 siteId, String name, Data msg) {
    _logger?.Log(msg.IsSuccess ? LogLevel.Debug : LogLevel.Warning, "{Name} station {SiteId}: {Result}", name, siteId, msg.IsSuccess ? "ok" : "failed");
  }
}
