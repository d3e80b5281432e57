using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

/// <summary>
/// Maps each known colour name of System.Drawing to its "#RRGGBB" code; names are matched case-insensitively.
/// </summary>
public static class ColourChart
{
    public static readonly IReadOnlyDictionary<string, string> Colours = new ReadOnlyDictionary<string, string>(
        Enum.GetValues(typeof(KnownColor)).Cast<KnownColor>().Select(Color.FromKnownColor).ToDictionary(
            colour => colour.Name, colour => string.Format("#{0:X2}{1:X2}{2:X2}", colour.R, colour.G, colour.B),
            StringComparer.OrdinalIgnoreCase));
}
