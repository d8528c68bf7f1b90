namespace DalleVan.Services;

/// <summary>The report vocabulary: columns, cells, rows and tables.</summary>
public enum Align { Left, Right, Center }
public enum Tint { None, Present, Absent, Leave, Weekend, Holiday, Late, Total }

/// <summary>One report column. <c>Sub</c> is the small note under the header; <c>Back</c> tints the whole column.</summary>
public sealed record ReportColumn(string Header, int Width = 100, Align Align = Align.Left, string? Sub = null, string? Back = null, bool Money = false);

/// <summary>One report cell: <c>Text</c>, optional <c>Sup</c> superscript, optional colours, optional non-bold.</summary>
public sealed record ReportCell(string Text, string? Sup = null, string? Color = null, string? Back = null, bool Bold = true)
{
    /// <summary>
    /// Plain-text form: "12" with Sup "L" gives "12(L)"; a null or empty Sup leaves only the text.
    /// </summary>
    public override string ToString() => Sup is { Length: > 0 } ? Text + "(" + Sup + ")" : Text;
}

/// <summary>One item of a report's "explained" strip — a label/value pair.</summary>
public sealed record ReportInfoItem(string Label, string Value, string? Color = null);

/// <summary>One line of the explained strip — several items, or one when <see cref="Boxed"/>.</summary>
public sealed record ReportInfoLine(List<ReportInfoItem> Items, bool Boxed = false);

public sealed class ReportRow
{
    public required object?[] Cells { get; init; }                 // pre-formatted: string or ReportCell
    public Tint RowTint { get; init; } = Tint.None;
    public Tint[]? CellTints { get; init; }                        // optional per-cell override
    /// <summary>
    /// A per-cell tint wins only when the array reaches index i and its entry is not None;
    /// otherwise the row tint applies.
    /// </summary>
    public Tint TintAt(int i) => CellTints is { } a && i < a.Length && a[i] != Tint.None ? a[i] : RowTint;
}

public sealed class ReportTable
{
    public required string Title { get; init; }
    public string Subtitle { get; init; } = "";                    // the small grey line under the title
    public List<ReportInfoLine> Info { get; } = [];                 // the explained strip
    public List<ReportColumn> Columns { get; } = [];
    public List<ReportRow> Rows { get; } = [];
    public ReportRow? Total { get; set; }                          // a final total row
    public string? Note { get; set; }                              // a small note under the table
    public int FrozenColumns { get; set; }

    /// <summary>
    /// Returns the table so column definitions can be chained.
    /// </summary>
    public ReportTable Col(string header, int width = 100, Align align = Align.Left, string? sub = null, string? back = null, bool money = false)
    { Columns.Add(new ReportColumn(header, width, align, sub, back, money)); return this; }

    /// <summary>
    /// The params array becomes Cells as is, so an array passed directly is shared with the caller.
    /// </summary>
    public void Add(Tint tint, params object[] cells) { Rows.Add(new ReportRow { Cells = cells, RowTint = tint }); }
    /// <summary>
    /// A leading Tint argument binds to the tinted overload rather than becoming a cell.
    /// </summary>
    public void Add(params object[] cells) { Add(Tint.None, cells); }
}
