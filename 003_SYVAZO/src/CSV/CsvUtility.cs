/*
 * Infers a data type for each CSV column from its cell values. Each row passes through a callback
 * that keeps one ColumnType per column position. Each value narrows that column's candidate types.
 * When reading ends, each column suggests the first candidate it has left, and the results come
 * back in column order. The file and string overloads only open a CsvReader and pass it to the
 * core overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SYVAZO.CSV
{
    public class CsvUtility
    {
        /// <summary>
        /// Keeps the candidate types for one column. Candidates are only ever removed, so a column
        /// stays Long only if every non-blank value it saw converted to Long.
        /// </summary>
        protected class ColumnType
        {
            public ColumnType()
            {
                
            }

            private int MaxValLength { get; set; }
            private LinkedList<CsvColumnDataType> PossibleTypes { get; set; } = new LinkedList<CsvColumnDataType>();

            /// <summary>
            /// Null and whitespace values do not narrow the candidates, so blank cells never rule
            /// out a type.
            /// </summary>
            public void Narrow(string val)
            {
                MaxValLength = Math.Max(MaxValLength, val?.Length ?? 0);

                if ( !string.IsNullOrWhiteSpace(val))
                {
                    // The candidates are filled on the first non-blank value. Their order sets
                    // priority for Suggest: DateTime, then Long, Double, Bool, and Text last. Text
                    // has no test, so it is never removed.
                    if ( PossibleTypes.Count == 0)
                    {
                        PossibleTypes.AddLast(CsvColumnDataType.DateTime);
                        PossibleTypes.AddLast(CsvColumnDataType.Long);
                        PossibleTypes.AddLast(CsvColumnDataType.Double);
                        PossibleTypes.AddLast(CsvColumnDataType.Bool);
                        PossibleTypes.AddLast(CsvColumnDataType.Text);
                    }

                    if ( PossibleTypes.Contains( CsvColumnDataType.Long ))
                    {
                        try
                        {
                            // A candidate is dropped when its conversion throws. Long, Double and
                            // Bool convert under the current culture; DateTime uses the invariant
                            // culture.
                            Convert.ToInt64( val );
                        }
                        catch (Exception)
                        {
                            PossibleTypes.Remove( CsvColumnDataType.Long );
                        }
                    }

                    if ( PossibleTypes.Contains( CsvColumnDataType.Double ))
                    {
                        try
                        {
                            Convert.ToDouble( val );
                        }
                        catch (Exception)
                        {
                            PossibleTypes.Remove( CsvColumnDataType.Double );
                        }
                    }

                    if ( PossibleTypes.Contains( CsvColumnDataType.Bool ))
                    {
                        try
                        {
                            Convert.ToBoolean( val );
                        }
                        catch (Exception)
                        {
                            PossibleTypes.Remove( CsvColumnDataType.Bool );
                        }
                    }

                    if ( PossibleTypes.Contains( CsvColumnDataType.DateTime ))
                    {
                        try
                        {
                            Convert.ToDateTime( val, CultureInfo.InvariantCulture );
                        }
                        catch (Exception)
                        {
                            PossibleTypes.Remove( CsvColumnDataType.DateTime );
                        }
                    }
                }
            }

            /// <summary>
            /// For example, "true" fails the DateTime, Long and Double conversions, which leaves
            /// Bool and Text, so Bool is suggested. A column with only blank values never filled
            /// its candidates and falls back to Text.
            /// </summary>
            public CsvColumnDataType Suggest()
            {
                if ( PossibleTypes.Count > 0)
                {
                    return PossibleTypes.First.Value;
                }

                return CsvColumnDataType.Text;
            }
        }

        public static CsvColumnDataType[] SuggestColumnDatatype(CsvReader csv, ulong? maxRows = null, int skipRows = 0)
        {
            LinkedList<ColumnType> columnTypes = new LinkedList<ColumnType>();

            // skipRows is captured by the closure and counted down, so the first skipRows rows the
            // reader delivers add no columns.
            CsvReader.Read(csv, (cells) =>
            {
                if ( skipRows > 0)
                {
                    skipRows--;
                    return;
                }

                // Columns are created from the first row read after skipping; a later row with more
                // cells adds the columns it lacks.
                for (int i = 0; i < cells.Count; i++)
                {
                    if ( i >= columnTypes.Count )
                    {
                        columnTypes.AddLast(new ColumnType());
                    }

                    // ElementAt walks the linked list from its head to reach position i.
                    columnTypes.ElementAt(i).Narrow(cells[i]);
                }
                
            }, maxRows, 0ul );

            List<CsvColumnDataType> columnDataTypes = new List<CsvColumnDataType>();
            // The result has one entry for each column of the widest row seen after skipping.
            foreach (ColumnType type in columnTypes )
            {
                columnDataTypes.Add( type.Suggest() );
            }

            return columnDataTypes.ToArray();
        }

        /// <summary>
        /// The reader is disposed when inference returns, including on an exception.
        /// </summary>
        public static CsvColumnDataType[] SuggestColumnDatatype(FileInfo csvFile, char delimiter = ',', ulong? maxRows = null, int skipRows = 0)
        {
            using ( CsvReader csvReader = new CsvReader( csvFile, delimiter ))
            {
                return SuggestColumnDatatype(csvReader, maxRows, skipRows);
            }
        }

        public static CsvColumnDataType[] SuggestColumnDatatype(string csv, char delimiter = ',', ulong? maxRows = null, int skipRows = 0)
        {
            using ( CsvReader csvReader = new CsvReader( csv, delimiter ))
            {
                return SuggestColumnDatatype(csvReader, maxRows, skipRows);
            }
        }
    }
}
