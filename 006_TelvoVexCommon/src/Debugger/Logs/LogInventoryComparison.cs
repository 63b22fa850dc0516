/*
 * Compares two inventories path by path and writes a text report. Compare indexes each side by
 * path, ignoring case under the current culture, and sorts every path into only left, only right,
 * equal on both sides, or differing, with Diff keyed by the left entry's path. WriteReport then
 * prints differences, shared entries, one-sided entries and each side's problem traces, each list
 * ordered by lowercase path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVex.Common.Debugger.Logs
{
    public class LogInventoryComparison
    {
        /// <summary>
        /// Left and Right are the inventories passed to Compare; WriteReport reads their LogPath
        /// and ProblemTraces.
        /// </summary>
        public Inventory Left;
        public Inventory Right;

        public List<LogInventoryPath> OnlyLeft;
        public List<LogInventoryPath> OnlyRight;
        public List<LogInventoryPath> Both;
        public Dictionary<string, Tuple<LogInventoryPath, LogInventoryPath>> Diff;

        private LogInventoryComparison()
        {
            OnlyLeft = new List<LogInventoryPath>();
            OnlyRight = new List<LogInventoryPath>();
            Both = new List<LogInventoryPath>();
            Diff = new Dictionary<string, Tuple<LogInventoryPath, LogInventoryPath>>();
        }

        public static LogInventoryComparison Compare(Inventory left, Inventory right)
        {
            var result = new LogInventoryComparison();
            result.Left = left;
            result.Right = right;

            // Dictionary.Add throws ArgumentException if one inventory holds two paths equal under
            // this comparer.
            var leftPaths = new Dictionary<string, LogInventoryPath>(StringComparer.CurrentCultureIgnoreCase);
            left.Paths.ForEach(p => leftPaths.Add(p.Path, p));

            var rightPaths = new Dictionary<string, LogInventoryPath>(StringComparer.CurrentCultureIgnoreCase);
            right.Paths.ForEach(p => rightPaths.Add(p.Path, p));

            foreach (var lp in leftPaths)
            {
                LogInventoryPath rightPath;
                if (!rightPaths.TryGetValue(lp.Key, out rightPath))
                {
                    result.OnlyLeft.Add(lp.Value);
                }
                else if (lp.Value.Equals(rightPath))
                {
                    // Entries count as the same through LogInventoryPath.Equals; any mismatch goes
                    // to Diff with the left entry first and the right second.
                    result.Both.Add(lp.Value);
                }
                else
                {
                    result.Diff.Add(lp.Key, Tuple.Create(lp.Value, rightPath));
                }
            }

            // A second pass over the right side is needed because the first loop sees only paths
            // present on the left; shared paths were already classified there.
            foreach (var rp in rightPaths)
            {
                LogInventoryPath leftPath;
                if (!leftPaths.TryGetValue(rp.Key, out leftPath))
                {
                    result.OnlyRight.Add(rp.Value);
                }
            }

            return result;
        }

        public void WriteReport(string path)
        {
            // StreamWriter replaces any existing file at this path.
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("Left log:  {0}", Left.LogPath);
                writer.WriteLine("Right log: {0}", Right.LogPath);
                writer.WriteLine();

                writer.WriteLine("Differences:");
                // Sorting on a lowercased copy of each path gives one alphabetical order
                // regardless of case.
                foreach (var kvp in Diff.OrderBy(kvp => kvp.Key.ToLower()))
                {
                    writer.WriteLine("DIFF    {0}", kvp.Key);
                    // GetDiffStrings receives the left entry then the right, the order stored by
                    // Compare.
                    foreach (var diff in LogInventoryPath.GetDiffStrings(kvp.Value.Item1, kvp.Value.Item2))
                    {
                        writer.WriteLine("DIFF        {0}", diff);
                    }
                }

                writer.WriteLine();
                writer.WriteLine("In both:");
                foreach (var inventoryPath in Both.OrderBy(b => b.Path.ToLower()))
                {
                    writer.WriteLine("BOTH    {0}", inventoryPath.Path);
                    foreach (var detail in inventoryPath.GetDetailsStrings())
                    {
                        writer.WriteLine("BOTH        {0}", detail);
                    }
                }

                writer.WriteLine();
                writer.WriteLine("Only in left:");
                foreach (var inventoryPath in OnlyLeft.OrderBy(b => b.Path.ToLower()))
                {
                    writer.WriteLine("LEFT    {0}", inventoryPath.Path);
                    foreach (var detail in inventoryPath.GetDetailsStrings())
                    {
                        writer.WriteLine("LEFT        {0}", detail);
                    }
                }

                writer.WriteLine();
                writer.WriteLine("Only in right:");
                foreach (var inventoryPath in OnlyRight.OrderBy(b => b.Path.ToLower()))
                {
                    writer.WriteLine("RIGHT    {0}", inventoryPath.Path);
                    foreach (var detail in inventoryPath.GetDetailsStrings())
                    {
                        writer.WriteLine("RIGHT        {0}", detail);
                    }
                }

                writer.WriteLine();
                // A problem trace section appears only when that side has traces.
                if (Left.ProblemTraces.Any())
                {
                    writer.WriteLine("Left problem traces:");
                    foreach (var trace in Left.ProblemTraces)
                    {
                        writer.WriteLine("LEFT PROB    {0}", trace);
                    }
                    writer.WriteLine();
                }

                if (Right.ProblemTraces.Any())
                {
                    writer.WriteLine("Right problem traces:");
                    foreach (var trace in Right.ProblemTraces)
                    {
                        writer.WriteLine("RIGHT PROB    {0}", trace);
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
