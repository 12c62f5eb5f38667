using System.Collections.Generic;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// Holds the log viewer's new rows (time, message, extra data) until Flush adds them to the
    /// grid in one call, so a long log is not laid out row by row. Rows are made from the grid's
    /// RowTemplate, which keeps its scaled height, and keep the order they were added in.
    /// </summary>
    public class LogEntryBuffer
    {
        private DataGridView mGrid;
        private List<DataGridViewRow> mRows = new List<DataGridViewRow>();

        public LogEntryBuffer(DataGridView grid)
        {
            mGrid = grid;
        }

        /// <summary>
        /// A null value leaves its cell empty; a null extra data is what marks a row as having none.
        /// </summary>
        public void Add(object[] row)
        {
            DataGridViewRow gridRow = (DataGridViewRow)mGrid.RowTemplate.Clone();
            gridRow.CreateCells(mGrid, row);
            mRows.Add(gridRow);
        }

        /// <summary>
        /// Appends the held rows below the grid's existing ones and empties the buffer.
        /// </summary>
        public void Flush()
        {
            if (mRows.Count > 0)
            {
                mGrid.Rows.AddRange(mRows.ToArray());
                mRows.Clear();
            }
        }
    }
}
