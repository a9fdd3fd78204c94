// Stand-in for the backend: grades a flight from what the program sent about it.
namespace ValdaTec.Stubs.ApiServer;

public static class Grading
{
    /// <summary>Landing rate in fpm and g as magnitudes; null when not known.</summary>
    public readonly record struct Flight(int Minutes, int? Fpm, double? G, double? LoadFactor, List<string> Violations, bool Crashed);

    /// <summary>
    /// 100 less penalties for a hard landing (rate and g) and 5 for each violation; a crash scores
    /// 0. Grades: A from 90, B from 75, C from 60, D from 40, else F. XP: 10 plus the minutes
    /// flown weighted by the score.
    /// </summary>
    public static (int Score, string Grade, int Xp) Grade(Flight f)
    {
        if (f.Crashed) return (0, "F", 0);
        var score = 100
            - f.Fpm switch { > 900 => 50, > 600 => 35, > 400 => 20, > 250 => 8, _ => 0 }
            - f.G switch { > 2.0 => 30, > 1.6 => 15, > 1.35 => 5, _ => 0 }
            - 5 * f.Violations.Count;
        score = Math.Clamp(score, 0, 100);
        var grade = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : score >= 40 ? "D" : "F";
        return (score, grade, 10 + Math.Max(0, f.Minutes) * score / 100);
    }
}
