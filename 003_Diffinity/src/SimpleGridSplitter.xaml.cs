/*
 * Lets the user resize the two Grid columns or rows on either side of this control, either by
 * dragging it or with the arrow keys. The resize direction and the pair of tracks that change come
 * from ResizeDirection and ResizeBehavior. When those are left on Auto and BasedOnAlignment, they
 * come from the control's alignment and shape instead. Mouse down captures the mouse and records a
 * grid-relative position, each mouse move passes the change since the last event to ResizeColumns
 * or ResizeRows, and mouse up ends the drag and raises OnMoved. Both resize methods first clamp
 * the change to the tracks' min and max sizes, then either set new pixel sizes or recompute star
 * weights so star tracks end up at the dragged pixel size.
 */
using Lidgren.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Diffinity
{
    public partial class SimpleGridSplitter : UserControl
    {
        /// <summary>
        /// Number of pixels moved per arrow key press, unless KeyboardIncrement is set.
        /// </summary>
        private const double c_defaultKeyboardIncrement = 1.0;

        /// <summary>
        /// Pointer position, in the parent Grid's coordinates, at the previous mouse event during a
        /// drag; each move resizes by the difference from it.
        /// </summary>
        private Point          m_lastPosition;
        /// <summary>
        /// Set on mouse down and cleared on mouse up; mouse moves are ignored while it is false.
        /// </summary>
        private bool           m_dragging;
        /// <summary>
        /// Raised only from the mouse-up handler, so keyboard resizing does not raise it.
        /// </summary>
        public event EventHandler OnMoved;

        /// <summary>
        /// The default, BasedOnAlignment, makes DetermineEffectiveResizeBehavior choose the track
        /// pair from the control's alignment.
        /// </summary>
        public static readonly DependencyProperty ResizeBehaviorProperty =
            DependencyProperty.Register("ResizeBehavior", typeof(GridResizeBehavior), typeof(SimpleGridSplitter),
                                        new PropertyMetadata(GridResizeBehavior.BasedOnAlignment));

        public GridResizeBehavior ResizeBehavior
        {
            get { return (GridResizeBehavior)GetValue(ResizeBehaviorProperty); }
            set { SetValue(ResizeBehaviorProperty, value); }
        }

        /// <summary>
        /// Through the change callback, the cursor is updated as soon as the direction changes.
        /// </summary>
        public static readonly DependencyProperty ResizeDirectionProperty =
            DependencyProperty.Register("ResizeDirection", typeof(GridResizeDirection), typeof(SimpleGridSplitter),
                                        new PropertyMetadata(GridResizeDirection.Auto, OnResizeDirectionChanged));

        /// <summary>
        /// The static callback that WPF calls forwards to the virtual instance method, so
        /// subclasses can react by overriding it.
        /// </summary>
        private static void OnResizeDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var splitter = (SimpleGridSplitter)d;
            var oldValue = (GridResizeDirection)e.OldValue;
            var newValue = splitter.ResizeDirection;
            splitter.OnResizeDirectionChanged(oldValue, newValue);
        }

        protected virtual void OnResizeDirectionChanged(GridResizeDirection oldResizeDirection, GridResizeDirection newResizeDirection)
        {
            DetermineResizeCursor();
        }

        public GridResizeDirection ResizeDirection
        {
            get { return (GridResizeDirection)GetValue(ResizeDirectionProperty); }
            set { SetValue(ResizeDirectionProperty, value); }
        }

        public static readonly DependencyProperty KeyboardIncrementProperty =
            DependencyProperty.Register("KeyboardIncrement", typeof(double), typeof(SimpleGridSplitter), new FrameworkPropertyMetadata(c_defaultKeyboardIncrement));

        public double KeyboardIncrement
        {
            get { return (double)GetValue(KeyboardIncrementProperty); }
            set { SetValue(KeyboardIncrementProperty, value); }
        }

        /// <summary>
        /// An explicit Columns or Rows value wins. On Auto, a splitter not stretched horizontally
        /// resizes columns, and one stretched horizontally but not vertically resizes rows. One
        /// stretched both ways picks by shape: a 5 by 400 splitter (width not above height) resizes
        /// columns, and a 400 by 5 one resizes rows.
        /// </summary>
        private GridResizeDirection DetermineEffectiveResizeDirection()
        {
            if (ResizeDirection == GridResizeDirection.Columns)
                return GridResizeDirection.Columns;
            if (ResizeDirection == GridResizeDirection.Rows)
                return GridResizeDirection.Rows;
            if (HorizontalAlignment != HorizontalAlignment.Stretch)
                return GridResizeDirection.Columns;
            if (HorizontalAlignment == HorizontalAlignment.Stretch && VerticalAlignment != VerticalAlignment.Stretch)
                return GridResizeDirection.Rows;
            if (HorizontalAlignment == HorizontalAlignment.Stretch && VerticalAlignment == VerticalAlignment.Stretch && ActualWidth <= ActualHeight)
                return GridResizeDirection.Columns;
            return GridResizeDirection.Rows;
        }

        /// <summary>
        /// An explicit pair wins. Under BasedOnAlignment, a Top or Left aligned splitter pairs the
        /// previous track with its own, and a Bottom or Right aligned one pairs its own track with
        /// the next. Any other alignment pairs the tracks on either side of it.
        /// </summary>
        private GridResizeBehavior DetermineEffectiveResizeBehavior()
        {
            if (ResizeBehavior == GridResizeBehavior.CurrentAndNext)
                return GridResizeBehavior.CurrentAndNext;
            if (ResizeBehavior == GridResizeBehavior.PreviousAndCurrent)
                return GridResizeBehavior.PreviousAndCurrent;
            if (ResizeBehavior == GridResizeBehavior.PreviousAndNext)
                return GridResizeBehavior.PreviousAndNext;
            if (DetermineEffectiveResizeDirection() == GridResizeDirection.Rows)
            {
                if (VerticalAlignment == VerticalAlignment.Top)
                    return GridResizeBehavior.PreviousAndCurrent;
                if (VerticalAlignment == VerticalAlignment.Bottom)
                    return GridResizeBehavior.CurrentAndNext;
                return GridResizeBehavior.PreviousAndNext;
            }
            else
            {
                if (HorizontalAlignment == HorizontalAlignment.Left)
                    return GridResizeBehavior.PreviousAndCurrent;
                if (HorizontalAlignment == HorizontalAlignment.Right)
                    return GridResizeBehavior.CurrentAndNext;
                return GridResizeBehavior.PreviousAndNext;
            }
        }

        /// <summary>
        /// The cursor shape follows the effective direction, which can depend on alignment and
        /// actual size.
        /// </summary>
        private void DetermineResizeCursor()
        {
            var effectiveResizeDirection = DetermineEffectiveResizeDirection();
            if (effectiveResizeDirection == GridResizeDirection.Columns)
                Cursor = Cursors.SizeWE;
            else
                Cursor = Cursors.SizeNS;
        }

        /// <summary>
        /// Focusable and IsTabStop let the splitter take keyboard focus, so OnKeyDown receives the
        /// arrow keys.
        /// </summary>
        public SimpleGridSplitter()
        {
            Focusable  = true;
            IsTabStop  = true;
            InitializeComponent();
            DetermineResizeCursor();
        }

        /// <summary>
        /// The cursor is recomputed here because ActualWidth and ActualHeight are only known after
        /// layout, and in Auto mode they can change the direction chosen in the constructor.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            DetermineResizeCursor();
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming when the pointer leaves the thin
        /// splitter. The position is taken relative to the Grid, not the splitter, because the
        /// splitter itself moves as the tracks resize.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.CaptureMouse();
            var grid   = GetGrid();
            m_lastPosition = e.GetPosition(grid);
            m_dragging = true;
            this.Focus();
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves that are not part of a drag are ignored.
            if (!m_dragging)
                return;

            var direction = DetermineEffectiveResizeDirection();
            var grid      = GetGrid();
            var point     = e.GetPosition(grid);
           
            if (direction == GridResizeDirection.Columns)
            {
                double deltaX = point.X - m_lastPosition.X;
                ResizeColumns(grid, deltaX);
            }
            else
            {
                double deltaY = point.Y - m_lastPosition.Y;
                ResizeRows(grid, deltaY);
            }

            // Storing the position after each resize makes the next delta incremental. Without
            // this step, the whole distance since mouse down would be applied again on every move.
            m_lastPosition = point;
        }

        /// <summary>
        /// Ends the drag and tells listeners that the layout has settled.
        /// </summary>
        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ReleaseMouseCapture();
            m_dragging = false;
            OnMoved?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Only the two arrow keys along the effective direction resize and are marked handled; all
        /// other keys pass through.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            var direction = DetermineEffectiveResizeDirection();
            if (direction == GridResizeDirection.Columns)
            {
                if (e.Key == Key.Left)
                {
                    ResizeColumns(GetGrid(), -KeyboardIncrement);
                    e.Handled = true;
                }
                else if (e.Key == Key.Right)
                {
                    ResizeColumns(GetGrid(), KeyboardIncrement);
                    e.Handled = true;
                }
            }
            else
            {
                if (e.Key == Key.Up)
                {
                    ResizeRows(GetGrid(), -KeyboardIncrement);
                    e.Handled = true;
                }
                else if (e.Key == Key.Down)
                {
                    ResizeRows(GetGrid(), KeyboardIncrement);
                    e.Handled  = true;
                }
            }
        }

        /// <summary>
        /// Chooses the column pair from the effective behavior. With CurrentAndNext, a splitter in
        /// column 1 grows column 1 and shrinks column 2 by deltaX. A positive deltaX always
        /// enlarges the earlier column of the pair.
        /// </summary>
        public void ResizeColumns(Grid grid, double deltaX)
        {
            var behavior = DetermineEffectiveResizeBehavior();
            var column   = Grid.GetColumn(this);
            var prevCol = 0;
            var nextCol = 0;
            switch (behavior)
            {
                case GridResizeBehavior.PreviousAndCurrent: prevCol = column - 1; nextCol = column; break;
                case GridResizeBehavior.PreviousAndNext: prevCol = column - 1; nextCol = column + 1; break;
                default: prevCol = column; nextCol = column + 1; break;
            }

            // Nothing is resized when the pair runs past the first or last column.
            if (prevCol < 0 || nextCol >= grid.ColumnDefinitions.Count)
                return;

            var prev = grid.ColumnDefinitions[prevCol];
            var next = grid.ColumnDefinitions[nextCol];
            var prevEffectiveResize = prev.Width.GridUnitType;
            var nextEffectiveResize = next.Width.GridUnitType;
            var prevPixelWidth = prev.ActualWidth;
            var nextPixelWidth = next.ActualWidth;
            var prevMaxSize = prev.MaxWidth;
            var nextMaxSize = next.MaxWidth;
            var prevMinSize = prev.MinWidth;
            var nextMinSize = next.MinWidth;
            
            // Clamps deltaX so the earlier column stays within its MinWidth and MaxWidth and the
            // later column within its own. The checks run in order, so a later check overrides an
            // earlier one.
            if (prevPixelWidth + deltaX > prevMaxSize)
                deltaX = MathUtils.Max(0, prev.MaxWidth - prevPixelWidth);
            if (prevPixelWidth + deltaX < prevMinSize)
                deltaX = MathUtils.Min(0, prev.MinWidth - prevPixelWidth);
            if (nextPixelWidth - deltaX > nextMaxSize)
                deltaX = -MathUtils.Max(0, next.MaxWidth - nextPixelWidth);
            if (nextPixelWidth - deltaX < nextMinSize)
                deltaX = -MathUtils.Min(0, next.MinWidth - nextPixelWidth);

            var prevNewWidth = prevPixelWidth + deltaX;
            var nextNewWidth = nextPixelWidth - deltaX;

            try
            {
                // BeginInit and EndInit bracket both width changes, so the Grid does not lay out
                // between the two tracks' updates. EndInit sits in finally so it also runs on the
                // early return.
                grid.BeginInit();

                // Adds up the star weights and subtracts every non-star column's actual width from
                // the Grid's width. This leaves prevRemainingWidth as the pixels shared by the
                // star columns.
                double sumOfStarColumns = 0.0;
                double prevRemainingWidth = grid.ActualWidth;
                if (prevEffectiveResize == GridUnitType.Star || nextEffectiveResize == GridUnitType.Star)
                {
                    foreach (var col in grid.ColumnDefinitions)
                    {
                        if (col.Width.GridUnitType == GridUnitType.Star)
                            sumOfStarColumns += col.Width.Value;
                        else
                            prevRemainingWidth -= col.ActualWidth;
                    }
                }

                if (prevEffectiveResize == GridUnitType.Star)
                {
                    if (nextEffectiveResize == GridUnitType.Star)
                    {
                        // Returns without a change when the star columns share under one pixel,
                        // since that space is the divisor below.
                        if (prevRemainingWidth < 1.0)
                            return;

                        // Gives the earlier column the share of the total star weight that matches
                        // its new share of star pixels. The later column loses exactly the weight
                        // that one gains, so the total stays the same. Example: weights 1 and 1
                        // (total 2) over 400 pixels, with the earlier column dragged from 200 to
                        // 250, give 2*250/400 = 1.25 and 1-0.25 = 0.75, that is 250 and 150
                        // pixels.
                        var oldPrevStar    = prev.Width.Value;
                        var newPrevStar    = Lidgren.Core.MathUtils.Max(0, sumOfStarColumns * prevNewWidth / prevRemainingWidth);
                        prev.Width         = new GridLength(newPrevStar, GridUnitType.Star);
                        next.Width         = new GridLength(Lidgren.Core.MathUtils.Max(0, next.Width.Value - (newPrevStar - oldPrevStar)), GridUnitType.Star);
                    }
                    else
                    {
                        // The later column is fixed width, so its change (here equal to deltaX) is
                        // added to the star space. The divisor is then the pixels of the other
                        // star columns after the move, and the earlier column's weight relative to
                        // theirs matches the pixel ratio. Example: two 1-star columns of 200
                        // pixels and a fixed later column of 100, dragged +50: the divisor is
                        // 400+50-250 = 200 and the new weight is 1*250/200 = 1.25.
                        var nextFixedWidth = nextPixelWidth - nextNewWidth;
                        if (prevRemainingWidth + nextFixedWidth - prevNewWidth >= 1.0)
                        { 
                            var newPrevStar = Lidgren.Core.MathUtils.Max(0, (sumOfStarColumns - prev.Width.Value) * prevNewWidth / (prevRemainingWidth + nextFixedWidth - prevNewWidth));
                            prev.Width      = new GridLength(newPrevStar, GridUnitType.Star);
                        }
                    }
                }
                else
                    prev.Width = new GridLength(prevNewWidth, GridUnitType.Pixel);

                // When both columns are stars, the later column was already set above. A fixed
                // later column always gets its new pixel width.
                if (nextEffectiveResize == GridUnitType.Star)
                {
                    if (prevEffectiveResize != GridUnitType.Star)
                    {
                        // This mirrors the star-before-fixed case: the earlier fixed column's
                        // change is added to the star space, and the later column gets a weight
                        // matching its new pixels against the other star columns.
                        var prevFixedWidth = prevPixelWidth - prevNewWidth;
                        var nextRemainingWidth = prevRemainingWidth + prevFixedWidth - nextNewWidth;
                        if (nextRemainingWidth >= 1.0)
                        {
                            var newNextStar = Lidgren.Core.MathUtils.Max(0, (sumOfStarColumns - next.Width.Value) * nextNewWidth / nextRemainingWidth);
                            next.Width      = new GridLength(newNextStar, GridUnitType.Star);
                        }
                    }
                }
                else
                    next.Width = new GridLength(nextNewWidth, GridUnitType.Pixel);
            }
            finally
            {
                grid.EndInit();
            }
        }

        /// <summary>
        /// Works like ResizeColumns on RowDefinitions and heights. It is called from the mouse and
        /// keyboard handlers in row mode.
        /// </summary>
        private void ResizeRows(Grid grid, double deltaY)
        {
            var behavior = DetermineEffectiveResizeBehavior();
            var row      = Grid.GetRow(this);
            var prevRow  = 0;
            var nextRow  = 0;
            switch (behavior)
            {
                case GridResizeBehavior.PreviousAndCurrent: prevRow = row - 1; nextRow = row; break;
                case GridResizeBehavior.PreviousAndNext:    prevRow = row - 1; nextRow = row + 1; break;
                default:                                    prevRow = row; nextRow = row + 1; break;
            }

            if (prevRow < 0 || nextRow >= grid.RowDefinitions.Count)
                return;

            var prev           = grid.RowDefinitions[prevRow];
            var next           = grid.RowDefinitions[nextRow];
            var prevEffectiveResize = prev.Height.GridUnitType;
            var nextEffectiveResize = next.Height.GridUnitType;
            var prevPixelHeight = prev.ActualHeight;
            var nextPixelHeight = next.ActualHeight;
            var prevMaxSize    = prev.MaxHeight;
            var nextMaxSize    = next.MaxHeight;
            var prevMinSize    = prev.MinHeight;
            var nextMinSize    = next.MinHeight;

            // Example of the clamp: the earlier row is 100 high with MaxHeight 120, and the later
            // row is 200 with MinHeight 190. A delta of +50 is first cut to 20. That would leave
            // the later row at 180, so it is cut again to -Math.Min(0, 190-200) = 10, giving rows
            // of 110 and 190.
            if (prevPixelHeight + deltaY > prevMaxSize)
                deltaY = Math.Max(0, prev.MaxHeight - prevPixelHeight);
            if (prevPixelHeight + deltaY < prevMinSize)
                deltaY = Math.Min(0, prev.MinHeight - prevPixelHeight);
            if (nextPixelHeight - deltaY > nextMaxSize)
                deltaY = -Math.Max(0, next.MaxHeight - nextPixelHeight);
            if (nextPixelHeight - deltaY < nextMinSize)
                deltaY = -Math.Min(0, next.MinHeight - nextPixelHeight);

            var prevNewHeight = prevPixelHeight + deltaY;
            var nextNewHeight = nextPixelHeight - deltaY;

            try
            {
                grid.BeginInit();

                double sumOfStarRows = 0.0;
                double prevRemainingHeight = grid.ActualHeight;
                if (prevEffectiveResize == GridUnitType.Star || nextEffectiveResize == GridUnitType.Star)
                {
                    foreach (var rowDefinition in grid.RowDefinitions)
                    {
                        if (rowDefinition.Height.GridUnitType == GridUnitType.Star)
                            sumOfStarRows += rowDefinition.Height.Value;
                        else
                            prevRemainingHeight -= rowDefinition.ActualHeight;
                    }
                }

                if (prevEffectiveResize == GridUnitType.Star)
                {
                    if (nextEffectiveResize == GridUnitType.Star)
                    {
                        if (prevRemainingHeight < 1.0)
                            return;

                        var oldPrevStar    = prev.Height.Value;
                        // The earlier row takes the star share that matches its new pixel share.
                        // The later row's weight drops by the same amount (never below zero), so
                        // the total star weight of the rows stays the same.
                        var newPrevStar    = Math.Max(0, sumOfStarRows * prevNewHeight / prevRemainingHeight);
                        prev.Height        = new GridLength(newPrevStar, GridUnitType.Star);
                        next.Height        = new GridLength(Lidgren.Core.MathUtils.Max(0, next.Height.Value - newPrevStar + oldPrevStar), GridUnitType.Star);
                    }
                    else
                    {
                        var nextFixedHeight = nextPixelHeight - nextNewHeight;
                        if (prevRemainingHeight + nextFixedHeight - prevNewHeight >= 1.0)
                        {
                            var newPrevStar = Math.Max(0, (sumOfStarRows - prev.Height.Value) * prevNewHeight / (prevRemainingHeight + nextFixedHeight - prevNewHeight));
                            prev.Height     = new GridLength(newPrevStar, GridUnitType.Star);
                        }
                    }
                }
                else
                    prev.Height = new GridLength(prevNewHeight, GridUnitType.Pixel);

                if (nextEffectiveResize == GridUnitType.Star)
                {
                    if (prevEffectiveResize != GridUnitType.Star)
                    {
                        var prevFixedHeight    = prevPixelHeight - prevNewHeight;
                        var nextRemainingHeight = prevRemainingHeight + prevFixedHeight - nextNewHeight;
                        if (nextRemainingHeight >= 1.0)
                        {
                            var newNextStar = Math.Max(0, (sumOfStarRows - next.Height.Value) * nextNewHeight / nextRemainingHeight);
                            next.Height     = new GridLength(newNextStar, GridUnitType.Star);
                        }
                    }
                }
                else
                    next.Height = new GridLength(nextNewHeight, GridUnitType.Pixel);
            }
            finally
            {
                grid.EndInit();
            }
        }

        /// <summary>
        /// The splitter must be a direct child of a Grid; any other parent goes to
        /// CoreException.Throw.
        /// </summary>
        private Grid GetGrid()
        {
            var grid = this.Parent as Grid;
            if (grid == null)
                CoreException.Throw("SimpleGridSplitter only works when hosted in a Grid.");
            return grid;
        }
    }
}
