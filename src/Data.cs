using System.Collections.Generic;

namespace System.IO.Ports.ModBus_RTU;

public enum FunctionCode : Byte {
  ReadHoldingRegister = 0x03,
  PresetSingleRegister = 0x06
}

/// <summary>Modbus RTU message of one exchange: the request written into it, the reply read from it</summary>
public class Data {
  private readonly List<Byte> _request = new List<Byte>();
  private Byte[] _response = Array.Empty<Byte>();
  private Int32 _position;

  public Data(Int32 siteId, FunctionCode code) { _request.Add((Byte)siteId); _request.Add((Byte)code); }

  public void WriteByte(Byte value) { _request.Add(value); }
  public void WriteUInt16(UInt16 value) { WriteByte((Byte)(value >> 8)); WriteByte((Byte)value); }

  public Byte ReadByte() { return _response[_position++]; }
  public UInt16 ReadUInt16() { return (UInt16)(ReadByte() << 8 | ReadByte()); }
  public Int16 ReadInt16() { return (Int16)ReadUInt16(); }

  /// <summary>A reply came, its CRC checks, and its station and function code are the request's</summary>
  public Boolean IsSuccess {
    get { return _response.Length > 4 && Crc(_response) == 0 && _response[0] == _request[0] && _response[1] == _request[1]; }
  }

  /// <summary>Station, function code, body and CRC, low byte first</summary>
  internal Byte[] Frame {
    get {
      UInt16 crc = Crc(_request);
      return [.. _request, (Byte)crc, (Byte)(crc >> 8)];
    }
  }

  /// <summary>Takes the reply frame; reading starts at its data (after the byte count for 0x03)</summary>
  internal void SetResponse(Byte[] response) {
    _response = response;
    _position = response[1] == (Byte)FunctionCode.ReadHoldingRegister ? 3 : 2;
  }

  /// <summary>CRC-16/Modbus; over a whole frame with its CRC it is 0</summary>
  private static UInt16 Crc(IEnumerable<Byte> bytes) {
    UInt16 crc = 0xFFFF;
    foreach (Byte b in bytes) {
      crc ^= b;
      for (Int32 i = 0; i < 8; i++) { crc = (UInt16)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1); }
    }
    return crc;
  }
}

public static class SerialPortExtensions {
  /// <summary>Drops stale input, writes the request and reads the reply into msg; throws TimeoutException when none comes</summary>
  public static void SendAndGetResponse(this SerialPort port, Data msg) {
    port.DiscardInBuffer();
    Byte[] frame = msg.Frame;
    port.Write(frame, 0, frame.Length);
    Byte[] response = new Byte[3];
    port.ReadExactly(response, 0);
    // station, code, then byte count + data + CRC (0x03), address + value + CRC (0x06) or exception code + CRC
    Int32 rest = (response[1] & 0x80) != 0 ? 2 : response[1] == (Byte)FunctionCode.ReadHoldingRegister ? response[2] + 2 : 5;
    Array.Resize(ref response, 3 + rest);
    port.ReadExactly(response, 3);
    msg.SetResponse(response);
  }

  private static void ReadExactly(this SerialPort port, Byte[] buffer, Int32 offset) {
    while (offset < buffer.Length) { offset += port.Read(buffer, offset, buffer.Length - offset); }
  }
}
