/*
 * Checks how SYVAZO.CSV suggests a data type for each column and how its reader splits rows, using
 * small inline samples. The samples cover quoted separators, quoted line breaks, blank cells, rows
 * of different lengths, skipped header rows and row limits.
 */
using SYVAZO.CSV;

namespace DocuMasker.Tests;

public class CsvTests
{
    [Fact]
    public void SuggestsColumnTypesForTextAndFile()
    {
        // The first row is a header that the last argument of 1 skips. The quoted last cell
        // contains the separator, so it must stay one Text cell. The sample mixes CRLF and LF line
        // endings, and the empty date in the second data row must not stop that column from being
        // DateTime.
        const string csv = "ok;born;count;price;name\r\ntrue;2020-01-02;1;1.5;\"Anna; A\"\nfalse;;2;2;Bo\n";
        var expected = new[] { CsvColumnDataType.Bool, CsvColumnDataType.DateTime, CsvColumnDataType.Long, CsvColumnDataType.Double, CsvColumnDataType.Text };
        Assert.Equal(expected, CsvUtility.SuggestColumnDatatype(csv, ';', null, 1));

        // The same text read through the FileInfo overload must give the same five types.
        var file = new FileInfo(Path.GetTempFileName());
        File.WriteAllText(file.FullName, csv);
        try
        {
            Assert.Equal(expected, CsvUtility.SuggestColumnDatatype(file, ';', null, 1));
        }
        finally
        {
            file.Delete();
        }
    }

    [Fact]
    public void ReadsQuotedAndBlankCellsWithinRowLimits()
    {
        var rows = new List<IList<string>>();
        // The first line is skipped and the fourth is never read, so exactly two rows come back.
        // The quoted first cell keeps its comma and its line break, and each doubled quote inside
        // it becomes a single quote.
        using (var reader = new CsvReader("skip,me\n\"a,\"\"b\"\"\nc\",,x\r\n1,2,3\n4,5,6", ','))
            CsvReader.Read(reader, rows.Add, 2, 1);
        Assert.Equal(new[] { "a,\"b\"\nc", "", "x" }, rows[0]);
        Assert.Equal(new[] { "1", "2", "3" }, rows[1]);
        Assert.Equal(2, rows.Count);

        // a blank cell leaves the column's type to the other rows; a row past maxRows is not read
        Assert.Equal(new[] { CsvColumnDataType.Long, CsvColumnDataType.Long }, CsvUtility.SuggestColumnDatatype("1,\n,2\nx,y", ',', 2));
        // a later row with more cells adds the columns it lacks
        Assert.Equal(new[] { CsvColumnDataType.Long, CsvColumnDataType.Text }, CsvUtility.SuggestColumnDatatype("1\n2,x", ','));
    }
}
