using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Channels;

namespace ValdaTec.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit's source generator supplies the bodies of these partial properties and
        /// raises change notifications, so every setter assignment updates bound views.
        /// </summary>
        [ObservableProperty]
        public partial bool BadgeDeviation { get; set; }

        /// <summary>
        /// The badge number and its unit are separate strings, so each part can be set and bound on
        /// its own.
        /// </summary>
        [ObservableProperty]
        public partial string BadgeSecondsNumber { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string BadgeSecondsUnit { get; set; } = string.Empty;

        [ObservableProperty]
        public partial bool BadgeRemarks { get; set; }

        [ObservableProperty]
        public partial string BadgeRemarksCount { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string ClockText { get; set; } = "00:00";

        [ObservableProperty]
        public partial string SimPillText { get; set; } = "SIM …";

        [ObservableProperty]
        public partial bool SimOnline { get; set; }

        /// <summary>
        /// Index 0 is the first language entry until a value is assigned.
        /// </summary>
        [ObservableProperty]
        public partial int LanguageIndex { get; set; } = 0;

        [ObservableProperty]
        public partial int ThemeIndex { get; set; }

        [ObservableProperty]
        public partial bool IsLowWindow { get; set; }

        /// <summary>
        /// Page starts at its type's default value until navigation assigns one.
        /// </summary>
        [ObservableProperty]
        public partial Page Page { get; set; }

        /// <summary>
        /// Loading and loaded are independent flags. Any code that changes one must set the other
        /// too, or the view can show both states at once.
        /// </summary>
        [ObservableProperty]
        public partial bool StatsLoading { get; set; }

        [ObservableProperty]
        public partial bool StatsLoaded { get; set; }

        [ObservableProperty]
        public partial string StatsError { get; set; } = string.Empty;

        /// <summary>
        /// The "---" placeholders stay visible until statistics are assigned, including after a
        /// failed load unless they are reset.
        /// </summary>
        [ObservableProperty]
        public partial string StatsRank { get; set; } = "---";

        [ObservableProperty]
        public partial double StatsRankProgress { get; set; }

        [ObservableProperty]
        public partial string StatsRankHint { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string StatsHours { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsFlights { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsLandings { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsXp { get; set; } = "--- XP";

        [ObservableProperty]
        public partial string StatsAvgScore { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsAvgLanding { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsBestLanding { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsFlights30d { get; set; } = "--- (30d)";

        [ObservableProperty]
        public partial string StatsAirline { get; set; } = "---";

        [ObservableProperty]
        public partial string StatsMemberSince { get; set; } = "Since ---";

        /// <summary>
        /// The four stage flags are independent booleans with nothing enforcing exclusivity.
        /// Exactly one should be set at a time to show a single stage.
        /// </summary>
        [ObservableProperty]
        public partial bool ShowWaiting { get; set; }

        [ObservableProperty]
        public partial bool ShowReady { get; set; }

        [ObservableProperty]
        public partial bool ShowInProgress { get; set; }

        [ObservableProperty]
        public partial bool ShowFinished { get; set; }

        [ObservableProperty]
        public partial string FlightNumber { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string RouteText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string AircraftText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string AltText { get; set; } = string.Empty;
    }
}
