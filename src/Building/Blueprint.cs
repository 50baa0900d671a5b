using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Building;

// A captured assembly as data: the pieces and where each one was, relative to the spot it
// was picked up from. Stored as plain text rather than serialized, so a saved design stays
// readable and keeps loading across game versions that would break a serialized one.
internal sealed class Blueprint
{
    /// <summary>
    /// Read refuses any file whose header number is below 1 or above this, so raise it only
    /// together with a reader that understands the new layout.
    /// </summary>
    internal const int Version = 1;
    internal const int MaxParts = 5000;
    internal const int MaxName = 40;
    internal const string Extension = ".blueprint";

    /// <summary>
    /// At is the offset from the pick-up spot; Rests marks a piece listed on the rests line.
    /// </summary>
    internal struct Part
    {
        internal string Prefab;
        internal Vector3 At;
        internal Quaternion Rotation;
        internal bool Rests;
    }

    internal string Name = "";
    internal readonly List<Part> Parts = new List<Part>();

    // The file it was read from.
    internal string File;
    /// <summary>
    /// The trailing space is part of the match, and the version number follows straight after it.
    /// </summary>
    internal const string Header = "Fenvelor blueprint ";

    internal static string Folder =>
        Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "Fenvelor", "Blueprints");

    // One part per line, tab-separated, after a short metadata block, then the indices of
    // the parts that rest on the ground.
    internal string Write()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append(Version).Append('\n');
        sb.Append("name=").Append(Clean(Name)).Append('\n');

        foreach (var p in Parts)
        {
            // The fields are prefab, x, y, z, then rotation x, y, z, w, eight in all, and Read
            // drops a line with any other count. Position keeps four places and rotation six, so
            // 1.5 is written as 1.5000.
            sb.Append("part=").Append(p.Prefab).Append('\t')
                .Append(F(p.At.x, 4)).Append('\t').Append(F(p.At.y, 4)).Append('\t').Append(F(p.At.z, 4)).Append('\t')
                .Append(F(p.Rotation.x, 6)).Append('\t').Append(F(p.Rotation.y, 6)).Append('\t')
                .Append(F(p.Rotation.z, 6)).Append('\t').Append(F(p.Rotation.w, 6)).Append('\n');
        }

        // These are positions in Parts, which equal the row numbers Read counts because every part
        // gets a line.
        var rests = Enumerable.Range(0, Parts.Count).Where(i => Parts[i].Rests).ToList();
        // When no part rests, the line is left out and Read leaves every Rests false.
        if (rests.Count > 0) sb.Append("rests=").Append(string.Join(",", rests.Select(i => i.ToString(CultureInfo.InvariantCulture)))).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every locale, matching the parse in Read.
    /// </summary>
    private static string F(float value, int places) => value.ToString("F" + places, CultureInfo.InvariantCulture);

    // Null when the text is not ours. A file from a newer version is refused rather than
    // half-read.
    internal static Blueprint Read(string text, string file = null)
    {
        if (text == null) return null;
        // Dropping carriage returns lets files with Windows line endings parse the same way.
        var lines = text.Replace("\r", "").Split('\n');
        if (lines.Length == 0 || !lines[0].StartsWith(Header, StringComparison.Ordinal)) return null;

        if (!int.TryParse(lines[0].Substring(Header.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int version) || version < 1 || version > Version) return null;

        var b = new Blueprint { File = file };
        var asRead = new Dictionary<int, int>();
        // Starts below zero so the first part line is row 0, the same index Write gave it.
        int row = -1;
        string rests = null;

        foreach (var line in lines.Skip(1))
        {
            // A later name line replaces an earlier one, and likewise only the last rests line
            // counts.
            if (line.StartsWith("name=", StringComparison.Ordinal)) b.Name = Clean(line.Substring(5));
            else if (line.StartsWith("rests=", StringComparison.Ordinal)) rests = line.Substring(6);
            else if (line.StartsWith("part=", StringComparison.Ordinal))
            {
                // The row is counted before any check, so a rejected line still uses up its
                // number.
                row++;
                var f = line.Substring(5).Split('\t');
                if (f.Length != 8 || f[0].Length == 0) continue;

                var n = new float[7];
                bool ok = true;
                for (int i = 0; i < 7 && ok; i++)
                    ok = float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]) &&
                         !float.IsNaN(n[i]) && !float.IsInfinity(n[i]);
                if (!ok) continue;

                var rotation = new Quaternion(n[3], n[4], n[5], n[6]);
                float size = Mathf.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z +
                                        rotation.w * rotation.w);
                // A length under one half is dropped rather than divided by. The rest are
                // normalised, so (0, 0, 0, 2) becomes (0, 0, 0, 1).
                if (size < 0.5f) continue;

                asRead[row] = b.Parts.Count;
                b.Parts.Add(new Part
                {
                    Prefab = f[0],
                    At = new Vector3(n[0], n[1], n[2]),
                    Rotation = new Quaternion(rotation.x / size, rotation.y / size, rotation.z / size, rotation.w / size)
                });
            }
        }

        // Keyed by the row a piece was written on, so a line the reader had to drop does
        // not move its marks onto somebody else.
        if (rests != null)
            foreach (var s in rests.Split(','))
                if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) &&
                    asRead.TryGetValue(i, out int index))
                {
                    // Part is a struct, so the changed copy has to be written back.
                    var p = b.Parts[index]; p.Rests = true; b.Parts[index] = p;
                }

        if (b.Name.Length == 0) b.Name = file != null ? Clean(Path.GetFileNameWithoutExtension(file)) : "Blueprint";
        // Cleaning a file name can leave nothing.
        if (b.Name.Length == 0) b.Name = "Blueprint";
        return b;
    }

    // A name that cannot break the dialogs it is shown in: no localization tokens, no
    // rich-text tags, no control characters.
    internal static string Clean(string name)
    {
        if (name == null) return "";
        var sb = new StringBuilder();
        foreach (char c in name)
        {
            // Control characters include tab and newline, so a cleaned name cannot split the name
            // line in Write.
            if (c == '$' || c == '<' || c == '>' || char.IsControl(c)) continue;
            sb.Append(c);
        }
        string n = sb.ToString().Trim();
        return n.Length <= MaxName ? n : n.Substring(0, MaxName).TrimEnd();
    }

    /// <summary>
    /// Matching ignores case and counts from 2: with "hall" taken, "Hall" becomes "Hall 2".
    /// </summary>
    internal static string Unique(string name, IEnumerable<string> taken)
    {
        var used = new HashSet<string>(taken.Where(t => t != null), StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(name)) return name;
        for (int i = 2; ; i++)
        {
            string candidate = name + " " + i;
            if (!used.Contains(candidate)) return candidate;
        }
    }

    // A name as it appears on disk.
    internal static string FileName(string name)
    {
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
        var sb = new StringBuilder();
        foreach (char c in name) sb.Append(bad.Contains(c) ? '-' : c);
        // An emptied name becomes "Blueprint", and "A/B?" gives "A-B-.blueprint".
        string n = sb.ToString().Trim().TrimEnd('.');
        return (n.Length == 0 ? "Blueprint" : n) + Extension;
    }
}
