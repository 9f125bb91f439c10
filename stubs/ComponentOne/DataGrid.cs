/*
 * Stand-in for ComponentOne's C1DataGrid (C1.WPF.DataGrid), an outside grid control. Only the
 * members the curve editor calls: a WPF DataGrid that shows its ItemsSource, raises CommittedEdit
 * once an edited cell is committed, and gives cells by row and column whose Value writes the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace C1.WPF.DataGrid
{
    public class DataGridRow
    {
        internal DataGridRow(C1DataGrid grid, int index)
        {
            Grid = grid;
            Index = index;
        }

        internal readonly C1DataGrid Grid;

        public int Index { get; private set; }

        public object DataItem
        {
            get { return Grid.Items[Index]; }
        }
    }

    /// <summary>
    /// One cell; Value reads and writes the property that the cell's column shows.
    /// </summary>
    public class DataGridCell
    {
        private readonly int _column;

        internal DataGridCell(DataGridRow row, int column)
        {
            Row = row;
            _column = column;
        }

        public DataGridRow Row { get; private set; }

        public C1DataGrid DataGrid
        {
            get { return Row.Grid; }
        }

        public object Value
        {
            get { return Property.GetValue(Row.DataItem, null); }
            set
            {
                Property.SetValue(Row.DataItem, Convert.ChangeType(value, Property.PropertyType), null);
                DataGrid.Items.Refresh();
            }
        }

        private System.Reflection.PropertyInfo Property
        {
            get { return Row.DataItem.GetType().GetProperty(DataGrid.Columns[_column].SortMemberPath); }
        }
    }

    public class DataGridCellEventArgs : EventArgs
    {
        public DataGridCellEventArgs(DataGridCell cell)
        {
            Cell = cell;
        }

        public DataGridCell Cell { get; private set; }
    }

    public class C1DataGrid : System.Windows.Controls.DataGrid
    {
        public C1DataGrid()
        {
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            CellEditEnding += (s, e) =>
            {
                if (e.EditAction == DataGridEditAction.Commit)
                {
                    int row = Items.IndexOf(e.Row.Item);
                    int column = e.Column.DisplayIndex;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        CommitEdit(DataGridEditingUnit.Row, true);
                        CommittedEdit?.Invoke(this, new DataGridCellEventArgs(GetCell(row, column)));
                    }));
                }
            };
        }

        public event EventHandler<DataGridCellEventArgs> CommittedEdit;

        public IList<DataGridRow> Rows
        {
            get { return Enumerable.Range(0, Items.Count).Select(i => new DataGridRow(this, i)).ToList(); }
        }

        public DataGridCell GetCell(int row, int column)
        {
            return new DataGridCell(new DataGridRow(this, row), column);
        }
    }
}
