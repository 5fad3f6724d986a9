using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FidoKeyManager.Components;

public static class VersionUtils
{
    /// <summary>
    /// Orders dotted versions part by part as numbers: "1.04.00.0" &gt; "1.03.00.13". Missing parts
    /// count as 0, and so does an empty version.
    /// </summary>
    public static IComparer<string> CompareVersions { get; } = Comparer<string>.Create((x, y) =>
    {
        int[] a = Parts(x), b = Parts(y);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (c != 0)
            {
                return c;
            }
        }

        return 0;
    });

    private static int[] Parts(string? version) =>
        string.IsNullOrEmpty(version) ? [] : version.Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();

    /// <summary>
    /// The first dotted number in a firmware text, such as "1.04.00.13" in "THD89 V1.04.00.13";
    /// "" when there is none.
    /// </summary>
    public static string ExtractVersion(string? text) =>
        text == null ? "" : Regex.Match(text, @"\d+(\.\d+)+").Value;
}
