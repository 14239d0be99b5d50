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
            var result = new CsvTable();

            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var sr = new StreamReader(fs);
                
                var colIndex = 0;
                var header = sr.ReadLine();
                if(!string.IsNullOrEmpty(header))
                {
                    var hrec = header.Split(',');
                    foreach (var hr in hrec)
                    {
                        var col = hr.Split(':');
                        result.Columns.Add(col[0].ToLower(), new CsvColumn
                        {
                            Name = col[0],
                            Type = Enum.Parse<CsvDataType>(col[1]),
                            Index = colIndex
                        });
                        colIndex++;
                    }

                    var rows = 0;
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            var row = new CsvRow();
                            row.Index = rows;

                            var fields = line.Split(",");
                            foreach (var field in fields)
                            {
                                row.Values.Add(Uri.UnescapeDataString(field));
                            }

                            result.Rows.Add(row);

                            rows++;
                        }
                    }
                }
            }

            return result;
        }

        public void Save(string file)
        {
            using (var fs = new FileStream(file, FileMode.Create))
            {
                var sw = new StreamWriter(fs);

                var second = false;
                foreach(var c in Columns.Values)
                {
                    if(!second) sw.Write($"{c.Name}:{c.Type}"); else sw.Write($",{c.Name}:{c.Type}");
                    second = true;
                }
                sw.WriteLine();
                sw.Flush();

                foreach(var r in Rows)
                {
                    second = false;
                    foreach(var f in r.Values)
                    {
                        if(!second) sw.Write(Uri.EscapeDataString(f)); else sw.Write("," + Uri.EscapeDataString(f));
                        second = true;
                    }
                    sw.WriteLine();
                    sw.Flush();
                }
            }
        }
    }

    [Serializable]
    public class CsvColumn
    {
        public string Name { get; set; } = string.Empty;
        public int Index { get; set; } = 0;
        public CsvDataType Type { get; set; }
    }

    [Serializable]
    public class CsvRow
    {
        public int Index { get; set; } = 0;
        public List<string> Values { get; set; } = new List<string>();
    }
}
