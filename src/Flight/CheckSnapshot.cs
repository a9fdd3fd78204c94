using System.Collections.Generic;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>Cockpit state read for the checks: lights, flaps, gear, spoilers and transponder.
/// A null value means the state is not available for the current aircraft.</summary>
public sealed record CockpitView(
	bool? Nav,
	bool? Beacon,
	bool? Taxi,
	bool? Landing,
	bool? Strobe,
	double FlapsPct,
	bool GearDown,
	bool? SpoilersArmed,
	double SpoilersPct,
	bool? XpdrOn,
	int XpdrState,
	int XpdrCode,
	XpdrModeKind? XpdrMode = null);

/// <summary>Immutable snapshot of one tick for the checks and the UI. The live detector state
/// may already be on a later tick by the time a handler reads this snapshot.</summary>
public sealed record CheckSnapshot(
	double T,
	bool Paused,
	Phase Phase,
	IReadOnlySet<Phase> PhasesSeen,
	SimFrame Frame,
	CockpitView Cockpit,
	double GateHeightFt,
	double? AfterLandingLeft,
	bool AfterLandingOnRunway,
	bool Finalized,
	// per-flight check thresholds and the result of each check by its id, frozen with the snapshot
	CheckLimits? Limits,
	IReadOnlyDictionary<string, CheckLiveState>? Checks);
