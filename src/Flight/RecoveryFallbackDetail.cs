/*
 * Builds a short, bounded description of an exception for a recovery fallback row: the chain of
 * exception type names, HResults for IOExceptions and scrubbed messages, followed by an " @ site
 * via frame" location. Describe joins that chain text with the result of Where and truncates each
 * part so the total fits MaxChars. Where walks the chain root cause first and names methods
 * through Name, which folds angle-bracket nested types into the enclosing method and returns null
 * for anything SafeName rejects. Scrub replaces path-like text with <path> and collapses
 * whitespace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ValdaTec.Flight;

/// <summary>
/// The sanitized, low-cardinality detail for a recovery fallback row.
/// </summary>
internal static partial class RecoveryFallbackDetail
{
    /// <summary>
    /// Limit on the whole Describe result, including the location suffix.
    /// </summary>
    internal const int MaxChars = 240;
    /// <summary>
    /// The location is capped at 150 characters, so the chain text always keeps at least 90.
    /// </summary>
    private const int MaxFrameChars = 150;
    private const string OurNamespace = "ValdaTec.";

    public static string Describe(Exception ex)
    {
        var sb = new StringBuilder();
        // The check runs before each append, so the last exception added can push the text past
        // 240; the truncation below trims it back.
        for (var e = ex; e is not null && sb.Length < MaxChars; e = e.InnerException)
        {
            if (sb.Length > 0)
                sb.Append(" <- ");
            sb.Append(e.GetType().Name);
            // Only a nonzero HResult on an IOException is shown, as eight uppercase hex digits;
            // for example, 32 prints as 0x00000020.
            if (e is IOException { HResult: not 0 } io)
                sb.Append($" 0x{io.HResult:X8}");
            var message = Scrub(e.Message);
            if (message.Length > 0)
                sb.Append(": ").Append(message);
        }

        var head = sb.ToString();
        var where = Where(ex);
        // A 160-character location becomes its first 149 characters plus "…", exactly 150.
        if (where.Length > MaxFrameChars)
            where = where[..(MaxFrameChars - 1)] + "…";
        // The chain text gets whatever the location leaves: with a 150-character location the
        // budget is 90, so a 120-character chain becomes 89 characters plus "…" and the result is
        // exactly 240.
        var headBudget = MaxChars - where.Length;
        if (head.Length > headBudget)
            head = head[..(headBudget - 1)] + "…";
        return head + where;
    }

    /// <summary>
    /// A sanitized method identity, enclosing type first, with wrapper
    /// handling: the root cause's own site first, falling back to the first
    /// <c>ValdaTec.*</c> frame anywhere in the chain. Names pass only
    /// the dotted-byte filter; internals that throw sanitized.
    /// </summary>
    internal static string Where(Exception ex)
    {
        // At most 16 exceptions are collected from the outermost inward, then reversed so the
        // innermost comes first.
        var chain = new List<Exception>();
        for (Exception? e = ex; e is not null && chain.Count < 16; e = e.InnerException)
            chain.Add(e);
        chain.Reverse();

        string? frame = null;
        string? ours = null;
        foreach (var e in chain)
        {
            MethodBase? direct = null;
            // Reading TargetSite can throw, which is treated as having no site.
            try { direct = e.TargetSite; }
            catch { }
            var frames = SafeFrames(e);
            // The site comes from the innermost exception that can be named, using its TargetSite
            // first and otherwise its top stack frame.
            frame ??= Name(direct) ?? (frames.Count > 0 ? Name(frames[0]) : null);
            // Searches every frame of the chain, innermost exception first, for the first name in
            // the ValdaTec namespace.
            ours ??= frames
                .Select((Func<MethodBase, string?>)Name)
                .FirstOrDefault(n => n is not null && n.StartsWith(OurNamespace, StringComparison.Ordinal));
            if (frame is not null && ours is not null)
                break;
        }

        // An empty result makes Describe add no location at all.
        if (frame is null)
            return ours is null ? "" : " @ " + ours;
        // The "via" part is added only when the first ValdaTec frame differs from the site itself.
        return ours is not null && ours != frame ? " @ " + frame + " via " + ours : " @ " + frame;
    }

    private static List<MethodBase> SafeFrames(Exception e)
    {
        try
        {
            // Frames whose method cannot be resolved are dropped.
            return new StackTrace(e, false).GetFrames()
                .Select((Func<StackFrame, MethodBase?>)(f => f.GetMethod()))
                .OfType<MethodBase>()
                .ToList();
        }
        catch
        {
            // Any failure while reading the trace gives an empty list instead of an exception.
            return new List<MethodBase>();
        }
    }

    internal static string? Name(MethodBase? m)
    {
        var t = m?.DeclaringType;
        if (t is null)
            return null;
        // For a name such as "<Run>b__0_0" Unmangle yields "Run", so lambdas report their
        // enclosing method.
        var method = Unmangle(m!.Name) ?? m.Name;
        var path = new List<string>();
        for (var d = t; d is not null; d = d.DeclaringType)
        {
            // Angle-bracket types are left out of the path; for MoveNext on the innermost one, a
            // type named "<LoadAsync>d__3" makes the method name "LoadAsync".
            if (d.Name.StartsWith('<'))
            {
                if (m.Name == "MoveNext")
                {
                    var hosted = Unmangle(d.Name);
                    if (hosted is not null && d == t)
                        method = hosted;
                }
            }
            else
            {
                var n = d.Name;
                var tick = n.IndexOf('`');
                // The generic arity suffix is cut, so "Cache`2" becomes "Cache".
                path.Add(tick > 0 ? n[..tick] : n);
            }
        }

        path.Reverse();
        var ns = t.Namespace;
        var name = (string.IsNullOrEmpty(ns) ? "" : ns + ".")
            + string.Join(".", path) + "." + method;
        // Names with any character other than letters, digits, '_', '.' or '+', or longer than 200
        // characters, become null.
        return SafeName().IsMatch(name) ? name : null;
    }

    private static string? Unmangle(string name)
    {
        if (!name.StartsWith('<'))
            return null;
        var end = name.IndexOf('>');
        // At least one character must sit between the brackets, so "<>c" yields null.
        return end > 1 ? name.Substring(1, end - 1) : null;
    }

    internal static string Scrub(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "";
        // Quoted paths first, so the closing quote is not swallowed away.
        var s = QuotedPath().Replace(
            message,
            m => m.Groups[1].Value + "<path>" + m.Groups[1].Value);
        // Any remaining whitespace-free token containing a slash or backslash becomes <path>, so
        // "open C:\data\x.bin failed" becomes "open <path> failed".
        s = BarePath().Replace(s, "<path>");
        return Spaces().Replace(s, " ").Trim();
    }

    /// <summary>
    /// A quote, then quote-free text with at least one slash or backslash, then the same quote;
    /// spaces inside are allowed.
    /// </summary>
    [GeneratedRegex("(['\"])[^'\"]*[\\\\/][^'\"]*\\1")]
    private static partial Regex QuotedPath();

    [GeneratedRegex("(?:[A-Za-z]:[\\\\/]|\\\\\\\\)\\S*|\\S*[\\\\/]\\S*")]
    private static partial Regex BarePath();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex("^[A-Za-z0-9_.+]{1,200}$")]
    private static partial Regex SafeName();
}
