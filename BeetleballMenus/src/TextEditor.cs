/*
 * Holds single-line edit state for whichever field is focused: its id, the buffer, the caret and
 * an all-selected flag. Selection is all or nothing, so while set, the next insert or delete
 * replaces the whole buffer.
 */
using System;
using System.Linq;

namespace BeetleballMenus;

internal sealed class TextEditor
{
    public string Buffer { get; private set; } = "";
    public string? Focus { get; private set; }
    public int Caret { get; private set; }
    public bool Selected { get; private set; }

    /// <summary>
    /// Starts with everything selected, so the first typed key replaces the old text.
    /// </summary>
    public void Begin(string id, string value)
    {
        Focus = id;
        Buffer = value;
        Caret = value.Length;
        Selected = true;
    }

    public void Blur()
    {
        Focus = null;
        Selected = false;
    }

    public void SelectAll()
    {
        Selected = true;
        Caret = Buffer.Length;
    }

    public void Insert(string value, int limit)
    {
        // Strips control characters, then truncates to what fits; limit 5, buffer "abc" and pasted
        // "xyz" give "abcxy".
        value = new string(value.Where(c => !char.IsControl(c)).ToArray());
        if (value.Length == 0) return;
        if (Selected) { Buffer = ""; Caret = 0; }
        int available = Math.Max(0, limit - Buffer.Length);
        value = value[..Math.Min(available, value.Length)];
        Buffer = Buffer.Insert(Caret, value);
        Caret += value.Length;
        Selected = false;
    }

    public void Delete(bool backwards)
    {
        if (Selected) { Buffer = ""; Caret = 0; }
        else if (backwards && Caret > 0) { Buffer = Buffer.Remove(Caret - 1, 1); Caret--; }
        else if (!backwards && Caret < Buffer.Length) Buffer = Buffer.Remove(Caret, 1);
        Selected = false;
    }

    public void Move(int offset)
    {
        Caret = Math.Clamp(Caret + offset, 0, Buffer.Length);
        Selected = false;
    }

    /// <summary>
    /// Selected text shows in brackets, otherwise a bar marks the caret.
    /// </summary>
    public string Display => Selected ? "[" + Buffer + "]" : Buffer.Insert(Caret, "|");
}
