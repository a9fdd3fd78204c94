using ValdaTec.Api;

namespace ValdaTec.Scenery;

/// <summary>Чем кончилась задача очереди.</summary>
public enum SceneryResult { Installed, AlreadyInstalled, Failed, Deferred, Taken }

/// <summary>Итог установки: код ошибки (SceneryError) у сбоя, куда легло, и итоговый отчёт,
/// который сервер ещё не принял (досылает очередь).</summary>
public sealed record SceneryOutcome(SceneryResult Result, string? Error,
    SceneryTarget? Target = null, SceneryJobReportReq? PendingFinal = null);

/// <summary>Стадия (DOWNLOADING / INSTALLING / INSTALLED — тексты scenery.stage.*) и процент для шапки.</summary>
public sealed record SceneryProgress(string Stage, int Percent);

/// <summary>Системное уведомление об исходе установки.</summary>
public interface ISceneryNotifier
{
    void Show(string title, string body);
}

/// <summary>Вид пакета X-Plane — определяет место строки в scenery_packs.ini.</summary>
public enum XPlanePackKind { Airport, Mesh, Other }

/// <summary>Ответ на отчёт о задаче: принят, задача потеряна (404/409), нет связи.</summary>
internal enum ReportResult { Ok, Lost, NetError }
