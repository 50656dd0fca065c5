/*
 * Edits a DateTime through six fixed-width text boxes and keeps them in step with the bound Value
 * in both directions. A change to Value refills the boxes through FillSegments. Filling a segment
 * to its maximum length, or pressing Enter, sends the parsed, clamped fields back to Value through
 * TryCommit. The _suppressUpdate flag keeps these two paths from triggering each other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HtsClient.Views;

/// <summary>
/// A 6-segment inline DateTime editor: YYYY / MM / DD / HH / mm / ss.
/// Left/right arrows, Tab and Backspace move between segments.
/// </summary>
public partial class MaskedDateTimeBox : UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(DateTime), typeof(MaskedDateTimeBox),
            new FrameworkPropertyMetadata(DateTime.Now, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    public DateTime Value
    {
        get => (DateTime)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Set while TryCommit writes Value, so OnValueChanged does not rewrite the segments being
    /// typed in, and while FillSegments writes the segments, so OnTextChanged neither commits a
    /// half-filled date nor moves focus.
    /// </summary>
    private bool _suppressUpdate;

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MaskedDateTimeBox box && !box._suppressUpdate)
            box.FillSegments((DateTime)e.NewValue);
    }

    public MaskedDateTimeBox()
    {
        InitializeComponent();
        foreach (var tb in Segments())
        {
            tb.PreviewTextInput += OnPreviewTextInput;
            tb.TextChanged      += OnTextChanged;
            tb.PreviewKeyDown   += OnPreviewKeyDown;
            tb.GotFocus         += (s, _) => ((TextBox)s).SelectAll();
        }
        // A default value raises no property-changed callback, so the boxes must be filled here
        // explicitly.
        FillSegments(Value);
    }

    private TextBox[] Segments() => [TbYear, TbMonth, TbDay, TbHour, TbMinute, TbSecond];

    private void FillSegments(DateTime dt)
    {
        _suppressUpdate = true;
        TbYear.Text   = dt.Year.ToString("D4");
        TbMonth.Text  = dt.Month.ToString("D2");
        TbDay.Text    = dt.Day.ToString("D2");
        TbHour.Text   = dt.Hour.ToString("D2");
        TbMinute.Text = dt.Minute.ToString("D2");
        TbSecond.Text = dt.Second.ToString("D2");
        _suppressUpdate = false;
    }

    private void TryCommit()
    {
        if (!int.TryParse(TbYear.Text,   out int y)) return;
        if (!int.TryParse(TbMonth.Text,  out int mo)) return;
        if (!int.TryParse(TbDay.Text,    out int d)) return;
        if (!int.TryParse(TbHour.Text,   out int h)) return;
        if (!int.TryParse(TbMinute.Text, out int mi)) return;
        if (!int.TryParse(TbSecond.Text, out int s)) return;

        mo = Math.Clamp(mo, 1, 12);
        // The day is clamped against the already-clamped month, so 2023/02/31 commits as Feb 28
        // and 2024/02/31 as Feb 29. A year of zero uses year 1 so that DaysInMonth does not throw.
        d  = Math.Clamp(d, 1, DateTime.DaysInMonth(y > 0 ? y : 1, mo));
        h  = Math.Clamp(h, 0, 23);
        mi = Math.Clamp(mi, 0, 59);
        s  = Math.Clamp(s, 0, 59);

        try
        {
            _suppressUpdate = true;
            // A year of zero becomes 1. A year above 9999 makes the constructor throw, and the
            // catch leaves Value unchanged.
            Value = new DateTime(Math.Max(1, y), mo, d, h, mi, s);
        }
        catch { /* out-of-range year etc — keep current value */ }
        finally
        {
            _suppressUpdate = false;
        }
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The input is rejected if any character in the composed text is not a digit.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb || _suppressUpdate) return;
        // A partial segment, such as a single "1" typed into the month box, neither commits nor
        // moves focus. A full one, such as "2025" in the year box, commits and then advances.
        if (tb.Text.Length == tb.MaxLength)
        {
            TryCommit();
            MoveNext(tb);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        switch (e.Key)
        {
            // Backspace only changes segment when the current one is empty. Otherwise the key's
            // normal deletion proceeds.
            case Key.Back when string.IsNullOrEmpty(tb.Text):
                MovePrev(tb);
                e.Handled = true; break;
            case Key.Tab:
                // Tab is always handled, and moving past the first or last segment does nothing,
                // so Tab never moves focus out of the control.
                e.Handled = true;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) MovePrev(tb);
                else MoveNext(tb);
                break;
            case Key.Left when tb.CaretIndex == 0:
                MovePrev(tb);
                e.Handled = true; break;
            case Key.Right when tb.CaretIndex == tb.Text.Length:
                MoveNext(tb);
                e.Handled = true; break;
            case Key.Enter:
                TryCommit();
                // Enter is left unhandled, so it can still reach other handlers. If any segment is
                // empty, the parse fails and Value keeps its old value.
                break;
        }
    }

    private void MoveNext(TextBox current)
    {
        var segs = Segments();
        int i = Array.IndexOf(segs, current);
        if (i >= 0 && i < segs.Length - 1) { segs[i + 1].Focus(); segs[i + 1].SelectAll(); }
    }

    private void MovePrev(TextBox current)
    {
        var segs = Segments();
        int i = Array.IndexOf(segs, current);
        // The caret is placed at the end so that Backspace in the previous segment deletes its
        // last digit.
        if (i > 0) { segs[i - 1].Focus(); segs[i - 1].CaretIndex = segs[i - 1].Text.Length; }
    }
}
