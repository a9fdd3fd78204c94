namespace ValdaTec.Scenery;

/// <summary>Найденный пакет: исходный распакованный каталог и имя для установки.</summary>
public sealed record SceneryPackage(string Source, string Name);
