namespace ValdaTec.Controls;

/// <summary>A row FoldStackPanel may fold away when the window is short (StageVm).</summary>
public interface IFoldable
{
    /// <summary>Whether the row may be folded.</summary>
    bool Foldable { get; }

    /// <summary>How many checks the row stands for, counted in the "hidden" note.</summary>
    int CheckCount { get; }
}
