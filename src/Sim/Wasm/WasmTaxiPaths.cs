using System.Runtime.InteropServices;

namespace ValdaTec.Sim.Wasm;

/// <summary>
/// wasm 响应里的单个浮点值。
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WasmFloatValue { public float Value; }

/// <summary>
/// wasm 响应里的定长字符串。
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WasmRespString
{
    /// <summary>
    /// The fixed 1024-character field keeps the struct layout matching the packed wasm response.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
    public string Data;
}
