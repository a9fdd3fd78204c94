namespace ValdaTec.Sim.Pmdg;

/// <summary>
/// 当前飞的是哪种 PMDG 机型(只有已支持的两种)。<see cref="None"/> 即"非 PMDG 机型"。
/// </summary>
public enum PmdgModel
{
    /// <summary>
    /// Zero is the default value, so an uninitialised field reads as a non-PMDG aircraft.
    /// </summary>
    None = 0,
    /// <summary>波音 737-NG 全系,PMDG NG3 SDK。</summary>
    Ng3 = 1,
    /// <summary>波音 777。</summary>
    B777 = 2,
}
