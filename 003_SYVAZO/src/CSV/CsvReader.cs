using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SYVAZO.CSV
{
    /// <summary>
    /// Reads delimited text row by row. A quoted cell may hold the delimiter, line breaks and
    /// doubled quotes; CRLF and LF both end a row.
    /// </summary>
    public class CsvReader : IDisposable
    {
        protected TextReader _reader;
        protected char _delimiter;

        public CsvReader(FileInfo file, char delimiter)
        {
            _reader = file.OpenText();
            _delimiter = delimiter;
        }

        /// <summary>
        /// The string is the CSV text itself.
        /// </summary>
        public CsvReader(string csv, char delimiter)
        {
            _reader = new StringReader(csv);
            _delimiter = delimiter;
        }

        /// <summary>
        /// The cells of the next row, or null at the end of the text.
        /// </summary>
        protected IList<string> ReadRow()
        {
            if (_reader.Peek() < 0)
            {
                return null;
            }

            List<string> cells = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            int c;

            while ((c = _reader.Read()) >= 0)
            {
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (_reader.Peek() == '"')
                        {
                            cell.Append((char)_reader.Read());
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        cell.Append((char)c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == _delimiter)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                }
                else if (c == '\n')
                {
                    break;
                }
                else if (c == '\r')
                {
                    if (_reader.Peek() == '\n')
                    {
                        _reader.Read();
                    }
                    break;
                }
                else
                {
                    cell.Append((char)c);
                }
            }

            cells.Add(cell.ToString());
            return cells;
        }

        /// <summary>
        /// Hands the cells of each row to the callback, in order, after skipping skipRows rows;
        /// stops after maxRows rows when that is given.
        /// </summary>
        public static void Read(CsvReader csv, Action<IList<string>> row, ulong? maxRows, ulong skipRows)
        {
            ulong count = 0;
            IList<string> cells;

            while ((!maxRows.HasValue || count < maxRows.Value) && (cells = csv.ReadRow()) != null)
            {
                if (skipRows > 0)
                {
                    skipRows--;
                    continue;
                }

                row(cells);
                count++;
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
