/*
 * Declares the enums that view models use to choose banner and strip kinds, check submit progress
 * and source, row icons, stage cells, extra rows, color tone and the main page. None of them sets
 * explicit values, so each member's number follows its position.
 */
namespace ValdaTec.ViewModels;

/// <summary>播报条的种类。</summary>
public enum BoardKind { NoSim, NotStarted, Calm, Deviation, Remark, Deadline, Summary, LinkLost }

/// <summary>逐项检查的条带种类。</summary>
public enum StripKind { None, Deviation, Remark, Monitoring, Summary }

/// <summary>每一项检查的提交进度(进行中 / 排队 / 失败)。</summary>
public enum CheckSubmitState { None, Submitting, Queued, Failed }

/// <summary>逐项检查的来源。</summary>
public enum CheckSource { None, Preview, Recording, Monitoring }

/// <summary>行图标的种类。</summary>
public enum CheckIconKind { Upcoming, Judged, Passed, Deviation, Remark, NotApplicable, Soft, None, Clock }

/// <summary>逐项检查阶段格的形态。</summary>
public enum StageKind { Now, Past, PastGroup, Upcoming, Unseen, Plain, Whole }

/// <summary>附加行的种类。</summary>
public enum ExtraKind { None, Recovered, Revised }

/// <summary>逐项检查的着色。</summary>
public enum Tone
{
    /// <summary>
    /// Text is at position 0, so it is the default Tone.
    /// </summary>
    Text,
    Secondary,
    Tertiary,
    Accent,
    Success,
    Warning,
    Error,
    Muted,
    Faint,
}

/// <summary>
/// 主内容视图。
/// </summary>
public enum Page
{
    /// <summary>
    /// Home is at position 0, so it is the default Page.
    /// </summary>
    Home, Checks, Flights, Stats, Monitoring, Settings, About,
}
