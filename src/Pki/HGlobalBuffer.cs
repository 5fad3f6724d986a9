using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FidoKeyManager.Pki;

/// <summary>
/// Native memory from AllocHGlobal, freed on Dispose. Zero when made from a null string.
/// </summary>
public sealed class HGlobalBuffer : IDisposable
{
    public nint Handle { get; private set; }
    public int Size { get; }

    public HGlobalBuffer(int size)
    {
        Size = size;
        Handle = size > 0 ? Marshal.AllocHGlobal(size) : IntPtr.Zero;
    }

    public static implicit operator nint(HGlobalBuffer buffer) => buffer.Handle;

    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
            Marshal.FreeHGlobal(Handle);
        Handle = IntPtr.Zero;
    }
}

public static class HGlobalBufferExtensions
{
    /// <summary>
    /// Copies the UTF-8 bytes of the text into a zero-filled native buffer of at least size bytes that
    /// always ends in a NUL; a longer text gets a buffer of its length plus the NUL and is never cut.
    /// </summary>
    public static HGlobalBuffer ToHGlobalPtr(this string? text, int size = 0)
    {
        if (text == null)
            return new HGlobalBuffer(0);
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        var buffer = new HGlobalBuffer(Math.Max(size, bytes.Length + 1));
        byte[] data = new byte[buffer.Size];
        bytes.CopyTo(data, 0);
        Marshal.Copy(data, 0, buffer.Handle, data.Length);
        return buffer;
    }
}
