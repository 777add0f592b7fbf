/*
 * Holds a material library manifest entry whose "path" JSON property is normalized to trimmed
 * forward-slash form. The same file also parses size strings such as "2 x 1.5 m" into positive,
 * finite width and height values in metres.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary
{
  internal sealed class MaterialLibraryManifestFile
  {
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    internal void Normalize()
    {
      // A null path becomes empty, and "textures\wood.png " becomes "textures/wood.png".
      Path = (Path ?? string.Empty).Trim().Replace('\\', '/');
    }
  }

  internal static class MaterialLibrarySizeParser
  {
    /// <summary>
    /// Accepts strings like "2x1.5m" or " 2.0 X 3 M ". There is no sign, exponent or comma decimal,
    /// and the trailing "m" is required.
    /// </summary>
    private static readonly Regex SizePattern = new Regex(
      @"^\s*(?<w>\d+(?:\.\d+)?)\s*x\s*(?<h>\d+(?:\.\d+)?)\s*m\s*$",
      RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static bool TryParseSizeInMeters(string input, out double widthMeters, out double heightMeters)
    {
      widthMeters = 0;
      heightMeters = 0;
      var value = (input ?? string.Empty).Trim();
      if (string.IsNullOrWhiteSpace(value))
      {
        return false;
      }

      var match = SizePattern.Match(value);
      if (!match.Success)
      {
        return false;
      }

      // Invariant culture keeps "." as the decimal separator whatever the machine locale is.
      if (!double.TryParse(match.Groups["w"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out widthMeters))
      {
        return false;
      }

      if (!double.TryParse(match.Groups["h"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out heightMeters))
      {
        return false;
      }

      // Zero sizes fail, so "0x2m" returns false. An overlong digit run that parses to infinity
      // also fails, even though the regex matched.
      return widthMeters > 0
        && heightMeters > 0
        && !double.IsNaN(widthMeters)
        && !double.IsInfinity(widthMeters)
        && !double.IsNaN(heightMeters)
        && !double.IsInfinity(heightMeters);
    }
  }
}
