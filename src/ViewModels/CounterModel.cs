/*
 * Immutable record, compared by value, pairing an icon kind with a count and word.
 */
namespace ValdaTec.ViewModels;

public sealed record CounterModel(CheckIconKind Icon, int Count, string Word);
