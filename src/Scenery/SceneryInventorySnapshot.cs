using ValdaTec.Api;

namespace ValdaTec.Scenery;

/// <summary>Тело запроса описи сценариев вместе с его подписью, числом папок
/// каждого симулятора и списком удалённого.</summary>
public sealed record SceneryInventorySnapshot(
    SceneryInventoryReq Req,
    string Signature,
    int MsfsFolders, int XPlaneFolders,
    IReadOnlyList<string> Removed);
