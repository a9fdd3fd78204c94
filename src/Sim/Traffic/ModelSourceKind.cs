namespace ValdaTec.Sim.Traffic;

/// <summary>
/// 资产来源的三分法。只管谁提供、不管发现 / 索引。
/// </summary>
public enum ModelSourceKind
{
    /// <summary>Marketplace 官方包。</summary>
    Package,
    /// <summary>Community 下的手工文件夹。</summary>
    Folder,
    /// <summary><c>.vmr</c> 映射。</summary>
    Vmr,
}
