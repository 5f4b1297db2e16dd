/*
 * Arranges the visible children row by row into a grid of equal cells and skips collapsed ones.
 * The setters for Rows, Columns and FirstColumn reject negative values, and any change to them
 * invalidates measure. MeasureOverride then calls UpdateRowsColums, which derives any count left
 * at 0 from the number of visible children and stores the effective grid in _columns and _rows.
 * ArrangeOverride reads those stored fields, so it relies on a measure pass having run first. It
 * also spreads leftover pixels across columns and rows, so cells differ by at most one pixel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using C1.Util.Licensing;

namespace C1.Phone
{
/// <summary>   
/// Represents an C1UniformGrid control for arranging  child elements in a grid
/// in which all cells have the same size.
/// </summary>
  public class C1UniformGrid : Panel
  {
    /// <summary>
    /// Pairs a pixel offset (First) with a pixel length (Second) for one column or row, built fresh
    /// in each arrange pass.
    /// </summary>
    internal struct IntTuple
    {
      public int First { get; set; }
      public int Second { get; set; }
    }

  #region Constants

    /// <summary>
    /// Identifies the Columns dependency property.
    /// It is a layout property. Changing of it leads to the calling of 
    /// measurement layout pass.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns",
      typeof(int), typeof(C1UniformGrid), new PropertyMetadata(0, OnColumnsPropertyChanged));
    
    /// <summary>
    /// Identifies the Rows dependency property.
    /// It is a layout property. Changing of it leads to the calling of 
    /// measurement layout pass.
    /// </summary>
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register("Rows",
      typeof(int), typeof(C1UniformGrid), new PropertyMetadata(0, OnRowsPropertyChanged));
    
    /// <summary>
    /// Identifies the FirstColumn dependency property.
    /// It is a layout property. Changing of it leads to the calling of 
    /// measurement layout pass.
    /// </summary>
    public static readonly DependencyProperty FirstColumnProperty = DependencyProperty.Register("FirstColumn",
      typeof(int), typeof(C1UniformGrid), new PropertyMetadata(0, OnFirstColumnPropertyChanged));

    /// <summary>
    /// Format string for Throw: {0} receives the rejected value and {1} the property name.
    /// </summary>
    private const string InvalidArgumentMessage = "'{0}' is not a valid value for property '{1}'.";

  #endregion

  #region Public Properties
    /// <summary>
    /// Gets or sets the columns of this C1UniformGrid. 
    /// The columns of this C1UniformGrid must be a non-negative integer.
    /// </summary>
    public int Columns
    {
      get
      {
        return (int)GetValue(ColumnsProperty);
      }
      set
      {
        SetColumnsValue(value);
      }
    }

    // Called when ColumnsProperty  changed        
    private static void OnColumnsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var uniformGrid = d as C1UniformGrid;
      var oldVal = (int)e.OldValue;
      var newVal = (int)e.NewValue;
      // Only a real change re-runs layout; the measure pass then recomputes the effective grid,
      // and arrange follows it.
      if (newVal != oldVal)
      {
        uniformGrid.InvalidateMeasure();
      }
    }


    /// <summary>
    /// Gets or sets the rows of this C1UniformGrid. 
    /// The rows of this C1UniformGrid must be a non-negative integer.
    /// </summary>
    public int Rows
    {
      get
      {
        return (int)GetValue(RowsProperty);
      }
      set
      {
        SetRowsValue(value);
      }
    }

    // Called when RowsProperty  changed
    private static void OnRowsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var uniformGrid = d as C1UniformGrid;
      var oldVal = (int)e.OldValue;
      var newVal = (int)e.NewValue;
      if (newVal != oldVal)
      {
        uniformGrid.InvalidateMeasure();
      }
    }


    /// <summary>
    /// Gets or sets first column index.  
    /// The FirstColumn of this C1UniformGrid must be a non-negative integer.
    /// </summary>
    public int FirstColumn
    {
      get
      {
        return (int)GetValue(FirstColumnProperty);
      }
      set
      {
        SetFirstColumnValue(value);
      }
    }

    // Called when FirstColumnProperty  changed
    private static void OnFirstColumnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var uniformGrid = d as C1UniformGrid;
      var oldVal = (int)e.OldValue;
      var newVal = (int)e.NewValue;
      if (newVal != oldVal)
      {
        uniformGrid.InvalidateMeasure();
      }
    }
  #endregion    

  #region Constructors

    /// <summary>
    /// Initializes a new instance of the C1UniformGrid class.
    /// </summary>
    public C1UniformGrid()
    {
      // Passes the type and this instance to LicenseHelper.License; no layout state is set here.
      SetCustomDefaultValues();
    }
  #endregion    

  #region Private methods

    /// <summary>
    /// Rejects negative counts before they reach the dependency property, so a failing set throws
    /// ArgumentException and the previous value stays in place; zero is allowed and means the count
    /// is computed during measure.
    /// </summary>
    private void SetRowsValue(int newValue)
    {           
      if (newValue >= 0)
      {
        SetValue(RowsProperty, newValue);     
        return;
      }
      Throw(newValue, "Rows");
    }  
   
    private void SetColumnsValue(int newValue)
    {      
      if (newValue >= 0)
      {
        SetValue(ColumnsProperty, newValue);
        return;
      }
      Throw(newValue, "Columns");
    }  
    
    private void SetFirstColumnValue(int newValue)
    {      
      if (newValue >= 0)
      {
        SetValue(FirstColumnProperty, newValue);
        return;
      }
      Throw(newValue, "FirstColumn");
    }  

    /// <summary>
    /// Always throws; the setters return early on success, so this runs only for negative input,
    /// e.g. Rows = -2 gives "'-2' is not a valid value for property 'Rows'.".
    /// </summary>
    static void Throw(int value, string propName)
    {
      throw new ArgumentException(string.Format(InvalidArgumentMessage,
        value.ToString(), propName));
    }

    private void SetCustomDefaultValues()
    {
      LicenseHelper.License(typeof (C1UniformGrid), this);
    }

  #endregion   

    #region Overrides

    /// <summary>
    /// When overridden in a derived class, measures the size in layout required 
    /// for child elements and determines a size for the C1UniformGrid.
    /// </summary>
    /// <param name="constraint">
    /// The available size that parent can give to the child. 
    /// This is soft constraints and child can return a larger size to give additional content.
    /// </param>
    /// <returns>The size that child requires for its content.</returns>
    protected override Size MeasureOverride(Size constraint)
    {
      // Must run first: it leaves _columns and _rows at 1 or more, which keeps the divisions below
      // and in ArrangeOverride away from zero.
      UpdateRowsColums();
      // Each child is offered an equal share of the available space; an infinite constraint stays
      // infinite after the division.
      var childConstraint =
        new Size(constraint.Width / _columns, constraint.Height / _rows);
      var maxcelldx = 0d;
      var maxcelldy = 0d;
      UIElementCollection children = Children;
      var childrenCount = children.Count;
      for (int i = 0; i < childrenCount; i++)
      {        
        UIElement child = children[i];
        // Collapsed children take no cell, are not measured and do not affect the cell size.
        if (child.Visibility == Visibility.Collapsed) continue;
        child.Measure(childConstraint);
        maxcelldx = Math.Max(maxcelldx, child.DesiredSize.Width);
        maxcelldy = Math.Max(maxcelldy, child.DesiredSize.Height);
      }

      // The desired size is the largest child size times the cell count, truncated to whole
      // pixels; e.g. 3 columns with a widest child of 40.5 give 121.
      return new Size((int)(maxcelldx * _columns), (int)(maxcelldy * _rows));
    }

    /// <summary>
    /// When overridden in a derived class, positions child elements 
    /// and determines a size for a C1UniformGrid derived class.
    /// </summary>
    /// <param name="arrangeSize">
    /// The final area within the parent that this object should use to arrange itself.
    /// </param>
    /// <returns>The actual size that is used after the element is arranged in layout.</returns>
    protected override Size ArrangeOverride(Size arrangeSize)
    {
      // Cell sizes are truncated to whole pixels; the remainder is handed out below, one pixel at
      // a time.
      var cellHeight = (int)(arrangeSize.Height / _rows);
      var cellWidth = (int)(arrangeSize.Width / _columns);

      var columns = new List<IntTuple>();
            
      int xaccum = 0;
      // Per-column share of the leftover width. Example: width 107 and 4 columns give cellWidth 26
      // and a share of 0.75; dx runs 0.75, 1.5, 1.25, 1.0, so the widths are 26, 27, 27, 27 at
      // offsets 0, 26, 53, 80, because a running total of 1 or more earns the extra pixel.
      var xaccumd = (arrangeSize.Width - _columns * cellWidth) / _columns;
      double dx = 0;
      for (int i = 0; i < _columns; i++)
      {
        dx += xaccumd;        
        var tempCol = new IntTuple { First = xaccum };
        if (dx >= 1)
        {
          tempCol.Second = cellWidth+1;
          dx--;
        }
        else 
        {
          tempCol.Second = cellWidth;
        }

        columns.Add(tempCol);
        xaccum += tempCol.Second;
      }

      var rows = new List<IntTuple>();
      int yaccum = 0;
      // Spreads the leftover height across rows the same way the columns loop spreads width.
      double yaccumd = (arrangeSize.Height - _rows * cellHeight) / _rows;
      double dy = 0;
      for (int i = 0; i < _rows; i++)
      {
        dy += yaccumd;

        var tempRow = new IntTuple { First = yaccum };
        if (dy >= 1)
        {
          tempRow.Second = cellHeight+1;
          dy--;
        }
        else
        {
          tempRow.Second = cellHeight;
        }

        rows.Add(tempRow);
        yaccum += tempRow.Second;
      }

      // Repeats the FirstColumn clamp from UpdateRowsColums so the starting index is valid for the
      // columns list; any out-of-range value falls back to column 0.
      int startColumn = FirstColumn;
      if (startColumn > Columns)
        startColumn = 0;
      if (startColumn >= _columns)
        startColumn = 0;
      int row = 0;

      // Fills cells left to right and wraps to the next row when the column index reaches
      // _columns, so only the first row is shifted by FirstColumn.
      foreach (var child in Children)
      {
        if (child.Visibility == Visibility.Collapsed) continue;

        var cell = columns[startColumn];
        var cell2 = rows[row];

        child.Arrange(new Rect(cell.First, cell2.First, cell.Second, cell2.Second));

        ++startColumn;
        if (startColumn == _columns)
        {
          row++;
          startColumn = 0;
        }
      }

      // Always claims the full offered size, whatever the children used.
      return arrangeSize;
    }

    /// <summary>
    /// Effective grid size, written by UpdateRowsColums during measure and read by ArrangeOverride;
    /// after a measure pass both are at least 1.
    /// </summary>
    private int _columns;
    private int _rows;

    private void UpdateRowsColums()
    {
      _columns = Columns;
      _rows = Rows;
      // FirstColumn applies only when it fits within the given column count; with Columns at 0 it
      // is always reset to 0.
      var startColumn = FirstColumn;
      if (startColumn >= _columns)
        startColumn = 0;

      int nonCollapsedChildren = 0;
      UIElementCollection children = Children;
      int childrenCount = children.Count;
      for (int i = 0; i < childrenCount; i++)
      {
        if (children[i].Visibility == Visibility.Collapsed) continue;
        nonCollapsedChildren++;
      }

      // If fixed Rows and Columns cannot hold every child after the FirstColumn offset, Rows is
      // dropped and recomputed from Columns. Example: Rows 2, Columns 3, FirstColumn 1 and 6
      // children give 6 - 1 = 5 < 6, so rows become (6 + 1 + 2) / 3 = 3. Collapsed children take
      // no cell, so they are not counted.
      if (_rows > 0 && _columns > 0 &&
        _rows * _columns - startColumn < nonCollapsedChildren)
      {
        _rows = 0;
      }

      if (_rows > 0 && _columns > 0)
        return;

      // An empty panel still gets a 1 by 1 grid, so neither count ends at 0.
      if (nonCollapsedChildren == 0)
        nonCollapsedChildren = 1;
            
      // Only a missing count is derived. With Rows set and Columns at 0, columns are the
      // rounded-up quotient of children by rows, without the FirstColumn offset; e.g. Rows 2 and 5
      // children give (5 + 1) / 2 = 3.
      if (_rows <= 0)
      {
        if (_columns > 0)
          _rows = (nonCollapsedChildren + startColumn + _columns - 1) / _columns;
        else
        {
          // With neither count set, the grid is square and uses the rounded-up square root: 5
          // children give 2, which is raised to 3, so the grid is 3 by 3.
          _rows = (int)Math.Sqrt(nonCollapsedChildren);
          if (_rows * _rows < nonCollapsedChildren)
            ++_rows;
          _columns = _rows;
        }
      }
      else if (_columns <= 0)
        _columns = (nonCollapsedChildren + _rows - 1) / _rows;
    }
    #endregion    

  }
}
