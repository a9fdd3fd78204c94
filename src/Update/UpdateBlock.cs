/*
 * Gives the reasons an update can be blocked. None is the default.
 */
using System.Text.Json.Serialization;

namespace ValdaTec.Update;

/// <summary>更新被拦截的原因。</summary>
internal enum UpdateBlock
{
    None,
    /// <summary>正在飞行。</summary>
    Flight,
    /// <summary>模拟器在运行。</summary>
    Sim,
}
