/*
 * Lays the months of a date range into grid rows of a fixed column count, tagging each month with
 * its row and column; each row keeps the tallest month's height.
 */
using System;
using System.Collections.Generic;

namespace YearlyTimerSetup
{
    public class DisplayRow
    {
        public int RowIndex {get; set;}
        public List<CalendarMonth> Months {get;set;}

        /// <summary>
        /// The setter only ever raises the value, starting from 0, so assigning each month's height
        /// leaves the largest.
        /// </summary>
        public int MaxRows {
            get{return _maxRows; }
            set{
                if(value > _maxRows) _maxRows = value;
            }
        }
        
        private int _maxRows{get;set;}

        public DisplayRow()
        {
            Months = new List<CalendarMonth>();
        }
        
        public static List<DisplayRow> GetDisplayRows(DateTime StartDate, DateTime EndDate, int ColumnCount)
        {
            List<DisplayRow> rows = new List<DisplayRow>();
            int cols = 0;
            int rowCounter = 0;
            DisplayRow row = new DisplayRow();
            rows.Add(row);
            // Month n is StartDate plus cols + row × ColumnCount months; January to December with
            // 4 columns gives three full rows, and the empty fourth row opened after December is
            // removed below.
            while(StartDate.AddMonths(cols+(rowCounter*ColumnCount)).LastDayOfMonth() <= EndDate.LastDayOfMonth())
            {
                CalendarMonth m = new CalendarMonth(StartDate.AddMonths(cols+(rowCounter*ColumnCount)));
                
                row.Months.Add(m);
                
                row.MaxRows = m.Rows + 2;
                row.RowIndex = rowCounter;
                
                m.RowIndex = rowCounter;
                m.ColIndex = cols;
                
                cols++;
                if(cols == ColumnCount)
                {
                    cols = 0;
                    rowCounter ++;
                    row = new DisplayRow();
                    rows.Add(row);
                }
            }
            if(row.Months.Count == 0) rows.Remove(row);
            
            return rows;
        }
    }
}
