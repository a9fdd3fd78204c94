/*
 * Immutable record, compared by value, pairing an icon kind, revision flag, count and word.
 */
namespace ValdaTec.ViewModels;

public sealed record BoardSummaryLine(CheckIconKind Icon, bool Revision, int Count, string Word);
