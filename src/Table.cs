/*
 * Renders a table of cells as text in three ways. Each cell covers an inclusive range of rows and
 * columns. Text lists cell texts in list order and ignores position. The ITextBlock view gives one
 * line per row with cells joined by " | ". ToAsciiText draws a box-drawing grid whose column
 * widths come from cell contents. Every private helper scans the whole Cells list, so the grid
 * rendering costs grows with rows times columns times cells.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Cyriren.AI.OCR
{
    public class Table : ITextBlock
    {
        public int Left { get; init; }
        public int Top { get; init; }

        public int Right { get; init; }
        public int Bottom { get; init; }
        /// <summary>
        /// Each cell's text is followed by a newline, so the result ends with one unless there are
        /// no cells.
        /// </summary>
        public string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (Cell cell in Cells)
                {
                    sb.AppendLine(cell.Text);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Callers using the interface get the row-grouped form, while the public Text property
        /// gives the unordered list.
        /// </summary>
        string ITextBlock.Text => ToCSVText();
        public override string ToString()
        {
            return Text;
        }
        public string ToCSVText()
        {
            List<Cell> sortedCells = Cells.ToList();
            // Cells are sorted by first row, then first column, so cells of one row are adjacent.
            // List.Sort is not stable, so cells sharing both values may come out in any order.
            sortedCells.Sort((x, y) =>
            {
                int rowComparison = x.FirstRow.CompareTo(y.FirstRow);
                if (rowComparison != 0) return rowComparison;
                return x.FirstColumn.CompareTo(y.FirstColumn);
            });
            StringBuilder sb = new StringBuilder();
            // i holds the current row and starts at -1, so the first cell always opens a row. Each
            // row is preceded by a newline, so the output begins with one. For example, cells A at
            // (0,0), B at (0,1) and C at (1,0) give "\nA | B\nC". Empty rows produce no lines.
            for (int i = -1, j = 0; j < sortedCells.Count; j++)
            {
                if (i != sortedCells[j].FirstRow)
                {
                    sb.AppendLine();
                    i = sortedCells[j].FirstRow;
                    sb.Append(sortedCells[j].Text);
                }
                else
                {
                    sb.Append(" | ");
                    sb.Append(sortedCells[j].Text);
                }
            }
            return sb.ToString();
        }
        public string ToAsciiText()
        {
            // This guard is needed because Max would throw on an empty sequence.
            if (Cells.Count == 0) return string.Empty;


            // The grid runs from row and column 0 to the largest LastRow and LastColumn. Positions
            // that no cell covers are still drawn, as blanks.
            int maxRow = Cells.Max(c => c.LastRow);
            int maxCol = Cells.Max(c => c.LastColumn);

            // Each column's width is the longest line of any cell covering it. DefaultIfEmpty(1)
            // and the outer Max give uncovered columns a width of 1.
            int[] colWidths = new int[maxCol + 1];
            for (int col = 0; col <= maxCol; col++)
            {
                colWidths[col] = Math.Max(
                    1,
                    Cells.Where(c => c.FirstColumn <= col && c.LastColumn >= col)
                         .Select(c =>
                         {
                             string[] lines = c.Text.Split('\n');
                             int maxLen = lines.Length > 0 ? lines.Max(s => s.Length) : 0;
                             int span = c.LastColumn - c.FirstColumn + 1;
                             if (span > 1)
                             {
                                 // A spanning cell spreads its longest line over its columns,
                                 // minus the shared separator characters, rounding up so the
                                 // span holds it. For example, 11 characters over 3 columns gives
                                 // (11 - 2) / 3 = 3 per column, and 16 over 2 gives 15 / 2 = 8.
                                 // The minimum is 1.
                                 maxLen = Math.Max(1, (int)Math.Ceiling((maxLen - (span - 1)) / (double)span));
                             }
                             return maxLen;
                         })
                         .DefaultIfEmpty(1)
                         .Max()
                );
            }

            StringBuilder sb = new StringBuilder();

            // Each grid row writes its top border line and then its content lines. The bottom
            // border follows the loop.
            for (int rowLine = 0; rowLine <= maxRow; rowLine++)
            {
                sb.Append(rowLine == 0 ? '┌' : '├');
                for (int col = 0; col <= maxCol; col++)
                {
                    // The segment is drawn on the first row, under a cell that starts here, or
                    // over a cell that ended in the row above. It is blank only where a cell
                    // continues down from the row above.
                    bool drawTop = (rowLine == 0 || HasHorizontalAt(rowLine, col)) || HasCellEndingAtRow(rowLine - 1, col);
                    sb.Append(drawTop ? new string('─', colWidths[col]) : new string(' ', colWidths[col]));

                    if (col < maxCol)
                    {
                        // A junction is needed where different cells meet or where a cell edge
                        // lies between these columns. The loop writes a cross or tee when both
                        // lines meet, a dash when only the horizontal one is present, and a bar
                        // when only the vertical one is.
                        bool cornerHere = GetCellAt(rowLine, col) != GetCellAt(rowLine, col + 1) || HasBelowFromAbove(rowLine, col) || HasVerticalAt(rowLine, col + 1);
                        if (drawTop && cornerHere)
                        {
                            sb.Append(rowLine == 0 ? '┬' : '┼');
                        }
                        else if (drawTop)
                        {
                            sb.Append('─');
                        }
                        else if (cornerHere)
                        {
                            sb.Append('│');
                        }
                        else
                        {
                            sb.Append(' ');
                        }
                    }
                }
                sb.AppendLine(rowLine == 0 ? "┐" : "┤");

                // The map is keyed by FirstColumn, so a cell spanning several columns is split and
                // measured once. A cell spanning several rows is printed in its first row only, and
                // the rows below leave its area blank. The tallest cell sets the row height.
                Dictionary<int, (Cell Cell, string[] Lines)> contents = new Dictionary<int, (Cell, string[])>();
                // Starting at 1 gives a row one blank line even when all its cells continue from
                // above and contribute no lines.
                int rowHeight = 1;
                for (int col = 0; col <= maxCol; col++)
                {
                    Cell? cell = GetCellAt(rowLine, col);
                    if (cell != null && !contents.ContainsKey(cell.FirstColumn))
                    {
                        string[] lines = rowLine == cell.FirstRow ? cell.Text.Split('\n') : [];
                        contents[cell.FirstColumn] = (cell, lines);
                        rowHeight = Math.Max(rowHeight, lines.Length);
                    }
                }

                for (int line = 0; line < rowHeight; line++)
                {
                    sb.Append('│');
                    for (int col = 0; col <= maxCol; col++)
                    {
                        Cell? cell = GetCellAt(rowLine, col);
                        // Text is padded to the sum of the spanned column widths plus one for each
                        // inner separator; widths 3 and 4 give 3 + 4 + 1 = 8. Setting col to
                        // LastColumn skips the spanned columns.
                        if (cell != null && col == cell.FirstColumn)
                        {
                            string[] lines = contents[cell.FirstColumn].Lines;
                            // Cells with fewer lines than the row height are filled with blank
                            // lines.
                            string content = line < lines.Length ? lines[line] : "";
                            int width = 0;
                            for (int i = cell.FirstColumn; i <= cell.LastColumn; i++)
                                width += colWidths[i];
                            width += cell.LastColumn - cell.FirstColumn; 
                            sb.Append(content.PadRight(width));
                            col = cell.LastColumn;
                        }
                        else if (cell == null)
                        {
                            sb.Append(new string(' ', colWidths[col]));
                        }

                        if (col < maxCol)
                        {
                            Cell? c1 = GetCellAt(rowLine, col);
                            Cell? c2 = GetCellAt(rowLine, col + 1);
                            // A bar is drawn wherever a cell boundary falls between the two
                            // columns. Two adjacent uncovered positions are both null, so they get
                            // a space.
                            bool vert = (c1 != c2) ||
                                        (c1 != null && col == c1.LastColumn) ||
                                        (c2 != null && col + 1 == c2.FirstColumn);
                            sb.Append(vert ? '│' : ' ');
                        }
                    }
                    sb.AppendLine("│");
                }
            }

            sb.Append('└');
            for (int col = 0; col <= maxCol; col++)
            {
                sb.Append(new string('─', colWidths[col]));
                if (col < maxCol)
                {
                    // In the last row, a tee marks each boundary between different cells and each
                    // cell edge; elsewhere the bottom line stays a plain dash.
                    bool down = GetCellAt(maxRow, col) != GetCellAt(maxRow, col + 1) || HasBelowFromAbove(maxRow, col);
                    bool up = HasVerticalAt(maxRow, col + 1);
                    if (down || up) sb.Append('┴');
                    else sb.Append('─');
                }
            }
            sb.Append('┘');
            return sb.ToString();
        }
        /// <summary>
        /// Empty by default, so each renderer works on a table built without cells.
        /// </summary>
        public IReadOnlyList<Cell> Cells { get; init; } = Array.Empty<Cell>();

        /// <summary>
        /// True when a cell starts at this row and covers the column, so its top edge is drawn
        /// here.
        /// </summary>
        private bool HasHorizontalAt(int row, int col)
            => Cells.Any(c => c.FirstRow == row && c.FirstColumn <= col && c.LastColumn >= col);

        private bool HasCellEndingAtRow(int row, int col)
            => Cells.Any(c => c.LastRow == row && c.FirstColumn <= col && c.LastColumn >= col);

        /// <summary>
        /// True when a cell's left edge is at this column and the cell covers this row.
        /// </summary>
        private bool HasVerticalAt(int row, int col)
            => Cells.Any(c => c.FirstColumn == col && c.FirstRow <= row && c.LastRow >= row);

        /// <summary>
        /// True when a cell's right edge is at this column and the cell covers this row.
        /// </summary>
        private bool HasBelowFromAbove(int row, int col)
            => Cells.Any(c => c.LastColumn == col && c.FirstRow <= row && c.LastRow >= row);

        /// <summary>
        /// If cells overlap, the earliest one in Cells wins.
        /// </summary>
        private Cell? GetCellAt(int row, int col)
        {
            return Cells.FirstOrDefault(c => c.FirstRow <= row && c.LastRow >= row && c.FirstColumn <= col && c.LastColumn >= col);
        }
    }
}
