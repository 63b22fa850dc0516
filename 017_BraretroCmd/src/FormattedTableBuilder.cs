/*
 * Prints string rows under headers to a LineOutput, with column widths chosen by a pluggable
 * Format. WithHeaders creates a builder, WithData and Formatting configure it, and PrintTo asks
 * the format for minimum and maximum widths from the header lines and first rows, maps them onto
 * all columns with zeros for dropped ones, then writes each line. The tab-delimited format
 * supplies a format string that rows go through; the others supply none, so rows are padded by
 * hand with a two-space gap.
 */
namespace Braretro.Cmd
{
    using AssignedFormatLength = System.Collections.Generic.List<int>;
    using FitToMaxColum = System.Collections.Generic.List<int>;
    using GrowablePoint = System.Tuple<bool, int>;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Braretro.Cmd.Highlight;
    using Braretro.Cmd.Output;

    /// <summary>
    /// Is desiged for a cmd terminal to print a nice table
    /// </summary>
    public class FormattedTableBuilder
    {
        public static readonly int MinNameLength = HtmlConsole.HtmlLength(@"sqlserver/sqlserver2014-express");

        /// <summary>
        /// Width strategy for a table. The static instances are shared by every builder that uses
        /// them, and each Format reads the console width once when it is created, so the static
        /// ones keep the width seen when this class was first used.
        /// </summary>
        public abstract class Format
        {
            public static Format FixedRowFormatting = new FixRowFormatting();
            public static Format FixedRowFormattingNoTrunc = new FixRowFormattingNoTrunc();
            public static Format Csv = new DelemitterFormatting("\t");

            public abstract int SeperatorLength
            {
                get;
            }

            public abstract ICollection<int> MinimumAllocatedLengthPerColumn(string[][] allLines);
            public abstract ICollection<int> MaximumAllocatedLengthPerColumn(string[][] allLines);
            /// <summary>
            /// Indexes of source columns left out of the output; every constructor shown sets it,
            /// to an empty array when none are dropped.
            /// </summary>
            public int[] DroppedColumns { get; protected set; }

            public static FixRowFormatting FixedRowWithDroppedColumns(params int[] droppedColums)
            {
                return new FixRowFormatting(droppedColums);
            }

            /// <summary>
            /// An empty result tells PrintTo to pad columns itself instead of using a format
            /// string.
            /// </summary>
            public virtual string ToFormatStrings(IEnumerable<int> assignedLengthPerColum)
            {
                return string.Empty;
            }

            public virtual IEnumerable<string[]> HeaderDecoration(string[] headers)
            {
                return new[] { headers };
            }

            #region helper functions
            /// <summary>
            /// Widest HtmlLength per column over the given lines, with the column count taken from
            /// the first line; the collection must not be empty.
            /// </summary>
            protected int[] MaxPerLine(ICollection<string[]> allLines)
            {
                var first = allLines.First();

                return Enumerable.Range(0, first.Length)
                    .Select(columIndx => allLines.Select(row => HtmlConsole.HtmlLength(row[columIndx])).Max())
                    .ToArray();
            }

            /// <summary>
            /// Splits the console line evenly over itemPerLine columns after separators, giving
            /// leftover characters one each to the leftmost columns. At width 80 with four columns
            /// and a 2-wide separator: 79 to fill, 6 for gaps, 73 / 4 = 18 each, 1 left over,
            /// giving [19, 18, 18, 18].
            /// </summary>
            protected List<int> _DesiredLengths(int itemPerLine)
            {
                var toFill = _consoleWidth - 1; // -1 else will produce a line skip
                var space = (itemPerLine - 1) * SeperatorLength;
                var evenLenght = (toFill - space) / (itemPerLine);

                var rest = toFill - itemPerLine * evenLenght - space;

                var desiredLengths = new List<int>();

                for (int i = 0; i < rest; i++)
                {
                    desiredLengths.Add(evenLenght + 1);
                }
                for (int i = rest; i < itemPerLine; i++)
                {
                    desiredLengths.Add(evenLenght);
                }
                return desiredLengths;
            }
            private static int _ConsoleLineLength()
            {
                try
                {
                    // Mono gives 0 where output is redirected (Windows throws): no window to measure.
                    return Console.WindowWidth > 0 ? Console.WindowWidth : 80;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return 80; // default for unit tests
                }
                catch (System.IO.IOException) // In Visual Studio, debugger seems to detect console as output stream and Console.WindowWidth fails (but works in actual cmd)
                {
                    return 80; // default for unit tests
                }
            }
            private int _consoleWidth = _ConsoleLineLength();
            #endregion
        }

        /// <summary>
        /// Fits columns into the console line: widths start from an even share, then are shrunk to
        /// content or grown with unused space, and the same width is used for padding and for
        /// truncating. Minimum widths from SetMinLength belong to the instance, so setting them on
        /// a shared static instance affects every table using it.
        /// </summary>
        public class FixRowFormatting : Format
        {
            public FixRowFormatting()
            {
                DroppedColumns = new int[0];
                _seperatorLength = _seperator.Length;
            }

            public FixRowFormatting(int[] droppedColumns)
            {
                DroppedColumns = droppedColumns;
                _seperatorLength = _seperator.Length;
            }

            public override int SeperatorLength
            {
                get { return _seperatorLength; }
            }

            /// <summary>
            /// The underline uses each header's raw string length, not HtmlLength.
            /// </summary>
            public override IEnumerable<string[]> HeaderDecoration(string[] headers)
            {
                var underline = headers
                    .Select(n => new string('-', n.Length))
                    .ToArray();

                return new[] { headers, underline };
            }

            /// <summary>
            /// Content width of each kept column in order, raised to any SetMinLength value; the
            /// minimum map is keyed by source column index, while the result skips dropped columns.
            /// </summary>
            private AssignedFormatLength _VisibleLengths(string[][] allLines)
            {
                var maxPerLine = MaxPerLine(allLines);
                var visable = new List<int>();

                for (var i = 0; i < maxPerLine.Length; i++)
                {
                    if (DroppedColumns.Contains(i))
                    {
                        continue;
                    }

                    var ln = maxPerLine[i];

                    if (_minLengthsOverwrite.ContainsKey(i))
                    {
                        ln = Math.Max(ln, _minLengthsOverwrite[i]);
                    }

                    visable.Add(ln);
                }

                return visable;
            }

            /// <summary>
            /// One round of redistribution, changing desiredLengths in place. Columns given more
            /// than their content are cut back to it, then the still-too-narrow columns share
            /// spareSpace, the first taking the rounded-up share and the rest the rounded-down one;
            /// whatever a column gets beyond its content is collected as new spare space. The flag
            /// is true when any column was cut back, which makes the caller run another round.
            /// </summary>
            public GrowablePoint _DistributeSpace(AssignedFormatLength desiredLengths, FitToMaxColum onlyVisibleLengths, int spareSpace)
            {
                var returnVal = false;
                for (var i = 0; i < desiredLengths.Count; i++)
                {
                    if (onlyVisibleLengths[i] < desiredLengths[i])
                    {
                        desiredLengths[i] = onlyVisibleLengths[i];
                        returnVal = true;
                    }
                }

                var growablePoints = new List<int>();
                for (var i = 0; i < desiredLengths.Count; i++)
                {
                    if (onlyVisibleLengths[i] > desiredLengths[i])
                    {
                        growablePoints.Add(i);
                    }
                }

                if (growablePoints.Count == 0)
                {
                    return new GrowablePoint(false, 0);
                }

                // With 15 spare over two growable columns the first gets (15 + 1) / 2 = 8 and the
                // second 15 / 2 = 7.
                var evilBigger = (spareSpace + growablePoints.Count - 1) / growablePoints.Count;
                var even = spareSpace / growablePoints.Count;
                var newSpareSpace = 0;

                var isFirstImportantColum = true;

                for (var i = 0; i < growablePoints.Count; i++)
                {
                    if (isFirstImportantColum) // give the first a bigger piece, just to make it deviate
                    {
                        desiredLengths[growablePoints[i]] = desiredLengths[growablePoints[i]] + evilBigger;
                        if (desiredLengths[growablePoints[i]] > onlyVisibleLengths[growablePoints[i]])
                        {
                            newSpareSpace += desiredLengths[growablePoints[i]] - onlyVisibleLengths[growablePoints[i]];
                            desiredLengths[growablePoints[i]] = onlyVisibleLengths[growablePoints[i]];
                            returnVal = true;
                        }

                        isFirstImportantColum = false;
                    }
                    else
                    {
                        desiredLengths[growablePoints[i]] = desiredLengths[growablePoints[i]] + even;
                        if (desiredLengths[growablePoints[i]] > onlyVisibleLengths[growablePoints[i]])
                        {
                            newSpareSpace += desiredLengths[growablePoints[i]] - onlyVisibleLengths[growablePoints[i]];
                            desiredLengths[growablePoints[i]] = onlyVisibleLengths[growablePoints[i]];
                            returnVal = true;
                        }
                    }
                }
                return new GrowablePoint(returnVal, newSpareSpace);
            }

            /// <summary>
            /// Same as the maximum, so each column is padded to exactly the width it is truncated
            /// at.
            /// </summary>
            public override ICollection<int> MinimumAllocatedLengthPerColumn(string[][] exampleLines)
            {
                return MaximumAllocatedLengthPerColumn(exampleLines);
            }

            /// <summary>
            /// At width 80: shares [25, 25, 25], content [10, 40, 30], spare 15. Round one cuts
            /// column 0 to 10, gives column 1 8 (33) and column 2 7, which overshoots 30 by 2;
            /// round two gives those 2 to column 1 and cuts nothing, so the result is [10, 35, 30],
            /// filling 79 characters with two gaps.
            /// </summary>
            public override ICollection<int> MaximumAllocatedLengthPerColumn(string[][] allLines)
            {
                // Assumes dropped indexes are distinct and within range, so this count matches the
                // length of the visible list.
                var desiredLengths = _DesiredLengths(allLines.First().Length - DroppedColumns.Length);
                var visableLengths = _VisibleLengths(allLines);

                var spareSpace = 0;
                // Initial spare space is what the columns narrower than their share give back.
                for (var i = 0; i < desiredLengths.Count; i++)
                {
                    if (visableLengths[i] < desiredLengths[i])
                    {
                        spareSpace += desiredLengths[i] - visableLengths[i];
                    }
                }

                var newSpareSpace = _DistributeSpace(desiredLengths, visableLengths, spareSpace);
                while (newSpareSpace.Item1)
                {
                    newSpareSpace = _DistributeSpace(desiredLengths, visableLengths, newSpareSpace.Item2);
                }
                return desiredLengths;
            }

            public void SetMinLength(int column, int length)
            {
                _minLengthsOverwrite[column] = length;
            }

            private readonly int _seperatorLength;
            private readonly Dictionary<int, int> _minLengthsOverwrite = new Dictionary<int, int>();
            private readonly string _seperator = "  ";
        }

        /// <summary>
        /// Pads each column to the widest value among the analysed lines and sets no practical cap
        /// on width.
        /// </summary>
        public class FixRowFormattingNoTrunc : FixRowFormatting
        {
            public override ICollection<int> MinimumAllocatedLengthPerColumn(string[][] allLines)
            {
                return MaxPerLine(allLines);
            }

            public override ICollection<int> MaximumAllocatedLengthPerColumn(string[][] allLines)
            {
                //max per col unbound by console

                return allLines
                    .First()
                    .Select(i => Int32.MaxValue)
                    .ToList();
            }
        }

        public class DelemitterFormatting : Format
        {
            private readonly string delemitter;

            public DelemitterFormatting(string delemitter)
            {
                DroppedColumns = new int[0];
                this.delemitter = delemitter;
            }

            public override int SeperatorLength
            {
                get { return 0; }
            }

            /// <summary>
            /// Only the number of widths is used: three columns give {0}, {1} and {2} joined by the
            /// delimiter after the trailing one is removed; that removal needs at least one column.
            /// </summary>
            public override string ToFormatStrings(IEnumerable<int> assignedLengthPerColum)
            {
                var crateHeaders = new StringBuilder();
                var index = 0;

                foreach (var length in assignedLengthPerColum)
                {
                    crateHeaders.Append('{').Append(index).Append('}');
                    crateHeaders.Append(delemitter);
                    index++;
                }
                crateHeaders.Remove(crateHeaders.Length - delemitter.Length, delemitter.Length);

                return crateHeaders.ToString();
            }

            public override ICollection<int> MinimumAllocatedLengthPerColumn(string[][] allLines)
            {
                return MaxPerLine(allLines);
            }

            /// <summary>
            /// Int32.MaxValue for every column sets no practical cap on value width.
            /// </summary>
            public override ICollection<int> MaximumAllocatedLengthPerColumn(string[][] allLines)
            {
                return allLines
                    .First()
                    .Select(i => Int32.MaxValue)
                    .ToList();
            }
        }

        /// <summary>
        /// Empty until WithData is called, so a table without data prints only the header lines.
        /// </summary>
        private IEnumerable<string[]> _rows = Enumerable.Empty<string[]>();
        private readonly string[] _headers;
        private readonly int _columsCount;

        private FormattedTableBuilder(string[] headers)
        {
            _headers = headers;
            _columsCount = headers.Length;
        }

        /// <summary>
        /// Defaults to the shared fixed-row format.
        /// </summary>
        private Format _formatting = Format.FixedRowFormatting;

        public FormattedTableBuilder WithData(IEnumerable<string[]> rows)
        {
            _rows = rows;
            return this;
        }

        public static FormattedTableBuilder WithHeaders(params string[] headers)
        {
            return new FormattedTableBuilder(headers);
        }

        public Format Formatting
        {
            get { return _formatting; }
            set { _formatting = value; }
        }

        public void PrintTo(LineOutput textWriter)
        {
            // The header lines come from the current Formatting, so set it before printing.
            IEnumerable<string[]> both = Headers().Concat(_rows);
            // Only the header lines and the first rows, 15 lines in all, decide the widths; longer
            // later values are truncated in fixed-width output.
            var linesToAnalyse = both.Take(15).ToArray();
            var minAssignedFormatLength = _formatting.MinimumAllocatedLengthPerColumn(linesToAnalyse).ToList();
            var maxAssignedFormatLength = _formatting.MaximumAllocatedLengthPerColumn(linesToAnalyse).ToList();

            var assignedFormatLength = new AssignedFormatLength();
            var maxJustFits = new FitToMaxColum();
            var k = 0;

            for (var i = 0; i < _columsCount; i++)
            {
                // Dropped columns, and any beyond the widths the format returned, get 0 for both
                // widths; in the padded path a zero maximum leaves the column out.
                if (_formatting.DroppedColumns.Contains(i) || k >= minAssignedFormatLength.Count)
                {
                    assignedFormatLength.Add(0);
                    maxJustFits.Add(0);
                }
                else
                {
                    assignedFormatLength.Add(minAssignedFormatLength[k]);
                    maxJustFits.Add(maxAssignedFormatLength[k]);
                    k++;
                }
            }

            var formatLong = _formatting.ToFormatStrings(assignedFormatLength);

            if (formatLong.Length > 0)
            {
                var i = 0;
                foreach (var row in both)
                {
                    CheckColumLengths(row, i);

                    var u = row
                    .Zip(maxJustFits, (column, length) =>
                    {
                        return HtmlConsole.HtmlTruncate(column, length);
                    });

                    textWriter.OutputLine(formatLong, u.ToArray());
                    i++;
                }
            }
            else
            {
                var colCount = assignedFormatLength.Count;
                var i = 0;
                foreach (var row in both)
                {
                    CheckColumLengths(row, i);

                    var first = true;
                    for (var col = 0; col < colCount; col++)
                    {
                        var requestedLength = assignedFormatLength[col];
                        var maxSeen = maxJustFits[col];
                        if (maxSeen == 0) // setting a max of 0 means don't include column
                            continue;

                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            // Two spaces, the same width as the fixed-row separator that
                            // _DesiredLengths reserved.
                            textWriter.Output("  ");
                        }

                        var content = HtmlConsole.HtmlTruncate(row[col], maxSeen);
                        var size = HtmlConsole.HtmlLength(content);

                        // Pad is zero when content already reaches the requested width, as with a
                        // no-truncation value longer than any analysed line.
                        var pad = Math.Max(0, requestedLength - size);

                        textWriter.Output(content);

                        for (var z = 0; z < pad; z++)
                        {
                            textWriter.Output(" ");
                        }
                    }
                    textWriter.OutputLine("");
                    i++;
                }
            }
        }

        private void CheckColumLengths(string[] row, int lineIndex)
        {
            if (row.Length != _columsCount)
                throw new ArgumentException("Data row at " + lineIndex + " has a different column length that this instance.  Expected Columns count: " + _columsCount + " row's column count: " + row.Length);
        }

        private IEnumerable<string[]> Headers()
        {
            return _formatting.HeaderDecoration(_headers);
        }
    }
}
