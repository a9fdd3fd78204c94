/*
 * Two one-way Avalonia value converters for bindings: the first tells whether a bound string
 * equals the string passed as converter parameter, the second whether a bound int is above zero.
 * Each offers a shared Instance and throws on ConvertBack.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace ValdaTec.Views;

public sealed class HistoryGradeToneMatch : IValueConverter
{
    public static readonly HistoryGradeToneMatch Instance = new();

    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) =>
        value is string grade &&
        parameter is string tone &&
        grade == tone;

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotSupportedException();
}

public sealed class HistoryHasRows : IValueConverter
{
    public static readonly HistoryHasRows Instance = new();

    /// <summary>
    /// Anything that is not a boxed int, null included, gives false; a count of 0 gives false and 3
    /// gives true.
    /// </summary>
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) =>
        value is int count &&
        count > 0;

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotSupportedException();
}
