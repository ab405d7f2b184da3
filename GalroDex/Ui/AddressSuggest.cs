using GalroDex.Core.Api;

namespace GalroDex.App.Ui;

/// <summary>
/// Suggestions under a recipient box for the address being typed: the people already known at once, then the
/// server's matches. Up and Down move through them; Enter or a click completes the address.
/// </summary>
internal sealed class AddressSuggest : IDisposable
{
    private readonly TextBox _box;
    private readonly Func<IEnumerable<Contact>> _known;
    private readonly Func<string, CancellationToken, Task<List<Contact>>> _suggest;
    private readonly ListBox _list = new() { Visible = false, BorderStyle = BorderStyle.FixedSingle, TabStop = false, IntegralHeight = false };
    private readonly System.Windows.Forms.Timer _wait = new() { Interval = 250 };
    private CancellationTokenSource? _cts;
    private List<Contact> _shown = [];
    private bool _picking;

    public AddressSuggest(TextBox box, Func<IEnumerable<Contact>> known, Func<string, CancellationToken, Task<List<Contact>>> suggest)
    {
        _box = box;
        _known = known;
        _suggest = suggest;
        _box.TextChanged += OnTextChanged;
        _box.KeyDown += OnKeyDown;
        _box.LostFocus += OnBoxLostFocus;
        _list.Click += (_, _) => Pick();
        _list.LostFocus += (_, _) => { if (!_box.Focused) Hide(); };
        _wait.Tick += async (_, _) => await AskServerAsync();
    }

    /// <summary>What is being typed: the text after the last separator.</summary>
    private string Typed => _box.Text.Substring(_box.Text.LastIndexOfAny([',', ';']) + 1).Trim();

    private List<Contact> Known(string q) => _known()
        .Where(c => c.Email.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(c => c.Email.StartsWith(q, StringComparison.OrdinalIgnoreCase) || c.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        .Take(8).ToList();

    private void OnTextChanged(object? sender, EventArgs e)
    {
        if (_picking) return;
        _wait.Stop();
        _cts?.Cancel();
        var q = Typed;
        if (q.Length == 0) { Hide(); return; }
        Show(Known(q));
        if (q.Length >= 2) _wait.Start();
    }

    private async Task AskServerAsync()
    {
        _wait.Stop();
        var q = Typed;
        var cts = _cts = new CancellationTokenSource();
        try
        {
            var found = await _suggest(q, cts.Token);
            if (cts.IsCancellationRequested || q != Typed) return;
            Show(Known(q).Concat(found).GroupBy(c => c.Email, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Take(8).ToList());
        }
        catch { /* what is known already shows */ }
    }

    private void Show(List<Contact> people)
    {
        _shown = people;
        var form = _box.FindForm();
        if (people.Count == 0 || form is null || !_box.Focused) { Hide(); return; }
        var owner = _box.Parent ?? _box;
        if (_list.Parent != form) form.Controls.Add(_list);
        _list.Font = _box.Font;
        _list.BackColor = Theme.P.Reader;
        _list.ForeColor = Theme.P.Ink;
        _list.Items.Clear();
        foreach (var c in people) _list.Items.Add(c.Name.Length > 0 ? $"{c.Name} <{c.Email}>" : c.Email);
        var at = form.PointToClient(owner.PointToScreen(new Point(0, owner.Height)));
        _list.SetBounds(at.X, at.Y + 2, owner.Width, _list.ItemHeight * people.Count + 4);
        _list.SelectedIndex = 0;
        _list.Visible = true;
        _list.BringToFront();
    }

    private void Hide() => _list.Visible = false;

    private void Pick()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _shown.Count) return;
        var c = _shown[_list.SelectedIndex];
        var text = _box.Text;
        var cut = text.LastIndexOfAny([',', ';']);
        var name = c.Name.IndexOfAny([',', ';', '"']) >= 0 ? $"\"{c.Name.Replace("\"", "")}\"" : c.Name;
        _picking = true;
        _box.Text = (cut >= 0 ? text.Substring(0, cut + 1) + " " : "") + (name.Length > 0 ? $"{name} <{c.Email}>" : c.Email) + ", ";
        _box.SelectionStart = _box.Text.Length;
        _picking = false;
        Hide();
        _box.Focus();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_list.Visible) return;
        switch (e.KeyCode)
        {
            case Keys.Down: _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1); break;
            case Keys.Up: _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1); break;
            case Keys.Enter: Pick(); break;
            case Keys.Escape: Hide(); break;
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    private void OnBoxLostFocus(object? sender, EventArgs e)
    {
        // A click on the list takes the focus first; only then does the click arrive.
        if (_box.IsHandleCreated) _box.BeginInvoke(new Action(() => { if (!_list.Focused) Hide(); }));
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _wait.Dispose();
        _box.TextChanged -= OnTextChanged;
        _box.KeyDown -= OnKeyDown;
        _box.LostFocus -= OnBoxLostFocus;
        _list.Parent?.Controls.Remove(_list);
        _list.Dispose();
    }
}
