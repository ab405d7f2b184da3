
namespace GalroDex.App.Ui;

/// <summary>
/// The folder list and the message list: variable-height rows, one paint pass, no controls inside the rows.
/// Selection is deliberately not here - a folder list has no selection, so the two are kept separate.
/// </summary>
internal abstract class RowList : Control
{
    private int[] _tops = [];
    private int _total, _offset, _hover = -1;
    private bool _barHover, _dragging;
    private int _dragStartY, _dragStartOffset;

    protected RowList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;//a screen reader treats the list as one list
    }

    protected abstract int RowCount { get; }
    protected virtual bool Selectable(int i) => true;
    protected abstract int RowHeight(int i);
    protected abstract void PaintRow(Graphics g, int i, Rectangle r, bool hover);
    protected abstract Color Back { get; }

    /// <summary>The row under the pointer, or -1 - the owner paints its effects itself.</summary>
    public int HoverIndex => _hover;

    protected int Offset => _offset;

    public void RowsChanged()
    {
        var n = RowCount;
        _tops = new int[n + 1];
        for (var i = 0; i < n; i++) _tops[i + 1] = _tops[i] + RowHeight(i);
        _total = _tops[n];
        ClampOffset();
        if (_hover >= n) _hover = -1;
        Invalidate();
    }

    protected Rectangle RowRect(int i)
    {
        if (i < 0 || i + 1 >= _tops.Length) return Rectangle.Empty;
        return new Rectangle(0, _tops[i] - _offset, Width, _tops[i + 1] - _tops[i]);
    }

    /// Repaints one row's strip, not the whole list.
    public void InvalidateRow(int i)
    {
        var r = RowRect(i);
        if (!r.IsEmpty) Invalidate(r);
    }

    protected int IndexAt(int y)
    {
        var abs = y + _offset;
        if (abs < 0 || abs >= _total) return -1;
        int lo = 0, hi = _tops.Length - 2;
        while (lo <= hi)
        {
            var m = (lo + hi) / 2;
            if (_tops[m + 1] <= abs) lo = m + 1;
            else if (_tops[m] > abs) hi = m - 1;
            else return m;
        }
        return -1;
    }

    private int MaxOffset => Math.Max(0, _total - Height);

    private void ClampOffset() => _offset = Math.Max(0, Math.Min(_offset, MaxOffset));

    public void ScrollTo(int offset)
    {
        _offset = offset;
        ClampOffset();
        Invalidate();
        OnScrolled();
    }

    public int ScrollOffset => _offset;

    public void EnsureVisible(int i)
    {
        var r = RowRect(i);
        if (r.IsEmpty) return;//no such row
        if (r.Top < 0) ScrollTo(_offset + r.Top);
        else if (r.Bottom > Height) ScrollTo(_offset + r.Bottom - Height);
    }

    /// Called after every scroll and resize; the owner can check NearEnd to fetch more.
    protected virtual void OnScrolled() { }

    /// Within a screenful of the end.
    public bool NearEnd => _total - (_offset + Height) < Height;

    protected override void OnResize(EventArgs e)//the offset belongs to the old height - clamp before painting it, not a frame late
    {
        base.OnResize(e);
        ClampOffset();
        OnScrolled();//a taller list can have room for another page even though it can't scroll yet
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var lines = SystemInformation.MouseWheelScrollLines;
        if (lines <= 0) lines = 3;
        ScrollTo(_offset - e.Delta * lines * Theme.S(this, 18) / 120);
        UpdateHover(e.Location);
    }

    private Rectangle BarTrack => new(Width - Theme.S(this, _barHover || _dragging ? 12 : 8), 0, Theme.S(this, _barHover || _dragging ? 12 : 8), Height);

    private Rectangle Thumb
    {
        get
        {
            if (_total <= Height || Height <= 0) return Rectangle.Empty;
            var track = BarTrack;
            var h = Math.Max(Theme.S(this, 32), (int)((long)Height * Height / _total));
            var top = (int)((long)(Height - h) * _offset / Math.Max(1, MaxOffset));
            return new Rectangle(track.X + Theme.S(this, 2), top + Theme.S(this, 2), track.Width - Theme.S(this, 4), h - Theme.S(this, 4));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        var thumb = Thumb;
        if (!thumb.IsEmpty && e.X >= BarTrack.X)
        {
            if (thumb.Contains(e.Location))
            {
                _dragging = true;
                _dragStartY = e.Y;
                _dragStartOffset = _offset;
                Capture = true;
            }
            else ScrollTo(_offset + (e.Y < thumb.Top ? -Height : Height));//page up / page down
            return;
        }
        base.OnMouseDown(e);
        var i = IndexAt(e.Y);
        if (i >= 0 && Selectable(i)) RowMouseDown(i, e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_dragging) { _dragging = false; Capture = false; Invalidate(); return; }
        base.OnMouseUp(e);
        var i = IndexAt(e.Y);
        if (i >= 0 && Selectable(i)) RowMouseUp(i, e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.X >= BarTrack.X && !Thumb.IsEmpty) return;
        var i = IndexAt(e.Y);
        if (i >= 0 && Selectable(i)) RowDoubleClick(i, e);
    }

    protected virtual void RowMouseDown(int i, MouseEventArgs e) { }
    protected virtual void RowMouseUp(int i, MouseEventArgs e) { }
    protected virtual void RowDoubleClick(int i, MouseEventArgs e) { }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            var travel = Math.Max(1, Height - Thumb.Height);
            ScrollTo(_dragStartOffset + (int)((long)(e.Y - _dragStartY) * MaxOffset / travel));
            return;
        }
        var bar = !Thumb.IsEmpty && e.X >= Width - Theme.S(this, 14);//a strip as wide as the scrollbar at its widest, whether or not one is drawn
        if (bar != _barHover)
        {
            _barHover = bar;
            Invalidate(new Rectangle(Width - Theme.S(this, 14), 0, Theme.S(this, 14), Height));
        }
        UpdateHover(e.Location);
    }

    private void UpdateHover(Point pt)
    {
        var i = _barHover ? -1 : IndexAt(pt.Y);
        if (i >= 0 && !Selectable(i)) i = -1;//a row that can't be selected takes no hover
        if (i == _hover) return;
        var old = _hover;
        _hover = i;
        InvalidateRow(old);
        InvalidateRow(i);
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        var old = _hover;
        _hover = -1;
        InvalidateRow(old);
        if (_barHover) { _barHover = false; Invalidate(); }
    }

    /// The arrows are this list's own keys - navigation, not something to tab away from the keyboard.
    protected override bool IsInputKey(Keys keyData)
    {
        return keyData is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End
                   or (Keys.Control | Keys.Down) or (Keys.Control | Keys.Up) || base.IsInputKey(keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Back);
        var n = RowCount;
        if (n > 0 && _tops.Length == n + 1)
        {
            var first = IndexAt(Math.Max(0, e.ClipRectangle.Top));
            for (var i = Math.Max(0, first); i < n; i++)
            {
                var r = RowRect(i);
                if (r.Top >= e.ClipRectangle.Bottom) break;
                if (r.Bottom <= e.ClipRectangle.Top) continue;
                PaintRow(g, i, r, i == _hover);
            }
        }
        PaintOverlay(g);
        var thumb = Thumb;
        if (!thumb.IsEmpty)
        {
            var p = Theme.P;
            Theme.FillRound(g, Color.FromArgb(_barHover || _dragging ? 200 : 120, p.Faint), thumb, thumb.Width / 2F);
        }
    }

    /// Draws over the rows (not under the scrollbar) - the owner's turn.
    protected virtual void PaintOverlay(Graphics g) { }

    protected static void Txt(Graphics g, string s, Font f, Rectangle r, Color c, TextFormatFlags extra = 0)
        => TextRenderer.DrawText(g, s, f, r, c, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                                | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | extra);
    protected static void Line(Graphics g, Color c, int x1, int y, int x2)
    {
        using var p = new Pen(c);
        g.DrawLine(p, x1, y, x2, y);
    }
    protected static void Dot(Graphics g, Color c, RectangleF r)
    {
        var previous = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var b = new SolidBrush(c);
        g.FillEllipse(b, r);
        g.SmoothingMode = previous;
    }
}
