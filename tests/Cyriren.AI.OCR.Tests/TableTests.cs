/*
 * Renders small tables with spanning cells as CSV text and as a box-drawing grid, and checks that
 * an empty table renders as an empty string.
 */
using Cyriren.AI.OCR.Text;

namespace Cyriren.AI.OCR.Tests;

public class TableTests
{
    private static readonly Table SpanningTable = new()
    {
        Cells =
        [
            new Cell { Text = "two columns wide", FirstRow = 0, LastRow = 0, FirstColumn = 0, LastColumn = 1 },
            new Cell { Text = "Ivan", FirstRow = 1, LastRow = 1, FirstColumn = 0, LastColumn = 0 },
            new Cell { Text = "Ivanov", FirstRow = 1, LastRow = 1, FirstColumn = 1, LastColumn = 1 }
        ]
    };

    [Fact]
    public void Spanning_cell_renders_as_csv_and_grid()
    {
        // Each row is preceded by a newline and its cells are joined by " | "; the two-column cell
        // appears once in its row.
        Assert.Equal(Environment.NewLine + "two columns wide" + Environment.NewLine + "Ivan | Ivanov", SpanningTable.ToCSVText());
        Assert.Equal(SpanningTable.ToCSVText(), ((ITextBlock)SpanningTable).Text);

        // The spanning cell fills both eight-character columns plus the divider between them, and
        // the rule below it has a cross only where the lower row divides.
        var expected = string.Join(Environment.NewLine,
            "┌─────────────────┐",
            "│two columns wide │",
            "├────────┼────────┤",
            "│Ivan    │Ivanov  │",
            "└────────┴────────┘");
        Assert.Equal(expected, SpanningTable.ToAsciiText());

        var rowSpanning = new Table
        {
            Cells =
            [
                new Cell { Text = "Name", FirstRow = 0, LastRow = 1, FirstColumn = 0, LastColumn = 0 },
                new Cell { Text = "Ivan", FirstRow = 0, LastRow = 0, FirstColumn = 1, LastColumn = 1 },
                new Cell { Text = "Ivanov", FirstRow = 1, LastRow = 1, FirstColumn = 1, LastColumn = 1 }
            ]
        };
        // Under the row-spanning Name cell the middle rule stays blank, so only the right column
        // gets a horizontal line.
        Assert.Equal(string.Join(Environment.NewLine,
            "┌────┬──────┐",
            "│Name│Ivan  │",
            "├    │──────┤",
            "│    │Ivanov│",
            "└────┴──────┘"), rowSpanning.ToAsciiText());
    }

    [Fact]
    public void Empty_table_renders_as_empty_text()
    {
        var table = new Table();

        Assert.Equal(string.Empty, table.ToCSVText());
        Assert.Equal(string.Empty, table.ToAsciiText());
    }
}
