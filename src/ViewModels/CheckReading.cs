/*
 * Groups a reading's value and unit with its limit value, unit and text, plus an observation, all
 * as strings.
 */
using Avalonia.Controls;

namespace ValdaTec.ViewModels
{
       /// <summary>
       /// As a record it compares by value; the last four parameters are optional and default to
       /// null.
       /// </summary>
       public sealed record CheckReading(string Value, string Unit, string LimitValue, string LimitUnit, string LimitText, string Obs,
                                         string? CtxCaption = null, string? CtxValue = null, string? CtxUnit = null, string? LimitCaption = null);
}
