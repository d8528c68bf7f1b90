using System.Text;
using ClosedXML.Excel;
using DalleVan.Core;

namespace DalleVan.Services;

/// <summary>
/// Shared renderer for reports. It writes Excel through ClosedXML, or a self-contained
/// (offline) HTML page that prints cleanly.
/// </summary>
public static class ReportExport
{
    // The single pair of sign-off blocks that closes every document.
    private const string SignIssued = "Issued / Checked by";
    private const string SignApproved = "Approved by";

    // ── Excel ────────────────────────────────────────────────────────────────────────────────────

    public static void ToExcel(ReportTable t, string path) => ToExcel(new[] { t }, path);

    /// <summary>
    /// Document layout (one sheet per report) : company header · title · filter/summary lines · table ·
    /// an <i>Issued / Checked by</i> and an <i>Approved by</i> sign-off block.
    /// </summary>
    public static void ToExcel(IReadOnlyList<ReportTable> tables, string path, IReadOnlyList<string>? sheetNames = null)
    {
        if (tables.Count == 0) throw new ArgumentException("Nothing to export.", nameof(tables));
        using var wb = new XLWorkbook();
        // Sheet names must be unique within a workbook (ClosedXML throws otherwise), so collisions —
        // two reports with the same name, or a suffix making two different names — get "(2)", "(3)"…
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < tables.Count; i++)
        {
            var name = sheetNames != null && i < sheetNames.Count && !string.IsNullOrWhiteSpace(sheetNames[i])
                ? sheetNames[i]
                : tables[i].Title;
            var baseName = SheetName(name);
            if (baseName.Length == 0) baseName = $"Sheet {i + 1}";
            var final = baseName;
            for (var n = 2; !used.Add(final); n++)
            {
                var suffix = $" ({n})";
                final = (baseName.Length + suffix.Length > 31 ? baseName[..(31 - suffix.Length)] : baseName) + suffix;
            }
            AddSheet(wb, tables[i], final);
        }
        wb.SaveAs(path);
    }

    private static void AddSheet(XLWorkbook wb, ReportTable t, string sheetName)
    {
        var ws = wb.Worksheets.Add(sheetName);
        var n = t.Columns.Count;
        var s = AppSettings.Current;

        ws.Cell(1, 1).Value = s.CompanyName;
        ws.Range(1, 1, 1, n).Merge().Style.Font.SetBold().Font.SetFontSize(14)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(2, 1).Value = t.Title;
        ws.Range(2, 1, 2, n).Merge().Style.Font.SetBold().Font.SetFontSize(12)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(3, 1).Value = t.Subtitle;
        ws.Range(3, 1, 3, n).Merge().Style.Font.SetBold().Font.SetFontSize(12)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Border.SetBottomBorder(XLBorderStyleValues.Thin);

        int r = 4;
        foreach (var info in t.Info)
        {
            // A boxed line (the worker report's summary cells) is a row of small cells: the label on
            // one row, the value under it.
            if (info.Boxed && info.Items.Count <= n)
            {
                for (var i = 0; i < info.Items.Count; i++)
                {
                    var it = info.Items[i];
                    // Spread each cell across its fair share of the width (whole columns, no fractions).
                    int c1 = i * n / info.Items.Count + 1, c2 = (i + 1) * n / info.Items.Count;
                    var label = ws.Cell(r, c1);
                    label.Value = it.Label;
                    label.Style.Font.SetFontSize(8).Font.SetFontColor(XLColor.FromHtml("#6b7280")).Font.SetBold()
                        .Alignment.SetWrapText().Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                        .Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                    var value = ws.Cell(r + 1, c1);
                    value.Value = string.IsNullOrWhiteSpace(it.Value) ? "—" : it.Value;
                    value.Style.Font.SetBold().Font.SetFontSize(9).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    if (!string.IsNullOrEmpty(it.Color)) value.Style.Font.SetFontColor(XLColor.FromHtml(it.Color));
                    if (c2 > c1)
                    {
                        ws.Range(r, c1, r, c2).Merge();
                        ws.Range(r + 1, c1, r + 1, c2).Merge();
                    }
                }
                ws.Range(r, 1, r + 1, n).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#f9fafb"))
                    .Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(XLColor.FromHtml("#e5e7eb"));
                ws.Row(r).Height = 16;
                r += 2;
            }
            else
            {
                // "Label: value", grey bold label, bold value, in one merged line.
                var line = ws.Cell(r, 1).CreateRichText();
                for (var i = 0; i < info.Items.Count; i++)
                {
                    var it = info.Items[i];
                    if (i > 0) line.AddText(info.Boxed ? "  ·  " : "     ");
                    line.AddText(it.Label + ": ").SetBold().SetFontColor(XLColor.FromHtml("#6b7280"));
                    var v = line.AddText(string.IsNullOrWhiteSpace(it.Value) ? "—" : it.Value).SetBold();
                    if (!string.IsNullOrEmpty(it.Color)) v.SetFontColor(XLColor.FromHtml(it.Color));
                }
                var merged = ws.Range(r, 1, r, n).Merge();
                merged.Style.Alignment.SetWrapText().Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                if (info.Boxed)
                    merged.Style.Fill.SetBackgroundColor(XLColor.FromHtml("#f9fafb")).Border
                        .SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(XLColor.FromHtml("#e5e7eb"));
                ws.Row(r).Height = 22;
                r++;
            }
        }

        int tableFrom = r + 1; // blank row between the header block and the table
        for (var i = 0; i < n; i++)
        {
            var c = ws.Cell(tableFrom, i + 1);
            var col = t.Columns[i];
            var sub = col.Sub;
            c.Value = sub is { Length: > 0 } ? col.Header + "\n" + sub : col.Header.Replace('\n', ' ');
            // Header cells: dark grey bold text on a grey (or the column's) fill, with wrap so a wide
            // column can't spill onto the next one.
            c.Style.Font.SetBold().Font.SetFontColor(XLColor.FromHtml("#374151"))
                .Fill.SetBackgroundColor(XLColor.FromHtml(col.Back ?? "#efefef"))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Alignment.SetWrapText();
            ws.Column(i + 1).Width = Math.Max(4, t.Columns[i].Width / 7.0);
        }

        int row = tableFrom + 1;
        foreach (var tr in t.Rows.Concat(t.Total != null ? new[] { t.Total } : Enumerable.Empty<ReportRow>()))
        {
            for (var i = 0; i < n; i++)
            {
                var c = ws.Cell(row, i + 1);
                SetValue(c, i < tr.Cells.Length ? tr.Cells[i] : null);
                if (t.Columns[i].Money && i < tr.Cells.Length && Number(tr.Cells[i]) is { } av)
                    c.Style.NumberFormat.Format = Fmt.ExcelAmountFormat(av);
                c.Style.Alignment.Horizontal = t.Columns[i].Align switch
                {
                    Align.Center => XLAlignmentHorizontalValues.Center,
                    Align.Right => XLAlignmentHorizontalValues.Right,
                    _ => XLAlignmentHorizontalValues.Left,
                };
                if (TintColors.Of(tr.TintAt(i)) is var (tbg, tfg))
                    c.Style.Fill.SetBackgroundColor(XLColor.FromHtml(tbg)).Font.SetFontColor(XLColor.FromHtml(tfg));
                else if (t.Columns[i].Back is { } bg)
                    c.Style.Fill.SetBackgroundColor(XLColor.FromHtml(bg));
                if (i < tr.Cells.Length && tr.Cells[i] is ReportCell rc)
                {
                    if (rc.Bold) c.Style.Font.SetBold();
                    if (rc.Color != null) c.Style.Font.SetFontColor(XLColor.FromHtml(rc.Color));
                    if (rc.Back != null) c.Style.Fill.SetBackgroundColor(XLColor.FromHtml(rc.Back));
                }
            }
            if (ReferenceEquals(tr, t.Total)) // a ruled line above the totals row
                ws.Range(row, 1, row, n).Style.Font.SetBold().Border.SetTopBorder(XLBorderStyleValues.Medium);
            row++;
        }
        // The whole table gets one thin light-grey border, outside and inside.
        ws.Range(tableFrom, 1, row - 1, n).Style.Border
            .SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetInsideBorder(XLBorderStyleValues.Thin)
            .Border.SetOutsideBorderColor(XLColor.FromHtml("#dedede"))
            .Border.SetInsideBorderColor(XLColor.FromHtml("#dedede"));

        if (!string.IsNullOrEmpty(t.Note))
            ws.Cell(row + 1, 1).Value = t.Note;

        // Document footer: the two sign-off blocks on their own rows, one at the left edge and one at
        // the right edge.
        var sign = row + 5;
        void Block(int c1, int c2, string label, string date)
        {
            ws.Cell(sign, c1).Value = label;
            ws.Range(sign, c1, sign, c2).Merge().Style.Font.SetBold().Border.SetTopBorder(XLBorderStyleValues.Dotted);
            ws.Cell(sign + 1, c1).Value = date;
            ws.Range(sign + 1, c1, sign + 1, c2).Merge();
        }

        var divide = Math.Max(1, n / 3); // each block about a third of the width
        var startRight = Math.Max(divide + 1, n - divide + 1);
        Block(1, divide, SignIssued, "Date : " + PrintedDate());
        if (startRight <= n) Block(startRight, n, SignApproved, "Date :");

        ws.SheetView.FreezeRows(tableFrom);
        if (t.FrozenColumns > 0) ws.SheetView.FreezeColumns(t.FrozenColumns);
        ws.PageSetup.PageOrientation = n > 12 ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        ws.PageSetup.FitToPages(1, 0);
        ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
        // Half-inch margins on every side of the printed sheet.
        ws.PageSetup.Margins.SetLeft(0.5).SetRight(0.5).SetTop(0.5).SetBottom(0.5).SetHeader(0.3).SetFooter(0.3);
        ws.PageSetup.CenterHorizontally = true;
        ws.PageSetup.SetRowsToRepeatAtTop(tableFrom, tableFrom);
    }

    /// <summary>The "Date" shown on every printout and exported sign-off (the report is generated now).</summary>
    private static string PrintedDate() => Fmt.Date(DateOnly.FromDateTime(DateTime.Now));

    private static double? Number(object? v) => v switch
    {
        int i => i, long l => l, double d => d, decimal m => (double)m, _ => null,
    };

    /// <summary>Typed cell writes so the sheet keeps numbers as numbers and is sortable/summable in Excel.</summary>
    private static void SetValue(IXLCell cell, object? v)
    {
        if (v is null) return;
        switch (v)
        {
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case double d: cell.Value = d; break;
            case decimal m: cell.Value = m; break;
            default: cell.Value = v.ToString(); break;
        }
    }

    private static string SheetName(string title)
    {
        var s = new string(title.Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim().Trim('\'');
        return (s.Length > 31 ? s[..31] : s).Trim();
    }

    // ── HTML / print ─────────────────────────────────────────────────────────────────────────────

    public static void Print(ReportTable t)
    {
        var path = Path.Combine(AppPaths.PrintDir, $"report-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        File.WriteAllText(path, ToHtml(t, autoPrint: true), Encoding.UTF8);
        _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        CleanOldPrintFiles();
    }

    public static string ToHtml(ReportTable t, bool autoPrint) => ToHtml(new[] { t }, autoPrint);

    /// <summary>
    /// A multi-table document: each table is a section (repeated header, side-by-side signatures);
    /// any table wider than 12 columns makes the whole document landscape.
    /// </summary>
    public static string ToHtml(IReadOnlyList<ReportTable> tables, bool autoPrint)
    {
        if (tables.Count == 0) throw new ArgumentException("Nothing to print.", nameof(tables));
        var s = AppSettings.Current;
        // Any table too wide for a portrait page makes the whole document landscape.
        var landscape = tables.Any(x => x.Columns.Count > 12);
        // Embed the logo so the page is fully self-contained — it must print/save offline.
        var logo = Branding.HasLogo ? Convert.ToBase64String(File.ReadAllBytes(Branding.LogoFile)) : null;

        var sb = new StringBuilder();
        sb.Append($"<!doctype html><html><head><meta charset=\"utf-8\"><title>{Enc(tables[0].Title)}</title>\n<style>\n  /* The 12 mm margin is drawn by the page itself (.pg: side padding + a 12 mm spacer row that repeats at the\n     top and bottom of every page), so it is there even when the print dialog says \"Margins: None\" or a\n     \"save as PDF\" tool ignores @page margins. */\n  @page {{ size: A4 {(landscape ? "landscape" : "portrait")}; margin: 0; }}\n  body {{ font-family: 'Noto Sans Devanagari', 'Inter', 'Segoe UI', Arial, sans-serif; font-size: 11px; color: #111827; margin: 0; background: #fff; }}\n  @media screen {{ body {{ max-width: {(landscape ? "297mm" : "210mm")}; margin: 0 auto; }} }}\n  table.pg {{ width: 100%; border-collapse: collapse; }}\n  table.pg > thead > tr > td, table.pg > tfoot > tr > td {{ height: 12mm; padding: 0; border: none; }}\n  table.pg > tbody > tr > td {{ padding: 0 12mm; border: none; vertical-align: top; }}\n  table.pg > thead {{ display: table-header-group; }} table.pg > tfoot {{ display: table-footer-group; }}\n  .head {{ position: relative; text-align: center; min-height: 64px; padding: 0 96px 8px; margin-bottom: 8px; border-bottom: 1.5px solid #333; }}\n  .head .logo {{ position: absolute; left: 0; top: 0; max-height: 66px; max-width: 90px; object-fit: contain; }}\n  .head h1 {{ font-size: 20px; font-weight: 800; margin: 0; color: #111827; }}\n  .head .addr {{ color: #4b5563; font-size: 11.5px; margin-top: 2px; }}\n  .head h2 {{ font-size: 17px; font-weight: 800; margin: 8px 0 2px; color: #1e40af; }}\n  .head .sub {{ font-size: 14px; font-weight: 700; color: #1f2937; }}\n  /* Staff details: one line, items spread across the width. */\n  .info {{ display: flex; justify-content: space-between; gap: 12px; flex-wrap: nowrap; white-space: nowrap; font-size: 11px; padding: 2px 2px 6px; color: #1f2937; }}\n  .info .lbl {{ color: #6b7280; font-weight: 600; }}\n  /* Summary: one row of small cells — label on top, value underneath. */\n  table.sum {{ width: 100%; table-layout: fixed; border-collapse: collapse; margin-bottom: 4px; border: 1px solid #d7dce5; }}\n  table.sum td {{ text-align: center; vertical-align: top; padding: 0 0 1px; border-left: 1px solid #d7dce5; }}\n  table.sum td:first-child {{ border-left: none; }}\n  table.sum .k {{ font-size: 7px; line-height: 1.5; color: #6b7280; font-weight: 600; text-transform: uppercase; letter-spacing: .2px;\n    background: #f4f6f9; border-bottom: 1px solid #e5e9f0; white-space: nowrap; overflow: hidden; }}\n  table.sum .v {{ font-size: 9.5px; font-weight: 700; line-height: 1.5; white-space: nowrap; }}\n  table.grid {{ border-collapse: collapse; width: 100%; }}\n  table.grid th {{ background: #efefef; color: #374151; font-weight: 700; border: 1px solid #dedede; border-bottom: 2px solid #dedede; padding: 3px 4px; white-space: pre-line; }}\n  table.grid td {{ border: 1px solid #dedede; padding: 1px 4px; line-height: 1.35; white-space: nowrap; }}\n  table.grid td.w {{ white-space: normal; line-height: 1.15; }}\n  table.grid tr.total td {{ font-weight: 700; border-top: 2px solid #d1d5db; }}\n  table.grid th.d {{ border-bottom: 1px solid #dedede; padding-bottom: 1px; }}\n  table.grid th.s {{ font-size: 8.5px; font-weight: 600; color: #6b7280; text-transform: uppercase; padding: 1px 2px 2px; }}\n  table.grid sup {{ font-size: 6.5px; margin-left: 1px; }}\n  .r {{ text-align: right; }} .c {{ text-align: center; }}\n  .note {{ margin-top: 6px; color: #4b5563; }}\n  .signblk {{ page-break-inside: avoid; break-inside: avoid; margin-top: 30px; }} .sign {{ display: flex; justify-content: space-between; font-size: 11px; }}\n  .sign > div {{ width: 220px; }} .sign .line {{ border-top: 1px dotted #000; margin-bottom: 4px; }}\n  .foot {{ margin-top: 8px; color: #9ca3af; font-size: 9px; text-align: right; }}\n  table.grid thead {{ display: table-header-group; }} table.grid tr {{ page-break-inside: avoid; }}\n  * {{ -webkit-print-color-adjust: exact; print-color-adjust: exact; }}\n  .sec + .sec {{ page-break-before: always; break-before: page; }}\n  @media screen {{ .sec + .sec {{ border-top: 2px dashed #d1d5db; margin-top: 16px; }} }}\n</style></head><body>");

        foreach (var t in tables)
        {
            sb.Append(
                "<div class=\"sec\"><table class=\"pg\"><thead><tr><td></td></tr></thead><tfoot><tr><td></td></tr></tfoot><tbody><tr><td>" +
                "\n<div class=\"head\">");
            if (logo != null)
                sb.Append($"<img class=\"logo\" src=\"data:image/png;base64,{logo}\" alt=\"\">");
            sb.Append($"<h1>{Enc(s.CompanyName)}</h1>");
            var addr = string.Join(" · ", new[] { s.CompanyAddress, string.IsNullOrWhiteSpace(s.CompanyPhone) ? null : "Tel: " + s.CompanyPhone, s.CompanyEmail, s.CompanyWebsite }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            if (addr.Length > 0) sb.Append($"<div class=\"addr\">{Enc(addr)}</div>");
            sb.Append($"<h2>{Enc(t.Title)}</h2>");
            if (!string.IsNullOrWhiteSpace(t.Subtitle)) sb.Append($"<div class=\"sub\">{Enc(t.Subtitle)}</div>");
            sb.Append("</div>");

            foreach (var info in t.Info)
            {
                if (info.Boxed)
                {
                    sb.Append("<table class=\"sum\"><tr>");
                    foreach (var it in info.Items)
                    {
                        var color = string.IsNullOrEmpty(it.Color) ? "" : " style=\"color:" + Enc(it.Color) + "\"";
                        sb.Append($"<td><div class=\"k\">{Enc(it.Label)}</div><div class=\"v\"{color}>{Enc(Val(it))}</div></td>");
                    }
                    sb.Append("</tr></table>");
                }
                else
                {
                    sb.Append("<div class=\"info\">");
                    foreach (var it in info.Items)
                    {
                        var color = string.IsNullOrEmpty(it.Color) ? "" : " style=\"color:" + Enc(it.Color) + "\"";
                        sb.Append($"<span><span class=\"lbl\">{Enc(it.Label)}:</span> <b{color}>{Enc(Val(it))}</b></span>");
                    }
                    sb.Append("</div>");
                }
            }
            var grouped = t.Columns.Any(c => c.Sub is { Length: > 0 });
            sb.Append("<table class=\"grid\"><thead><tr>");
            foreach (var c in t.Columns)
            {
                if (!grouped || c.Sub is { Length: > 0 })
                    sb.Append($"<th{(grouped ? " class=\"d\"" : "")}{ColBack(c)}>{Enc(c.Header)}</th>");
                else
                    sb.Append($"<th rowspan=\"2\"{ColBack(c)}>{Enc(c.Header)}</th>");
            }
            if (grouped)
            {
                sb.Append("</tr><tr>");
                foreach (var c in t.Columns.Where(c => c.Sub is { Length: > 0 }))
                    sb.Append($"<th class=\"s\"{ColBack(c)}>{Enc(c.Sub)}</th>");
            }
            sb.Append("</tr></thead><tbody>");
            foreach (var tr in t.Rows.Concat(t.Total != null ? new[] { t.Total } : Enumerable.Empty<ReportRow>()))
            {
                sb.Append(ReferenceEquals(tr, t.Total) ? "<tr class=\"total\">" : "<tr>");
                for (var i = 0; i < t.Columns.Count; i++)
                {
                    var col = t.Columns[i];
                    var klass = col.Align switch { Align.Center => "c", Align.Right => "r", _ => "" } + (col.Width >= 180 ? " w" : "");
                    klass = klass.Trim().Length > 0 ? " class=\"" + klass.Trim() + "\"" : "";
                    var raw = i < tr.Cells.Length ? tr.Cells[i] : null;
                    var cell = raw as ReportCell;
                    var style = TintColors.Of(tr.TintAt(i)) is var (tbg, tfg)
                        ? $" style=\"background:{cell?.Back ?? tbg};color:{tfg}\""
                        : (cell?.Back ?? col.Back) is { } hbg ? " style=\"background:" + hbg + "\"" : "";
                    string content;
                    if (cell != null)
                    {
                        content = $"<{(cell.Bold ? "b" : "span")}{(cell.Color != null ? " style=\"color:" + cell.Color + "\"" : "")}>{Enc(cell.Text)}{(cell.Sup is { Length: > 0 } sup ? "<sup>" + Enc(sup) + "</sup>" : "")}</{(cell.Bold ? "b" : "span")}>";
                    }
                    else if (col.Money && Number(raw) is { } amt)
                        content = Enc(Fmt.Amount(amt, true));
                    else
                        content = Enc(raw);
                    sb.Append($"<td{klass}{style}>{content}</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
            if (!string.IsNullOrEmpty(t.Note)) sb.Append($"<div class=\"note\">{Enc(t.Note)}</div>");
            sb.Append($@"<div class=""signblk"">
  <div class=""sign"">
    <div><div class=""line""></div><b>{Enc(SignIssued)}</b><div>Date : {Enc(PrintedDate())}</div></div>
    <div><div class=""line""></div><b>{Enc(SignApproved)}</b><div>Date :</div></div>
  </div>
  <div class=""foot"">Printed {DateTime.Now:yyyy-MM-dd HH:mm} · dalleVan</div>
</div>");
            sb.Append("</td></tr></tbody></table></div>");
        }

        string ColBack(ReportColumn c) => c.Back is { } b ? " style=\"background:" + b + "\"" : "";
        string Val(ReportInfoItem it) => !string.IsNullOrWhiteSpace(it.Value) ? it.Value : "—";
        if (autoPrint)
            sb.Append("<script>window.addEventListener('load', () => setTimeout(() => window.print(), 300));</script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static void CleanOldPrintFiles()
    {
        try
        {
            foreach (var f in Directory.GetFiles(AppPaths.PrintDir, "report-*.html"))
                if (File.GetCreationTime(f) < DateTime.Now.AddDays(-2)) File.Delete(f);
        }
        catch { /* ignore */ }
    }

    internal static string Enc(object? v) => System.Net.WebUtility.HtmlEncode(v?.ToString() ?? "");
}
