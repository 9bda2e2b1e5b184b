/*
 * Stores a titled two-dimensional table in a form XmlSerializer can write, as a list of rows that
 * each hold a list of cells. The constructor copies a rectangular array cell by cell using the row
 * and column label lists.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace MaxQuant2.QcModel 
{
	public class Matrix<T> 
	{
        protected Matrix() { }

        public Matrix(string title, T[,] matrix, List<string> rows, List<string> columns) 
        {
            Title = title;
            this.rows = rows;
            this.columns = columns;
 		
            // The array must be at least rows.Count by columns.Count. For example, with two row
            // labels and three column labels, matrix[1,2] becomes Values[1].Cells[2].Value.
            for (int i = 0; i < rows.Count; i++) 
            {
                Row<T> row = new Row<T>();
                row.Cells = new List<Cell<T>>();
                for (int j = 0; j < columns.Count; j++) 
                {
                    row.Cells.Add(new Cell<T>() { Value = matrix[i, j] });
                }
                items.Add(row);
            }
        } 
    
        string title;

        public string Title 
        {
        	get { return title; } set	{ title = value; }
        }

        /// <summary>
        /// Created by its initializer before the constructor body runs, so the constructor can add
        /// rows to it; Values returns this same list.
        /// </summary>
        private List<Row<T>> items = new List<Row<T>> ();

        List<string> columnsProp;

        public List<string> columns {
            get { return columnsProp; }
        	set { columnsProp = value; }
        }

        /// <summary>
        /// Not set by the constructor; it stays null unless assigned.
        /// </summary>
        public List<string> AlternativLabel { get; set; }

        List<string> rowsProp;

        public List<string> rows {
            get { return rowsProp; }
        	set { rowsProp = value; }
        }

        [XmlArrayItem("rows")]
        public List<Row<T>> Values 
        {
            get 
            {
                return items;
            }
            set
            {
                items = value;
            }
        }
	}

    public class Row<T> 
    {
        List<Cell<T>> cells;
        [XmlElement("row")]
        public List<Cell<T>> Cells 
        {
        	get { return cells; }
        	set { cells = value; }
        }
        /// <summary>
        /// Leaves Cells null; the Matrix constructor creates the list for each row.
        /// </summary>
        public Row() { }
    }
    
    [XmlType(AnonymousType=true)]
    [XmlRoot(ElementName="cell", IsNullable=false)]
    public class Cell<T> 
    {
        T data;

        [XmlElement("cell")]
        public T Value {
            get { return data; }
        	set { data = value; }
        }

        public Cell() { }
    }
}
