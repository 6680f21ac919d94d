/*
 * Lists the data types that can be inferred for a CSV column.
 */
namespace SYVAZO.CSV
{
    public enum CsvColumnDataType
    {
        Bool,
        DateTime,
        Double,
        Long,
        Text,
    }
}
