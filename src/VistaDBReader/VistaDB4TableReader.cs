using System.Collections.Generic;
using VistaDB.DDA;
using VistaDBStructure;

namespace VistaDBReader
{
    /// <summary>
    /// Reads the rows of one table of a VistaDB source database
    /// </summary>
    public class VistaDB4TableReader : IMigrationTableReader
    {
        private IVistaDBTable table;

        public VistaDB4TableReader(IVistaDBDatabase db, string tableName)
        {
            // The source table is only read, so it is opened shared and read-only.
            this.table = db.OpenTable(tableName, false, true);
            this.table.First();
        }

        /// <summary>
        /// Returns the values of the table structure's checked columns for the next row, or null
        /// after the last row
        /// </summary>
        public object[] GetRecord(TableStructure tableStructure)
        {
            if (this.table.EOF)
            {
                return null;
            }

            // The structure lists the source columns in table order, so a column's position in it
            // is its position in the source row.
            List<object> values = new List<object>();
            for (int i = 0; i < tableStructure.Columns.Count; i++)
            {
                if (tableStructure.Columns[i].Checked)
                {
                    values.Add(this.table.Get(i));
                }
            }
            this.table.Next();
            return values.ToArray();
        }

        public void Close()
        {
            this.table.Close();
        }
    }
}
