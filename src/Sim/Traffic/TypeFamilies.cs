namespace ValdaTec.Sim.Traffic;

/// <summary>
/// ICAO types that stand in for one another when no model of the asked type is installed: the
/// variants of one airframe, nearest variant first. Also a few common types per icon class, for
/// an aircraft whose type has no model at all.
/// </summary>
public static class TypeFamilies
{
    private static readonly string[][] Families =
    [
        ["A318", "A319", "A320", "A321", "A19N", "A20N", "A21N"],
        ["B736", "B737", "B738", "B739", "B37M", "B38M", "B39M", "B3XM"],
        ["B712", "B717"],
        ["B752", "B753"],
        ["B762", "B763", "B764"],
        ["B772", "B773", "B77L", "B77W", "B778", "B779"],
        ["B788", "B789", "B78X"],
        ["B741", "B742", "B743", "B744", "B748", "B74S"],
        ["A306", "A30B", "A310"],
        ["A332", "A333", "A338", "A339"],
        ["A342", "A343", "A345", "A346"],
        ["A359", "A35K"],
        ["BCS1", "BCS3"],
        ["E170", "E175", "E75S", "E75L", "E190", "E195", "E290", "E295"],
        ["E135", "E145"],
        ["CRJ1", "CRJ2", "CRJ7", "CRJ9", "CRJX"],
        ["DH8A", "DH8B", "DH8C", "DH8D"],
        ["AT43", "AT45", "AT46", "AT72", "AT75", "AT76"],
        ["MD81", "MD82", "MD83", "MD87", "MD88", "MD90"],
        ["SU95", "SU9S"],
        ["C152", "C172", "C182", "P28A"],
    ];

    private static readonly Dictionary<string, string[]> ByClass = new(StringComparer.Ordinal)
    {
        ["narrowbody"] = ["A320", "B738"],
        ["twin-wide"] = ["B77W", "A333", "B789"],
        ["quad-wide"] = ["B744", "A346"],
        ["a380"] = ["A388"],
        ["tri-wide"] = ["MD11"],
        ["rear-twin"] = ["CRJ9", "E145", "MD82"],
        ["turboprop-regional"] = ["AT76", "DH8D"],
        ["turboprop-single"] = ["C208"],
        ["turboprop-twin-small"] = ["DHC6", "BE20"],
        ["bizjet"] = ["C56X", "CL60"],
        ["ga-single"] = ["C172"],
        ["ga-twin"] = ["BE58"],
    };

    /// <summary>The type's family, the type itself first, then its variants by how near they stand in
    /// the family; just the type when it has no family.</summary>
    public static IReadOnlyList<string> Of(string type)
    {
        string t = type.Trim().ToUpperInvariant();
        foreach (var family in Families)
        {
            int at = Array.IndexOf(family, t);
            if (at >= 0) return family.OrderBy(f => Math.Abs(Array.IndexOf(family, f) - at)).ToList();
        }
        return [t];
    }

    /// <summary>Common types of an icon class, best first; empty for an unknown or missing class.</summary>
    public static IReadOnlyList<string> ForClass(string? iconClass)
        => iconClass is not null && ByClass.TryGetValue(iconClass, out var types) ? types : [];
}
