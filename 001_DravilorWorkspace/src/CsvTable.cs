/*
 * Reads and writes a simple typed CSV format. The first line lists the columns as name:Type
 * separated by commas, and each later line holds one row of percent-escaped values. Columns are
 * keyed by lowercased name and remember their position, while rows keep their values in order. A
 * cell is therefore found by using a column's Index into a row's Values. Save writes the same
 * layout that FromFile reads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dravilor.Workspace
{
    [Serializable]
    public class CsvTable
    {
        public Dictionary<string, CsvColumn> Columns { get; set; } = new Dictionary<string, CsvColumn>();
        public List<CsvRow> Rows { get; set; } = new List<CsvRow>();

        public static CsvTable FromFile(string file)
        {
            var table = new CsvTable();

            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var fsReader = new StreamReader(fs);

                var i = 0;
                var line = fsReader.ReadLine();
                // An empty or missing header line yields a table with no columns and no rows, and
                // nothing further is read.
                if (!string.IsNullOrEmpty(line))
                {
                    var columns = line.Split(',');
                    foreach (var column in columns)
                    {
                        var parts = column.Split(':');
                        // Each header entry needs a colon and a type name that Enum.Parse accepts
                        // with exact case, or reading throws. Two column names that differ only in
                        // case make Add throw.
                        table.Columns.Add(parts[0].ToLower(), new CsvColumn { Name = parts[0], Type = Enum.Parse<CsvDataType>(parts[1]), Index = i });
                        i++;
                    }

                    i = 0;
                    while (!fsReader.EndOfStream)
                    {
                        var rowLine = fsReader.ReadLine();
                        // Blank lines are skipped and do not advance the row index.
                        if (!string.IsNullOrEmpty(rowLine))
                        {
                            var row = new CsvRow();
                            row.Index = i;
                            foreach (var column in rowLine.Split(","))
                            {
                                // Values are unescaped because Save escapes them, so a comma
                                // inside a value travels as %2C and does not split the row.
                                row.Values.Add(Uri.UnescapeDataString(column));
                            }
                            table.Rows.Add(row);
                            i++;
                        }
                    }
                }
            }

            return table;
        }

        public void Save(string file)
        {
            // FileMode.Create replaces any existing file.
            using (var fs = new FileStream(file, FileMode.Create))
            {
                var fsWriter = new StreamWriter(fs);

                var isColumn = true;
                foreach (var column in this.Columns.Values)
                {
                    if (isColumn)
                    {
                        // Column names and types are written unescaped, in the dictionary's
                        // enumeration order.
                        fsWriter.Write($"{column.Name}:{column.Type}");
                    }
                    else
                    {
                        fsWriter.Write($",{column.Name}:{column.Type}");
                    }
                    isColumn = false;
                }

                fsWriter.WriteLine();
                fsWriter.Flush();
                foreach (var row in this.Rows)
                {
                    isColumn = true;
                    foreach (var value in row.Values)
                    {
                        if (isColumn)
                        {
                            fsWriter.Write(Uri.EscapeDataString(value));
                        }
                        else
                        {
                            fsWriter.Write("," + Uri.EscapeDataString(value));
                        }

                        isColumn = false;
                    }
                    fsWriter.WriteLine();
                    fsWriter.Flush();
                }
            }
        }
    }

    [Serializable]
    public class CsvColumn
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;

        public CsvDataType Type { get; set; }
    }

    [Serializable]
    public class CsvRow
    {
        public int Index { get; set; }
        public List<string> Values { get; set; } = new List<string>();
    }
}
