/*
 * Maps each requested layer color to a distinct named CSS color by converting sRGB to CIE Lab and
 * measuring squared Euclidean distance there. AssignColors builds a layer-by-palette distance
 * matrix in which excluded pairs hold double.MaxValue. It then orders the layers by how clearly
 * each prefers one entry. Each layer in turn gets the closest unused entry that keeps a Lab gap
 * from the entries already given, with that gap relaxed step by step and plain nearest choices as
 * fallbacks. The palette is built once through a Lazy and shared by every call, and the debug
 * helpers and ResolveClosestColorName apply the same distance and exclusion rules to it.
 */
using System;
using System.Collections.Generic;

namespace RhinoBanana.Adapters.Web
{
    /// <summary>
    /// Holds no mutable state beyond the lazily built palette; every method works only on its
    /// arguments and local arrays.
    /// </summary>
    internal static class LayerColorPalette
    {
        /// <summary>
        /// D65 reference white in XYZ, used by ToLab to normalize X, Y and Z before the Lab
        /// transform.
        /// </summary>
        private const double WhitePointX = 0.95047;
        private const double WhitePointY = 1.0;
        private const double WhitePointZ = 1.08883;
        /// <summary>
        /// Amount FindBestUnusedCandidate lowers the required separation on each retry; from a
        /// target of 28 the passes use 28, 26, ..., 2, 0.
        /// </summary>
        private const double SeparationRelaxStepDeltaE = 2.0;
        /// <summary>
        /// Floor of the per-pair separation: together with SimilarColorScale, two layers whose
        /// requested colors are dE 10 apart need palette picks at least 4 + 10 * 0.35 = 7.5 apart,
        /// unless the global target is lower.
        /// </summary>
        private const double SimilarColorBaseMinDeltaE = 4.0;
        private const double SimilarColorScale = 0.35;
        /// <summary>
        /// Largest allowed gap between the highest and lowest RGB channel for a color to count as
        /// near neutral: (120, 124, 128) has a gap of 8 and counts, while (120, 124, 129) does not.
        /// </summary>
        private const int NeutralChannelSpreadThreshold = 8;
        /// <summary>
        /// Lazy with default thread safety, so the list is built once on first use and then shared
        /// by all callers.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<CssColor>> CssColors = new(BuildCssColors);
        /// <summary>
        /// Case-insensitive ordinal comparison, used both for the reserved-name check and for debug
        /// lookups by name.
        /// </summary>
        private static readonly StringComparer PaletteNameComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Returns one assignment per request in request order, or an empty array on null or empty
        /// input. Layers are processed in a different order, and that order matters: earlier layers
        /// claim entries first, and later ones must keep their distance from those picks.
        /// </summary>
        internal static IReadOnlyList<LayerColorAssignment> AssignColors(
            IReadOnlyList<LayerColorRequest> layerRequests)
        {
            if (layerRequests == null || layerRequests.Count == 0)
            {
                return Array.Empty<LayerColorAssignment>();
            }

            var paletteEntries = CssColors.Value;
            if (paletteEntries.Count == 0)
            {
                return Array.Empty<LayerColorAssignment>();
            }

            var layerCount = layerRequests.Count;
            var paletteCount = paletteEntries.Count;
            var paletteLabs = new LabColor[paletteCount];
            var paletteNeutral = new bool[paletteCount];
            var layerLabs = new LabColor[layerCount];
            // Palette Lab values and neutral flags are computed once per call, so the
            // layer-by-palette loops below only compare numbers.
            for (var p = 0; p < paletteCount; p++)
            {
                paletteLabs[p] = ToLab(paletteEntries[p].Color);
                paletteNeutral[p] = IsNearNeutral(paletteEntries[p].Color);
            }

            // Squared Lab distance from each layer's request to each entry. double.MaxValue marks
            // a forbidden pair; every selector below compares with a strict less-than against a
            // MaxValue start, so such entries are never picked, except through
            // FindNearestCandidate's default of index 0.
            var sourceDistanceSq = new double[layerCount, paletteCount];
            for (var l = 0; l < layerCount; l++)
            {
                var sourceColor = layerRequests[l].PreferredColor;
                var sourceLab = ToLab(sourceColor);
                layerLabs[l] = sourceLab;
                var sourceNeutral = IsNearNeutral(sourceColor);
                for (var p = 0; p < paletteCount; p++)
                {
                    // The reserved name is excluded for every layer, even one asking for pure
                    // black, which then gets its nearest neutral entry instead.
                    if (IsReservedPaletteName(paletteEntries[p].Name))
                    {
                        sourceDistanceSq[l, p] = double.MaxValue;
                        continue;
                    }

                    // A near-neutral request may only map to near-neutral entries, while a
                    // chromatic request may still map to a neutral one.
                    if (sourceNeutral && !paletteNeutral[p])
                    {
                        sourceDistanceSq[l, p] = double.MaxValue;
                        continue;
                    }

                    sourceDistanceSq[l, p] = LabDistanceSq(sourceLab, paletteLabs[p]);
                }
            }

            var layerOrder = BuildAssignmentOrder(sourceDistanceSq, layerCount, paletteCount);
            var usedPaletteIndexes = new bool[paletteCount];
            var assignedPaletteByLayer = new int[layerCount];
            // -1 marks a layer not yet assigned; IsColorSeparated skips such layers, so only
            // earlier picks constrain later ones.
            for (var l = 0; l < assignedPaletteByLayer.Length; l++)
            {
                assignedPaletteByLayer[l] = -1;
            }

            // The target gap depends only on how many layers there are, not on their colors.
            var targetMinSeparation = ComputeTargetMinDeltaE(layerCount);
            for (var orderIndex = 0; orderIndex < layerOrder.Count; orderIndex++)
            {
                var layerIndex = layerOrder[orderIndex];
                // First choice: the nearest unused entry that keeps the required Lab gap from
                // every entry already assigned, with the gap relaxed until some entry fits.
                var selectedPaletteIndex = FindBestUnusedCandidate(
                    layerIndex,
                    sourceDistanceSq,
                    paletteLabs,
                    layerLabs,
                    usedPaletteIndexes,
                    assignedPaletteByLayer,
                    targetMinSeparation);
                // The fallbacks widen the search, first to the nearest unused entry regardless of
                // separation, then to the nearest entry even if another layer already holds it.
                // With more layers than usable entries, colors therefore repeat instead of the
                // call failing.
                if (selectedPaletteIndex < 0)
                {
                    selectedPaletteIndex = FindNearestUnusedCandidate(
                        layerIndex,
                        sourceDistanceSq,
                        usedPaletteIndexes);
                }

                if (selectedPaletteIndex < 0)
                {
                    selectedPaletteIndex = FindNearestCandidate(layerIndex, sourceDistanceSq);
                }

                // Recorded before the next layer is processed so that its separation check sees
                // this pick; marking the entry used removes it from later unused-only searches.
                assignedPaletteByLayer[layerIndex] = selectedPaletteIndex;
                if (selectedPaletteIndex >= 0 && selectedPaletteIndex < usedPaletteIndexes.Length)
                {
                    usedPaletteIndexes[selectedPaletteIndex] = true;
                }
            }

            var assignments = new List<LayerColorAssignment>(layerCount);
            // Output follows the caller's order, not the processing order from
            // BuildAssignmentOrder.
            for (var layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                var selectedPaletteIndex = assignedPaletteByLayer[layerIndex];
                // Any out-of-range index left here is replaced by the layer's nearest entry, so
                // indexing paletteEntries below stays in bounds.
                if (selectedPaletteIndex < 0 || selectedPaletteIndex >= paletteCount)
                {
                    selectedPaletteIndex = FindNearestCandidate(layerIndex, sourceDistanceSq);
                }

                var selectedColor = paletteEntries[selectedPaletteIndex];
                // The color, hex text and name all come from the palette entry, not from the
                // requested color.
                assignments.Add(new LayerColorAssignment(
                    layerRequests[layerIndex].Id,
                    selectedColor.Color,
                    ToHex(selectedColor.Color),
                    selectedColor.Name));
            }

            return assignments;
        }

        /// <summary>
        /// Builds a space-separated report of "name=#RRGGBB" or "name=missing" for each requested
        /// name, in request order. Names are trimmed, blank ones are skipped, and matching ignores
        /// case. A fixed status string comes back when the palette is empty, no names were passed,
        /// or all of them were blank.
        /// </summary>
        internal static string DescribeNamedPaletteEntriesForDebug(params string[] names)
        {
            var palette = CssColors.Value;
            if (palette.Count == 0)
            {
                return "palette=empty";
            }

            if (names == null || names.Length == 0)
            {
                return "palette=no-names-requested";
            }

            var parts = new List<string>(names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                var name = (names[i] ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var found = false;
                // Stops at the first entry with a matching name.
                for (var p = 0; p < palette.Count; p++)
                {
                    var entry = palette[p];
                    if (!PaletteNameComparer.Equals(entry.Name, name))
                    {
                        continue;
                    }

                    parts.Add($"{name}={ToHex(entry.Color)}");
                    found = true;
                    break;
                }

                if (!found)
                {
                    parts.Add($"{name}=missing");
                }
            }

            return parts.Count == 0
                ? "palette=no-valid-names"
                : string.Join(" ", parts);
        }

        /// <summary>
        /// Lists up to maxCount entries closest to sourceColor, applying the same exclusions as
        /// AssignColors (the reserved name, and neutral-only entries for a neutral source),
        /// formatted as "rank:Name=#RRGGBB(dE=x)". Used entries and separation are ignored, so the
        /// list shows what a lone layer would see.
        /// </summary>
        internal static string DescribeNearestCandidatesForDebug(
            System.Drawing.Color sourceColor,
            int maxCount)
        {
            var palette = CssColors.Value;
            if (palette.Count == 0)
            {
                return "nearest=empty-palette";
            }

            // A zero or negative maxCount still lists one candidate.
            maxCount = Math.Max(1, maxCount);
            var sourceLab = ToLab(sourceColor);
            var sourceNeutral = IsNearNeutral(sourceColor);
            var distances = new List<(string Name, System.Drawing.Color Color, double DistanceSq)>(palette.Count);
            for (var p = 0; p < palette.Count; p++)
            {
                var entry = palette[p];
                if (IsReservedPaletteName(entry.Name))
                {
                    continue;
                }

                if (sourceNeutral && !IsNearNeutral(entry.Color))
                {
                    continue;
                }

                distances.Add((
                    entry.Name,
                    entry.Color,
                    LabDistanceSq(sourceLab, ToLab(entry.Color))));
            }

            // Equal distances are ordered by name, so same-color aliases list in a fixed order,
            // e.g. DarkGray before DarkGrey.
            distances.Sort((a, b) =>
            {
                var compare = a.DistanceSq.CompareTo(b.DistanceSq);
                if (compare != 0)
                {
                    return compare;
                }

                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            if (distances.Count == 0)
            {
                return "nearest=no-candidates";
            }

            var count = Math.Min(maxCount, distances.Count);
            var parts = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                var item = distances[i];
                // dE is the square root of the stored squared distance, i.e. the CIE76 difference,
                // printed with up to three decimals.
                var deltaE = Math.Sqrt(item.DistanceSq);
                parts.Add($"{i + 1}:{item.Name}={ToHex(item.Color)}(dE={deltaE:0.###})");
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// On each pass, returns the unused entry closest to the layer's request that passes
        /// IsColorSeparated. The first pass that finds any entry wins, so a nearer color that
        /// breaks the gap loses to a farther one that keeps it. Returns -1 when no pass finds an
        /// entry with a finite distance.
        /// </summary>
        private static int FindBestUnusedCandidate(
            int layerIndex,
            double[,] sourceDistanceSq,
            IReadOnlyList<LabColor> paletteLabs,
            IReadOnlyList<LabColor> layerLabs,
            IReadOnlyList<bool> used,
            IReadOnlyList<int> assignedPaletteByLayer,
            double targetMinSeparation)
        {
            // Even targets end with a pass at exactly 0, where the gap test only forbids reusing
            // an assigned entry. A target of 9 runs 9, 7, 5, 3, 1 and stops, so its loosest pass
            // still demands a gap of 1.
            for (var separation = targetMinSeparation; separation >= 0.0; separation -= SeparationRelaxStepDeltaE)
            {
                var best = -1;
                var bestDistance = double.MaxValue;
                for (var p = 0; p < used.Count; p++)
                {
                    if (used[p])
                    {
                        continue;
                    }

                    if (!IsColorSeparated(layerIndex, p, separation, paletteLabs, layerLabs, assignedPaletteByLayer))
                    {
                        continue;
                    }

                    // Strict less-than means ties go to the lower palette index, and MaxValue
                    // entries are never chosen.
                    var d = sourceDistanceSq[layerIndex, p];
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = p;
                    }
                }

                if (best >= 0)
                {
                    return best;
                }
            }

            return -1;
        }

        /// <summary>
        /// Fails if any assigned layer holds the same entry, or if the two palette colors are
        /// closer than a gap that depends on how far apart the two layers' requests were. Layers
        /// that asked for similar colors may thus get similar picks, while unrelated layers are
        /// pushed up to minSeparation apart. The current layer is still -1 here, so it is skipped.
        /// </summary>
        private static bool IsColorSeparated(
            int layerIndex,
            int candidatePaletteIndex,
            double minSeparation,
            IReadOnlyList<LabColor> paletteLabs,
            IReadOnlyList<LabColor> layerLabs,
            IReadOnlyList<int> assignedPaletteByLayer)
        {
            for (var i = 0; i < assignedPaletteByLayer.Count; i++)
            {
                var assignedPaletteIndex = assignedPaletteByLayer[i];
                if (assignedPaletteIndex < 0)
                {
                    continue;
                }

                if (assignedPaletteIndex == candidatePaletteIndex)
                {
                    return false;
                }

                // The requested-color gap is needed as a real dE for the scaling, while the
                // palette gap is compared squared against the squared threshold.
                var sourceDeltaE = Math.Sqrt(LabDistanceSq(layerLabs[layerIndex], layerLabs[i]));
                var pairSeparation = ComputePairMinSeparation(minSeparation, sourceDeltaE);
                var pairMinSeparationSq = pairSeparation * pairSeparation;
                if (LabDistanceSq(paletteLabs[candidatePaletteIndex], paletteLabs[assignedPaletteIndex]) < pairMinSeparationSq)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The result is the smaller of the global gap and 4 + 0.35 × the source gap: for a global
        /// gap of 28, sources dE 0 apart give 4, dE 20 apart give 11, and dE 100 apart give min(28,
        /// 39) = 28. Max guards against a negative source gap.
        /// </summary>
        private static double ComputePairMinSeparation(double globalMinSeparation, double sourceDeltaE)
        {
            var perPairMinSeparation = SimilarColorBaseMinDeltaE + (Math.Max(0.0, sourceDeltaE) * SimilarColorScale);
            return Math.Min(globalMinSeparation, perPairMinSeparation);
        }

        /// <summary>
        /// Ignores separation and returns the unused entry with the lowest finite distance, with
        /// ties going to the lower index. Returns -1 when every unused entry is excluded or all
        /// entries are used.
        /// </summary>
        private static int FindNearestUnusedCandidate(
            int layerIndex,
            double[,] sourceDistanceSq,
            IReadOnlyList<bool> used)
        {
            var best = -1;
            var bestDistance = double.MaxValue;
            for (var p = 0; p < used.Count; p++)
            {
                if (used[p])
                {
                    continue;
                }

                var d = sourceDistanceSq[layerIndex, p];
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = p;
                }
            }

            return best;
        }

        /// <summary>
        /// Ignores use entirely. Because it starts at index 0, it always returns a valid index,
        /// even when every distance is MaxValue.
        /// </summary>
        private static int FindNearestCandidate(int layerIndex, double[,] sourceDistanceSq)
        {
            var paletteCount = sourceDistanceSq.GetLength(1);
            var best = 0;
            var bestDistance = double.MaxValue;
            for (var p = 0; p < paletteCount; p++)
            {
                var d = sourceDistanceSq[layerIndex, p];
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = p;
                }
            }

            return best;
        }

        /// <summary>
        /// Ranks layers by the gap between their best and second-best squared distance, largest
        /// first, so that a layer with one clear favorite secures it before layers that would be
        /// nearly as well served by another entry. Ties put the layer farther from any entry first.
        /// List.Sort is not stable, so layers equal on both keys may come out in any order.
        /// </summary>
        private static List<int> BuildAssignmentOrder(
            double[,] sourceDistanceSq,
            int layerCount,
            int paletteCount)
        {
            var ranked = new List<(int LayerIndex, double Spread, double BestDistance)>(layerCount);
            for (var l = 0; l < layerCount; l++)
            {
                var best = double.MaxValue;
                var second = double.MaxValue;
                for (var p = 0; p < paletteCount; p++)
                {
                    var d = sourceDistanceSq[l, p];
                    if (d < best)
                    {
                        second = best;
                        best = d;
                    }
                    else if (d < second)
                    {
                        second = d;
                    }
                }

                // Example: a best of 25 and a second of 100 give a spread of 75 in squared units.
                // A layer with fewer than two finite distances gets MaxValue and goes to the
                // front.
                var spread = second < double.MaxValue ? second - best : double.MaxValue;
                ranked.Add((l, spread, best));
            }

            ranked.Sort((a, b) =>
            {
                var spreadCompare = b.Spread.CompareTo(a.Spread);
                if (spreadCompare != 0)
                {
                    return spreadCompare;
                }

                return b.BestDistance.CompareTo(a.BestDistance);
            });

            var order = new List<int>(layerCount);
            for (var i = 0; i < ranked.Count; i++)
            {
                order.Add(ranked[i].LayerIndex);
            }

            return order;
        }

        /// <summary>
        /// The required gap shrinks as the layer count grows, because every pick must keep it from
        /// all earlier picks: 6 layers use 28, 10 use 24, 30 use 16, and 200 use 9.
        /// </summary>
        private static double ComputeTargetMinDeltaE(int layerCount)
        {
            if (layerCount <= 6)
            {
                return 28.0;
            }

            if (layerCount <= 12)
            {
                return 24.0;
            }

            if (layerCount <= 24)
            {
                return 20.0;
            }

            if (layerCount <= 48)
            {
                return 16.0;
            }

            if (layerCount <= 96)
            {
                return 12.0;
            }

            return 9.0;
        }

        /// <summary>
        /// Standard sRGB to linear RGB to XYZ (D65) to CIE L*a*b* conversion, with alpha ignored.
        /// Black gives (0, 0, 0), and white gives L near 100 with a and b near 0.
        /// </summary>
        private static LabColor ToLab(System.Drawing.Color color)
        {
            var r = SrgbToLinear(color.R / 255d);
            var g = SrgbToLinear(color.G / 255d);
            var b = SrgbToLinear(color.B / 255d);

            var x = (0.4124564 * r) + (0.3575761 * g) + (0.1804375 * b);
            var y = (0.2126729 * r) + (0.7151522 * g) + (0.0721750 * b);
            var z = (0.0193339 * r) + (0.1191920 * g) + (0.9503041 * b);

            var fx = PivotLab(x / WhitePointX);
            var fy = PivotLab(y / WhitePointY);
            var fz = PivotLab(z / WhitePointZ);

            var L = (116.0 * fy) - 16.0;
            var a = 500.0 * (fx - fy);
            var bStar = 200.0 * (fy - fz);
            return new LabColor(L, a, bStar);
        }

        /// <summary>
        /// Inverse sRGB transfer curve on a 0..1 channel: a linear segment up to 0.04045 and a 2.4
        /// power curve above it.
        /// </summary>
        private static double SrgbToLinear(double channel)
        {
            if (channel <= 0.04045)
            {
                return channel / 12.92;
            }

            return Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// CIE Lab f(t): the cube root above (6/29)^3 and a linear segment below it, so near-black
        /// values stay continuous with the curve.
        /// </summary>
        private static double PivotLab(double value)
        {
            const double epsilon = 216.0 / 24389.0;
            const double kappa = 24389.0 / 27.0;
            if (value > epsilon)
            {
                return Math.Pow(value, 1.0 / 3.0);
            }

            return ((kappa * value) + 16.0) / 116.0;
        }

        /// <summary>
        /// Squared CIE76 distance. Callers compare squared values and take square roots only for
        /// the per-pair source gap and for display.
        /// </summary>
        private static double LabDistanceSq(LabColor a, LabColor b)
        {
            var dL = a.L - b.L;
            var dA = a.A - b.A;
            var dB = a.B - b.B;
            return (dL * dL) + (dA * dA) + (dB * dB);
        }

        /// <summary>
        /// Compares only the channel spread, so (0, 0, 8) and (255, 255, 247) both count as
        /// neutral, whatever their lightness.
        /// </summary>
        private static bool IsNearNeutral(System.Drawing.Color color)
        {
            var maxChannel = Math.Max(color.R, Math.Max(color.G, color.B));
            var minChannel = Math.Min(color.R, Math.Min(color.G, color.B));
            return (maxChannel - minChannel) <= NeutralChannelSpreadThreshold;
        }

        /// <summary>
        /// The name is trimmed and compared case-insensitively, so " black " also matches; null is
        /// treated as empty and never matches.
        /// </summary>
        private static bool IsReservedPaletteName(string name)
        {
            return PaletteNameComparer.Equals((name ?? string.Empty).Trim(), "Black");
        }

        /// <summary>
        /// Alpha is dropped, and each channel prints as two uppercase hex digits, e.g. (255, 99,
        /// 71) becomes #FF6347.
        /// </summary>
        internal static string ToHex(System.Drawing.Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Runs a one-layer assignment, where no earlier picks exist and so no separation applies.
        /// The result is therefore the nearest non-reserved entry (neutral-only for neutral input),
        /// with ties going to the earlier list entry. Guid.Empty only fills the id field, which is
        /// not read here.
        /// </summary>
        internal static string ResolveClosestColorName(System.Drawing.Color color)
        {
            var assignments = AssignColors(new[] { new LayerColorRequest(Guid.Empty, color) });
            return assignments.Count > 0 ? assignments[0].Name : string.Empty;
        }

        /// <summary>
        /// Named CSS colors in alphabetical order. List position is the tie-break in every
        /// selector, so each -Gray spelling comes before its same-color -Grey twin and wins ties.
        /// </summary>
        private static IReadOnlyList<CssColor> BuildCssColors()
        {
            return new List<CssColor>
            {
                new("AliceBlue", System.Drawing.Color.FromArgb(240, 248, 255)),
                new("AntiqueWhite", System.Drawing.Color.FromArgb(250, 235, 215)),
                new("Aqua", System.Drawing.Color.FromArgb(0, 255, 255)),
                new("Aquamarine", System.Drawing.Color.FromArgb(127, 255, 212)),
                new("Azure", System.Drawing.Color.FromArgb(240, 255, 255)),
                new("Beige", System.Drawing.Color.FromArgb(245, 245, 220)),
                new("Bisque", System.Drawing.Color.FromArgb(255, 228, 196)),
                new("Black", System.Drawing.Color.FromArgb(0, 0, 0)),
                new("BlanchedAlmond", System.Drawing.Color.FromArgb(255, 235, 205)),
                new("Blue", System.Drawing.Color.FromArgb(0, 0, 255)),
                new("BlueViolet", System.Drawing.Color.FromArgb(138, 43, 226)),
                new("Brown", System.Drawing.Color.FromArgb(165, 42, 42)),
                new("BurlyWood", System.Drawing.Color.FromArgb(222, 184, 135)),
                new("CadetBlue", System.Drawing.Color.FromArgb(95, 158, 160)),
                new("Chartreuse", System.Drawing.Color.FromArgb(127, 255, 0)),
                new("Chocolate", System.Drawing.Color.FromArgb(210, 105, 30)),
                new("Coral", System.Drawing.Color.FromArgb(255, 127, 80)),
                new("CornflowerBlue", System.Drawing.Color.FromArgb(100, 149, 237)),
                new("Cornsilk", System.Drawing.Color.FromArgb(255, 248, 220)),
                new("Crimson", System.Drawing.Color.FromArgb(220, 20, 60)),
                new("DarkBlue", System.Drawing.Color.FromArgb(0, 0, 139)),
                new("DarkCyan", System.Drawing.Color.FromArgb(0, 139, 139)),
                new("DarkGoldenrod", System.Drawing.Color.FromArgb(184, 134, 11)),
                new("DarkGray", System.Drawing.Color.FromArgb(169, 169, 169)),
                new("DarkGreen", System.Drawing.Color.FromArgb(0, 100, 0)),
                new("DarkGrey", System.Drawing.Color.FromArgb(169, 169, 169)),
                new("DarkKhaki", System.Drawing.Color.FromArgb(189, 183, 107)),
                new("DarkMagenta", System.Drawing.Color.FromArgb(139, 0, 139)),
                new("DarkOliveGreen", System.Drawing.Color.FromArgb(85, 107, 47)),
                new("DarkOrange", System.Drawing.Color.FromArgb(255, 140, 0)),
                new("DarkOrchid", System.Drawing.Color.FromArgb(153, 50, 204)),
                new("DarkRed", System.Drawing.Color.FromArgb(139, 0, 0)),
                new("DarkSalmon", System.Drawing.Color.FromArgb(233, 150, 122)),
                new("DarkSeaGreen", System.Drawing.Color.FromArgb(143, 188, 143)),
                new("DarkSlateBlue", System.Drawing.Color.FromArgb(72, 61, 139)),
                new("DarkSlateGray", System.Drawing.Color.FromArgb(47, 79, 79)),
                new("DarkSlateGrey", System.Drawing.Color.FromArgb(47, 79, 79)),
                new("DarkTurquoise", System.Drawing.Color.FromArgb(0, 206, 209)),
                new("DarkViolet", System.Drawing.Color.FromArgb(148, 0, 211)),
                new("DeepPink", System.Drawing.Color.FromArgb(255, 20, 147)),
                new("DeepSkyBlue", System.Drawing.Color.FromArgb(0, 191, 255)),
                new("DimGray", System.Drawing.Color.FromArgb(105, 105, 105)),
                new("DimGrey", System.Drawing.Color.FromArgb(105, 105, 105)),
                new("DodgerBlue", System.Drawing.Color.FromArgb(30, 144, 255)),
                new("Firebrick", System.Drawing.Color.FromArgb(178, 34, 34)),
                new("FloralWhite", System.Drawing.Color.FromArgb(255, 250, 240)),
                new("ForestGreen", System.Drawing.Color.FromArgb(34, 139, 34)),
                new("Fuchsia", System.Drawing.Color.FromArgb(255, 0, 255)),
                new("Gainsboro", System.Drawing.Color.FromArgb(220, 220, 220)),
                new("GhostWhite", System.Drawing.Color.FromArgb(248, 248, 255)),
                new("Gold", System.Drawing.Color.FromArgb(255, 215, 0)),
                new("Goldenrod", System.Drawing.Color.FromArgb(218, 165, 32)),
                new("Gray", System.Drawing.Color.FromArgb(128, 128, 128)),
                new("Green", System.Drawing.Color.FromArgb(0, 128, 0)),
                new("GreenYellow", System.Drawing.Color.FromArgb(173, 255, 47)),
                new("Honeydew", System.Drawing.Color.FromArgb(240, 255, 240)),
                new("HotPink", System.Drawing.Color.FromArgb(255, 105, 180)),
                new("IndianRed", System.Drawing.Color.FromArgb(205, 92, 92)),
                new("Indigo", System.Drawing.Color.FromArgb(75, 0, 130)),
                new("Ivory", System.Drawing.Color.FromArgb(255, 255, 240)),
                new("Khaki", System.Drawing.Color.FromArgb(240, 230, 140)),
                new("Lavender", System.Drawing.Color.FromArgb(230, 230, 250)),
                new("LavenderBlush", System.Drawing.Color.FromArgb(255, 240, 245)),
                new("LawnGreen", System.Drawing.Color.FromArgb(124, 252, 0)),
                new("LemonChiffon", System.Drawing.Color.FromArgb(255, 250, 205)),
                new("LightBlue", System.Drawing.Color.FromArgb(173, 216, 230)),
                new("LightCoral", System.Drawing.Color.FromArgb(240, 128, 128)),
                new("LightCyan", System.Drawing.Color.FromArgb(224, 255, 255)),
                new("LightGoldenrodYellow", System.Drawing.Color.FromArgb(250, 250, 210)),
                new("LightGray", System.Drawing.Color.FromArgb(211, 211, 211)),
                new("LightGreen", System.Drawing.Color.FromArgb(144, 238, 144)),
                new("LightGrey", System.Drawing.Color.FromArgb(211, 211, 211)),
                new("LightPink", System.Drawing.Color.FromArgb(255, 182, 193)),
                new("LightSalmon", System.Drawing.Color.FromArgb(255, 160, 122)),
                new("LightSeaGreen", System.Drawing.Color.FromArgb(32, 178, 170)),
                new("LightSkyBlue", System.Drawing.Color.FromArgb(135, 206, 250)),
                new("LightSlateGray", System.Drawing.Color.FromArgb(119, 136, 153)),
                new("LightSlateGrey", System.Drawing.Color.FromArgb(119, 136, 153)),
                new("LightSteelBlue", System.Drawing.Color.FromArgb(176, 196, 222)),
                new("LightYellow", System.Drawing.Color.FromArgb(255, 255, 224)),
                new("Lime", System.Drawing.Color.FromArgb(0, 255, 0)),
                new("LimeGreen", System.Drawing.Color.FromArgb(50, 205, 50)),
                new("Linen", System.Drawing.Color.FromArgb(250, 240, 230)),
                new("Maroon", System.Drawing.Color.FromArgb(128, 0, 0)),
                new("MediumAquamarine", System.Drawing.Color.FromArgb(102, 205, 170)),
                new("MediumBlue", System.Drawing.Color.FromArgb(0, 0, 205)),
                new("MediumOrchid", System.Drawing.Color.FromArgb(186, 85, 211)),
                new("MediumPurple", System.Drawing.Color.FromArgb(147, 112, 219)),
                new("MediumSeaGreen", System.Drawing.Color.FromArgb(60, 179, 113)),
                new("MediumSlateBlue", System.Drawing.Color.FromArgb(123, 104, 238)),
                new("MediumSpringGreen", System.Drawing.Color.FromArgb(0, 250, 154)),
                new("MediumTurquoise", System.Drawing.Color.FromArgb(72, 209, 204)),
                new("MediumVioletRed", System.Drawing.Color.FromArgb(199, 21, 133)),
                new("MidnightBlue", System.Drawing.Color.FromArgb(25, 25, 112)),
                new("MintCream", System.Drawing.Color.FromArgb(245, 255, 250)),
                new("MistyRose", System.Drawing.Color.FromArgb(255, 228, 225)),
                new("Moccasin", System.Drawing.Color.FromArgb(255, 228, 181)),
                new("NavajoWhite", System.Drawing.Color.FromArgb(255, 222, 173)),
                new("Navy", System.Drawing.Color.FromArgb(0, 0, 128)),
                new("OldLace", System.Drawing.Color.FromArgb(253, 245, 230)),
                new("Olive", System.Drawing.Color.FromArgb(128, 128, 0)),
                new("OliveDrab", System.Drawing.Color.FromArgb(107, 142, 35)),
                new("Orange", System.Drawing.Color.FromArgb(255, 165, 0)),
                new("OrangeRed", System.Drawing.Color.FromArgb(255, 69, 0)),
                new("Orchid", System.Drawing.Color.FromArgb(218, 112, 214)),
                new("PaleGoldenrod", System.Drawing.Color.FromArgb(238, 232, 170)),
                new("PaleGreen", System.Drawing.Color.FromArgb(152, 251, 152)),
                new("PaleTurquoise", System.Drawing.Color.FromArgb(175, 238, 238)),
                new("PaleVioletRed", System.Drawing.Color.FromArgb(219, 112, 147)),
                new("PapayaWhip", System.Drawing.Color.FromArgb(255, 239, 213)),
                new("PeachPuff", System.Drawing.Color.FromArgb(255, 218, 185)),
                new("Peru", System.Drawing.Color.FromArgb(205, 133, 63)),
                new("Pink", System.Drawing.Color.FromArgb(255, 192, 203)),
                new("Plum", System.Drawing.Color.FromArgb(221, 160, 221)),
                new("PowderBlue", System.Drawing.Color.FromArgb(176, 224, 230)),
                new("Purple", System.Drawing.Color.FromArgb(128, 0, 128)),
                new("RebeccaPurple", System.Drawing.Color.FromArgb(102, 51, 153)),
                new("Red", System.Drawing.Color.FromArgb(255, 0, 0)),
                new("RosyBrown", System.Drawing.Color.FromArgb(188, 143, 143)),
                new("RoyalBlue", System.Drawing.Color.FromArgb(65, 105, 225)),
                new("SaddleBrown", System.Drawing.Color.FromArgb(139, 69, 19)),
                new("Salmon", System.Drawing.Color.FromArgb(250, 128, 114)),
                new("SandyBrown", System.Drawing.Color.FromArgb(244, 164, 96)),
                new("SeaGreen", System.Drawing.Color.FromArgb(46, 139, 87)),
                new("SeaShell", System.Drawing.Color.FromArgb(255, 245, 238)),
                new("Sienna", System.Drawing.Color.FromArgb(160, 82, 45)),
                new("Silver", System.Drawing.Color.FromArgb(192, 192, 192)),
                new("SkyBlue", System.Drawing.Color.FromArgb(135, 206, 235)),
                new("SlateBlue", System.Drawing.Color.FromArgb(106, 90, 205)),
                new("SlateGray", System.Drawing.Color.FromArgb(112, 128, 144)),
                new("SlateGrey", System.Drawing.Color.FromArgb(112, 128, 144)),
                new("Snow", System.Drawing.Color.FromArgb(255, 250, 250)),
                new("SpringGreen", System.Drawing.Color.FromArgb(0, 255, 127)),
                new("SteelBlue", System.Drawing.Color.FromArgb(70, 130, 180)),
                new("Tan", System.Drawing.Color.FromArgb(210, 180, 140)),
                new("Teal", System.Drawing.Color.FromArgb(0, 128, 128)),
                new("Thistle", System.Drawing.Color.FromArgb(216, 191, 216)),
                new("Tomato", System.Drawing.Color.FromArgb(255, 99, 71)),
                new("Turquoise", System.Drawing.Color.FromArgb(64, 224, 208)),
                new("Violet", System.Drawing.Color.FromArgb(238, 130, 238)),
                new("Wheat", System.Drawing.Color.FromArgb(245, 222, 179)),
                new("White", System.Drawing.Color.FromArgb(255, 255, 255)),
                new("WhiteSmoke", System.Drawing.Color.FromArgb(245, 245, 245)),
                new("Yellow", System.Drawing.Color.FromArgb(255, 255, 0)),
                new("YellowGreen", System.Drawing.Color.FromArgb(154, 205, 50))
            };
        }

        /// <summary>
        /// Lab coordinates: L is lightness, A is the green–red axis and B is the blue–yellow axis.
        /// </summary>
        private readonly record struct LabColor(double L, double A, double B);
    }
}
