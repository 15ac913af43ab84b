/*
 * Stand-in for the Windows Cloud Files API generated bindings (CsWin32): the Windows.Win32.Foundation
 * value types that the Cloud Files calls take and return, with the shapes CsWin32 generates.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

public readonly struct HRESULT(int value)
{
    public readonly int Value = value;
    public bool Succeeded => Value >= 0;
    public bool Failed => Value < 0;

    /// <summary>Throws the exception .NET maps the code to (COMException for the Cloud Files codes).</summary>
    public HRESULT ThrowOnFailure(nint errorInfo = default)
    {
        Marshal.ThrowExceptionForHR(Value, errorInfo);
        return this;
    }
}

public readonly struct NTSTATUS(int value)
{
    public readonly int Value = value;
}

public readonly struct HANDLE(nint value)
{
    public readonly nint Value = value;
    public static explicit operator HANDLE(nint value) => new(value);
}

public readonly unsafe struct PCWSTR(char* value)
{
    public readonly char* Value = value;
    public override string ToString() => new(Value);
}

public readonly struct BOOL(bool value)
{
    public readonly int Value = value ? 1 : 0;
    public static implicit operator bool(BOOL value) => value.Value != 0;
}
