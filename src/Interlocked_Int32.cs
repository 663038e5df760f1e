namespace System.Threading;

/// <summary>Int32 shared between threads, swapped atomically</summary>
public class Interlocked_Int32 {
  private Int32 _value;

  /// <summary>Sets the value and returns the previous one</summary>
  public Int32 Exchange(Int32 value) { return Interlocked.Exchange(ref _value, value); }
}
