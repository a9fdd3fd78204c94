namespace ValdaTec.Flight;

/// <summary>Who asked for a filing; the journal stores it as "manual", "configuredAuto" or "internalAutoFile".</summary>
public enum SubmitSource { Manual, ConfiguredAuto, InternalAutoFile }

/// <summary>Why a track skip was refused.</summary>
public enum TrackSkipConflict { DifferentContent, ExistingContent, SnapshotChanged }

/// <summary>Kind of one captured recovery input; stored as its number, so the order is fixed.</summary>
public enum RecoveryInputKind { Frame, Burst, Run, Controls, Crash, Category, CategoryFailure, Runways }
