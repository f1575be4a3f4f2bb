// Stand-in for the Spire.Xls library, which NuGet does not serve here: only the members that
// Program calls, with the .xlsx read through ExcelDataReader.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ExcelDataReader;

namespace Spire.Xls
{
    public class Workbook
    {
        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        /// <summary>
        /// Reads every sheet of the file; cells keep the type the reader gives them (text, number,
        /// or DateTime for a date cell).
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                    Worksheets.Add(new Worksheet(rows));
                } while (reader.NextResult());
            }
        }
    }

    public class Worksheet
    {
        private readonly List<object[]> rows;

        internal Worksheet(List<object[]> rows)
        {
            this.rows = rows;
        }

        /// <summary>
        /// Columns are named by the first row; every row under it becomes a data row.
        /// </summary>
        public DataTable ExportDataTable()
        {
            var table = new DataTable();
            if (rows.Count == 0)
            {
                return table;
            }
            foreach (object name in rows[0])
            {
                table.Columns.Add(Convert.ToString(name), typeof(object));
            }
            for (int r = 1; r < rows.Count; r++)
            {
                table.Rows.Add(rows[r]);
            }
            return table;
        }
    }
}
