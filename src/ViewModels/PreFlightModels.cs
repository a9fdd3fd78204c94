/*
 * Defines immutable view-model records for a pre-flight screen. A stage record carries its display
 * texts, expansion and fold flags, and two read-only lists: one of detailed check rows and one of
 * shorter summary rows. Being records, instances compare by value, and changes are made by
 * building a new instance, for example with a with-expression.
 */
using System.Collections.Generic;

namespace ValdaTec.ViewModels
{
    /// <summary>
    /// Pending comes last, so its underlying value is 3, and an unset StageStatus field defaults to
    /// Pass rather than Pending.
    /// </summary>
    public enum StageStatus { Pass, Warn, Fail, Pending }

    /// <summary>One check row inside a stage.</summary>
    public sealed record CheckRowModel(
        string Key,
        CheckIconKind Icon,
        string Title,
        Tone TitleTone,
        string Note,
        Tone NoteTone,
        string Value,
        string Unit,
        Tone ValueTone,
        string Limit,
        string Chip,
        string Status,
        Tone StatusTone,
        CheckIconKind StatusIcon,
        string Extra,
        ExtraKind ExtraKind);

    /// <summary>A summary row inside a stage.</summary>
    public sealed record WholeRowModel(
        string Key,
        CheckIconKind Icon,
        string Title,
        Tone TitleTone,
        string Value,
        string Unit,
        string Status,
        Tone StatusTone);

    /// <summary>A pre-flight stage holding check rows and summary rows.</summary>
    public sealed record StageModel(
        string Id,
        StageKind Kind,
        string Name,
        bool Expandable,
        bool Expanded,
        string PassText,
        bool PassIcon,
        string RemarkText,
        string Text,
        IReadOnlyList<CheckRowModel> Rows,
        IReadOnlyList<WholeRowModel> WholeRows,
        bool Foldable = false,
        int CheckCount = 0);
}
