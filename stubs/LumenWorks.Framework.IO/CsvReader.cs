// Stands in for LumenWorks.Framework.IO.Csv.CsvReader, CachedCsvReader and Column (LumenWorks CSV reader), as
// the portal's CSVReader (CSV external queries) uses them; CsvHelper's parser does the parsing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public class Column
    {
        public string Name { get; set; }

        /// <summary>The column's value type. The string indexer returns the text whatever the type.</summary>
        public Type Type { get; set; }
    }

    public class CsvReader : IDisposable
    {
        private readonly CsvParser parser;
        private readonly bool hasHeaders;
        private string[] firstRecord;
        private bool firstRead;
        private string[] record;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            this.hasHeaders = hasHeaders;
            parser = new CsvParser(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = delimiter.ToString() });
        }

        /// <summary>Columns declared before the first read; without a header row they name the fields.</summary>
        public List<Column> Columns { get; } = new List<Column>();

        /// <summary>The number of fields of the file (its header row, else its first record).</summary>
        public int FieldCount => ReadFirstRecord()?.Length ?? 0;

        /// <summary>The header row; without one, the declared columns' names ("ColumnN" past them).</summary>
        public string[] GetFieldHeaders()
        {
            string[] first = ReadFirstRecord() ?? new string[0];
            if (hasHeaders)
            {
                return first;
            }
            return Columns.Count > 0 ? Columns.Select(c => c.Name).ToArray() : first.Select((f, i) => "Column" + i).ToArray();
        }

        public bool ReadNextRecord()
        {
            string[] first = ReadFirstRecord();
            if (!hasHeaders && !firstRead)
            {
                // Without a header row the first row read for FieldCount is the first record.
                firstRead = true;
                record = first;
            }
            else
            {
                record = parser.Read() ? parser.Record : null;
            }
            return record != null;
        }

        /// <summary>The field of the current record; a field the record lacks is empty.</summary>
        public string this[int field] => field < record.Length ? record[field] : "";

        private string[] ReadFirstRecord()
        {
            if (firstRecord == null && parser.Read())
            {
                firstRecord = parser.Record;
            }
            return firstRecord;
        }

        public void Dispose()
        {
            parser.Dispose();
        }
    }

    /// <summary>The portal reads each record once, in order, so nothing needs to be kept for going back.</summary>
    public class CachedCsvReader : CsvReader
    {
        public CachedCsvReader(TextReader reader, bool hasHeaders, char delimiter) : base(reader, hasHeaders, delimiter)
        {
        }
    }
}
