// Stand-in of the TA11622 hot-water unit, for running and testing this library; it is not the device.
// It links the given port name to its own end of a pty pair with socat and answers Modbus RTU there,
// with its own framing and CRC code, so that a wrong frame from the library shows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

using (TA11622Unit unit = new TA11622Unit(args[0])) {
  Console.WriteLine($"TA11622 stand-in at {args[0]}, station {unit.Registers[0]}; Ctrl+C ends it");
  using ManualResetEvent end = new ManualResetEvent(false);
  using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; end.Set(); });
  using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; end.Set(); });
  end.WaitOne();
}

public class TA11622Unit : IDisposable {
  /// <summary>Holding registers: 0x00 station, 0x01 outputs, 0x04 work status, 0x05 machine state, 0x08 faults,
  /// 0x09 version, 0x0A dispense, 0x0B start dispense, 0x0C stop, 0x0D flow ratio</summary>
  public readonly UInt16[] Registers = new UInt16[16];
  private readonly Process _socat;
  private readonly SerialPort _port;
  private readonly String[] _links;

  public TA11622Unit(String portName) {
    Registers[0x00] = 1;
    Registers[0x09] = 0x0105;
    Registers[0x0D] = 100;
    _links = [portName, portName + ".unit"];
    Array.ForEach(_links, File.Delete);
    _socat = Process.Start("socat", $"pty,raw,echo=0,link={_links[0]} pty,raw,echo=0,link={_links[1]}");
    while (!Array.TrueForAll(_links, File.Exists)) { Thread.Sleep(20); }
    _port = new SerialPort(_links[1], 9600);
    _port.Open();
    new Thread(Serve) { IsBackground = true }.Start();
  }

  private void Serve() {
    Byte[] buffer = new Byte[256];
    try {
      while (true) {
        Int32 count = _port.Read(buffer, 0, buffer.Length);
        // a frame ends with a pause on the line
        Thread.Sleep(20);
        while (_port.BytesToRead > 0 && count < buffer.Length) { count += _port.Read(buffer, count, buffer.Length - count); }
        Byte[]? reply = Answer(buffer[..count]);
        if (reply != null) { _port.Write(reply, 0, reply.Length); }
      }
    } catch (Exception) { } // the port closes on Dispose
  }

  /// <summary>The reply to a request frame, or null to stay silent</summary>
  private Byte[]? Answer(Byte[] request) {
    if (request.Length != 8 || request[0] != Registers[0x00] || Checksum(request) != 0) { return null; }
    Int32 function = request[1], address = request[2] << 8 | request[3], value = request[4] << 8 | request[5];
    if (function != 0x03 && function != 0x06) { return null; }
    if (address + (function == 0x03 ? value : 1) > Registers.Length) { return Seal([request[0], (Byte)(function | 0x80), 0x02]); }
    if (function == 0x06) {
      Registers[address] = (UInt16)value;
      if (address == 0x0B) { Registers[0x0A] = (UInt16)value; Registers[0x04] = 1; }
      if (address == 0x0C) { Registers[0x04] = 0; }
      return request;
    }
    List<Byte> reply = new List<Byte> { request[0], 0x03, (Byte)(value * 2) };
    for (Int32 i = address; i < address + value; i++) { reply.Add((Byte)(Registers[i] >> 8)); reply.Add((Byte)Registers[i]); }
    return Seal(reply.ToArray());
  }

  private static Byte[] Seal(Byte[] body) {
    Int32 checksum = Checksum(body);
    return [.. body, (Byte)checksum, (Byte)(checksum >> 8)];
  }

  private static Int32 Checksum(IEnumerable<Byte> frame) {
    Int32 register = 0xFFFF;
    foreach (Byte b in frame) {
      register ^= b;
      for (Int32 bit = 0; bit < 8; bit++) { register = register >> 1 ^ (register & 1) * 0xA001; }
    }
    return register;
  }

  public void Dispose() {
    _port.Close();
    if (!_socat.HasExited) { _socat.Kill(); }
    _socat.WaitForExit();
    Array.ForEach(_links, File.Delete);
  }
}
