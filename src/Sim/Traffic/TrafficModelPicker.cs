namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Chooses the sim title an AI aircraft is created with: a live pilot's own model when this sim has
/// it, else the catalogue's best title for the type and airline (its related types after it), else a
/// common type of its icon class, else the player's own aircraft as a stock stand-in. Titles the sim
/// failed to create are not offered again.
/// </summary>
public sealed class TrafficModelPicker
{
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The catalogue chosen from; replaced whole when a scan finishes.</summary>
    public ModelCatalog Catalog { get; set; } = ModelCatalog.Empty;

    /// <summary>A title the sim could not create.</summary>
    public void MarkMissing(string model) => _missing.Add(model);

    /// <summary>The title to create, or null when nothing usable is known.</summary>
    public string? Pick(string? type, string? iconClass, string? ownTitle, string? liveSimTitle,
        string? airlineIcao, string id, out ModelMatch match)
    {
        var catalog = Catalog;
        // A pilot flying a model this sim also has is shown in exactly that model.
        if (Usable(liveSimTitle) && (catalog.Contains(liveSimTitle!)
            || string.Equals(liveSimTitle, ownTitle, StringComparison.OrdinalIgnoreCase)))
        {
            match = ModelMatch.Own;
            return liveSimTitle;
        }
        foreach (var (title, fit) in catalog.Ranked(type, airlineIcao, id))
            if (Usable(title)) { match = fit; return title; }
        // A type with no model at all: a common type of the same shape, never counted as the right type.
        foreach (var stand in TypeFamilies.ForClass(iconClass))
            foreach (var (title, fit) in catalog.Ranked(stand, airlineIcao, id))
                if (Usable(title)) { match = fit with { TypeOk = false }; return title; }
        if (Usable(ownTitle))
        {
            match = ModelMatch.StockFor(airlineIcao ?? "");
            return ownTitle;
        }
        match = default;
        return null;
    }

    private bool Usable(string? title) => !string.IsNullOrWhiteSpace(title) && !_missing.Contains(title);
}
