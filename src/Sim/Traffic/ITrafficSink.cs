using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Приёмник трафика в симуляторе: ставит, двигает и убирает борта.
/// </summary>
public interface ITrafficSink : IDisposable
{
    bool IsReady { get; }
    bool Busy { get; }
    IReadOnlyCollection<string> Ids { get; }
    int Shown { get; }
    void Connect();
    void Create(TrafficItemDto item, string title, string? tail, TrafficPose pose);
    void Move(TrafficItemDto item, TrafficPose pose);
    void Remove(string id);
    void RemoveAll();

    event Action<string, string>? CreateFailed;

    /// <summary>Модель борта выбирает сам приёмник, а не панель.</summary>
    bool PicksOwnModels => false;

    /// <summary>Причина, по которой приёмник не работает, или null.</summary>
    string? Problem => null;

    /// <summary>
    /// Defaults here let a sink implement only the members it needs.
    /// </summary>
    TimeSpan Lead => TimeSpan.Zero;

    bool WantsFastMoves => true;

    /// <summary>Источник стоянок приёмника; null — своего нет.</summary>
    IParkingSource? Parking => null;

    /// <summary>Источник рулёжки приёмника; null — своего нет.</summary>
    ValdaTec.Sim.Traffic.Taxi.ITaxiSource? Taxi => null;

    /// <summary>Подтверждает ли сим сам, что борт показан.</summary>
    bool ConfirmsShown(string id) => false;

    /// <summary>Сим убрал борт сам.</summary>
    event Action<string>? RemovedBySim { add { } remove { } }

    /// <summary>
    /// Empty add/remove accessors mean a sink without this event accepts handlers and never raises
    /// them.
    /// </summary>
    event Action<bool>? EnginesParked { add { } remove { } }

    event Action<string, bool>? ConfigSettled { add { } remove { } }
}
