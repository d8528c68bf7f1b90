/*
 * Builds complete, standalone HTML pages for printing gym payment receipts, bills, workout or diet
 * plans, sales receipts and refund vouchers. Each public method fills a StringBuilder with a
 * key–value table, item grids, notes and a signature line, then passes that body to Page. Page
 * adds the letterhead from AppSettings.Current and Branding, CSS for an A5 or A4 sheet, an
 * optional diagonal watermark, and a script that opens the print dialog after loading. Text from
 * the records goes through E before insertion, amounts through Rs and dates through Dt. Nothing is
 * cached, so each call reads the current settings and logo file again.
 */
using DalleVan.Core;

namespace DalleVan.Services;

/// <summary>HTML documents for every fitness print/PDF: A5 receipts, bills, refund vouchers + A4 plans.</summary>
public static class FitPrint
{
    /// <summary>
    /// Encodes any value's ToString for HTML and turns null into an empty string, so nullable
    /// fields can be passed straight in.
    /// </summary>
    static string E(object? v) => System.Net.WebUtility.HtmlEncode(v?.ToString() ?? "");
    /// <summary>
    /// Prefixes "Rs. " to Fmt.Amount(v, true); callers insert the result without E.
    /// </summary>
    static string Rs(double v) => "Rs. " + Fmt.Amount(v, true);
    /// <summary>
    /// Text that parses as a DateOnly is reformatted with Fmt.Date; unparseable text such as
    /// "pending" comes back unchanged, and null becomes "".
    /// </summary>
    static string Dt(string? iso) => System.DateOnly.TryParse(iso, out var d) ? Fmt.Date(d) : (iso ?? "");

    static string Page(string title, string docLabel, string body, string? stamp = null, bool a4 = false)
    {
        var s = AppSettings.Current;
        // The logo is embedded as a base64 PNG data URI, so the HTML has no external file
        // dependency; without a logo the letterhead has just the text block.
        var logo = Branding.HasLogo ? $"<img class=\"logo\" src=\"data:image/png;base64,{System.Convert.ToBase64String(System.IO.File.ReadAllBytes(Branding.LogoFile))}\" alt=\"\">" : "";
        // Joins only the non-blank phone, email and website with " | "; when all are blank the
        // string is empty and its letterhead line is dropped.
        var contact = string.Join(" | ", new[] { s.CompanyPhone, s.CompanyEmail, s.CompanyWebsite }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Braces in the CSS are doubled to escape the interpolated verbatim string. The empty
        // thead/tfoot cells repeat on every printed page as table header/footer groups. The stamp
        // is absolutely positioned inside .sheet, which is position: relative. The "Printed" time
        // is local time when the HTML is built, and printing starts 300 ms after the load event.
        return $@"<!doctype html><html><head><meta charset=""utf-8""><title>{E(title)}</title>
<style>
  @page {{ size: {(a4 ? "A4" : "A5")} portrait; margin: 0; }}
  /* 12 mm white margin drawn by the page itself (works even with print margins set to None). */
  table.pg {{ width: 100%; border-collapse: collapse; }} table.pg > thead > tr > td, table.pg > tfoot > tr > td {{ height: 12mm; padding: 0; border: none; }}
  table.pg > tbody > tr > td {{ padding: 0 12mm; border: none; vertical-align: top; }}
  table.pg > thead {{ display: table-header-group; }} table.pg > tfoot {{ display: table-footer-group; }}
  @media screen {{ body {{ max-width: {(a4 ? "210mm" : "148mm")}; margin: 0 auto; }} }}
  * {{ -webkit-print-color-adjust: exact; print-color-adjust: exact; box-sizing: border-box; }}
  body {{ font-family: 'Noto Sans Devanagari', 'Inter', 'Segoe UI', Arial, sans-serif; font-size: 11.5px; color: #111827; margin: 0; }}
  .sheet {{ position: relative; margin: 0 auto; }}
  h3.day {{ margin: 12px 0 2px; font-size: 13px; color: #1e3a8a; border-bottom: 1px solid #c7d2fe; padding-bottom: 2px; }}
  .day-row {{ page-break-inside: avoid; }}
  .lh {{ display: flex; align-items: center; gap: 10px; border-bottom: 2px solid #1e3a8a; padding-bottom: 6px; }}
  .lh .logo {{ max-height: 46px; max-width: 110px; }}
  .lh .t {{ flex: 1; text-align: center; }}
  .lh h1 {{ margin: 0; font-size: 17px; color: #1e3a8a; }} .lh .a {{ color: #4b5563; font-size: 10.5px; }}
  .doc {{ text-align: center; margin: 8px 0 6px; }} .doc span {{ border: 1.5px solid #1e3a8a; color: #1e3a8a; font-weight: 800; letter-spacing: 2px; padding: 3px 14px; font-size: 12.5px; }}
  table.kv {{ width: 100%; border-collapse: collapse; margin: 6px 0; }} table.kv td {{ padding: 2px 0; vertical-align: top; }} table.kv td.k {{ color: #6b7280; width: 26%; }}
  table.g {{ width: 100%; border-collapse: collapse; margin-top: 6px; }} table.g th {{ background: #eef2ff; color: #1e3a8a; text-align: left; padding: 4px; border: 1px solid #c7d2fe; }}
  table.g td {{ padding: 4px; border: 1px solid #e5e7eb; }} .r {{ text-align: right; }} .c {{ text-align: center; }}
  table.g tr.tot td {{ font-weight: 800; background: #f8fafc; }}
  .amt {{ margin: 8px 0; border: 1.5px dashed #1e3a8a; border-radius: 6px; padding: 8px 10px; display: flex; justify-content: space-between; align-items: center; }}
  .amt b {{ font-size: 20px; color: #1e3a8a; }} .words {{ font-style: italic; color: #374151; margin-top: 2px; }}
  .note {{ margin-top: 6px; color: #4b5563; }}
  .sign {{ display: flex; justify-content: space-between; margin-top: 34px; }} .sign div {{ width: 40%; border-top: 1px solid #6b7280; text-align: center; padding-top: 3px; color: #4b5563; }}
  .foot {{ margin-top: 10px; text-align: center; color: #9ca3af; font-size: 9.5px; }}
  .stamp {{ position: absolute; top: 42%; left: 50%; transform: translate(-50%, -50%) rotate(-24deg); font-size: 56px; font-weight: 900; color: rgba(220, 38, 38, .18); border: 6px solid rgba(220, 38, 38, .18); padding: 4px 18px; border-radius: 8px; pointer-events: none; }}
</style></head><body><table class=""pg""><thead><tr><td></td></tr></thead><tfoot><tr><td></td></tr></tfoot><tbody><tr><td><div class=""sheet"">
<div class=""lh"">{logo}<div class=""t""><h1>{E(s.CompanyName)}</h1>
{(string.IsNullOrWhiteSpace(s.CompanyAddress) ? "" : "<div class=\"a\">" + E(s.CompanyAddress) + "</div>")}
{(contact.Length > 0 ? "<div class=\"a\">" + E(contact) + "</div>" : "")}</div></div>
<div class=""doc""><span>{E(docLabel)}</span></div>
{body}
<div class=""foot"">Printed {System.DateTime.Now:yyyy-MM-dd HH:mm} · dalleVan — Fitness Management</div>
{(stamp == null ? "" : $"<div class=\"stamp\">{E(stamp)}</div>")}
</div></td></tr></tbody></table><script>window.addEventListener('load', () => setTimeout(() => window.print(), 300));</script></body></html>";
    }

    /// <summary>
    /// Single kv row: bold name, member number in parentheses, and the phone after a middle dot
    /// only when it is not blank.
    /// </summary>
    static string MemberRows(string name, string no, string? phone) =>
        $"<tr><td class=\"k\">Member</td><td><b>{E(name)}</b> ({E(no)}){(string.IsNullOrWhiteSpace(phone) ? "" : " · " + E(phone))}</td></tr>";

    // ---------- receipt (A5) ----------

    public static string Receipt(FitPayment p, string? phone, List<(string InvNo, double Amount, double InvBalanceAfter)> applied, FitAccount account)
    {
        // Each applied entry is one bill this payment went against: bill number, amount taken from
        // this payment, and that bill's balance afterwards.
        var h = new System.Text.StringBuilder();
        h.Append("<table class=\"kv\">");
        h.Append($"<tr><td class=\"k\">Receipt No.</td><td><b>{E(p.ReceiptNo)}</b></td></tr>");
        h.Append($"<tr><td class=\"k\">Date</td><td>{E(Dt(p.Date))}</td></tr>");
        h.Append(MemberRows(p.MemberName, p.MemberNo, phone));
        h.Append($"<tr><td class=\"k\">Paid by</td><td>{E(p.Mode)}{(string.IsNullOrWhiteSpace(p.Reference) ? "" : " · Ref: " + E(p.Reference))}</td></tr>");
        h.Append("</table>");
        h.Append($"<div class=\"amt\"><span>Amount Received</span><b>{Rs(p.Amount)}</b></div><div class=\"words\">{E(FitBilling.InWords(p.Amount))}</div>");
        // The allocation grid appears only when at least one allocation exists.
        if (applied.Count > 0)
        {
            h.Append("<table class=\"g\"><tr><th>Against Bill</th><th class=\"r\">Paid</th><th class=\"r\">Bill Balance</th></tr>");
            // Bill balances are clamped at zero, so a negative balance prints as Rs. 0.
            foreach (var a in applied)
                h.Append($"<tr><td>{E(a.InvNo)}</td><td class=\"r\">{Rs(a.Amount)}</td><td class=\"r\">{Rs(System.Math.Max(0, a.InvBalanceAfter))}</td></tr>");
            h.Append("</table>");
        }
        // The unallocated part of the payment is rounded to 2 decimals; e.g. 5000 paid with 3000
        // and 1500 applied leaves 500. It is shown only for Valid payments and above 0.005, so
        // floating-point residue is ignored.
        var kept = System.Math.Round(p.Amount - applied.Sum(a => a.Amount), 2);
        if (p.Status == "Valid" && kept > 0.005)
            h.Append($"<div class=\"note\">Advance kept for future bills: <b>{Rs(kept)}</b></div>");
        // The account's total due always prints; the advance balance is added only when the credit
        // exceeds 0.005.
        h.Append($"<div class=\"note\">Total still due: <b>{Rs(account.Due)}</b>{(account.Credit > 0.005 ? " · Advance balance: <b>" + Rs(account.Credit) + "</b>" : "")}</div>");
        if (!string.IsNullOrWhiteSpace(p.Notes)) h.Append($"<div class=\"note\">Note: {E(p.Notes)}</div>");
        // Void receipts get a red note with reason and who voided, plus the VOID watermark passed
        // to Page below.
        if (p.Status == "Void") h.Append($"<div class=\"note\" style=\"color:#b91c1c\">VOID — {E(p.VoidReason)} ({E(p.VoidBy)})</div>");
        h.Append($"<div class=\"sign\"><div>Received by: {E(p.ReceivedBy)}</div><div>Member</div></div>");
        return Page("Receipt " + p.ReceiptNo, "PAYMENT RECEIPT", h.ToString(), p.Status == "Void" ? "VOID" : null);
    }

    // ---------- invoice (A5) ----------

    public static string Bill(FitInvoice i, List<FitInvoiceLine> lines, List<FitPayment> payments)
    {
        // A5 bill: header fields, numbered line grid, totals, amount in words, linked receipts and
        // cancellation note.
        var h = new System.Text.StringBuilder();
        h.Append("<table class=\"kv\">");
        h.Append($"<tr><td class=\"k\">Bill No.</td><td><b>{E(i.InvoiceNo)}</b></td></tr>");
        h.Append($"<tr><td class=\"k\">Bill Date</td><td>{E(Dt(i.Date))}</td></tr>");
        h.Append($"<tr><td class=\"k\">Due Date</td><td>{E(Dt(i.DueDate))}</td></tr>");
        h.Append(MemberRows(i.MemberName, i.MemberNo, i.MemberPhone));
        h.Append("</table><table class=\"g\"><tr><th>#</th><th>Particulars</th><th class=\"c\">Qty</th><th class=\"r\">Rate</th><th class=\"r\">Amount</th></tr>");
        int n = 1;
        // Lines are numbered from 1 in list order. Qty uses 0.##, so 3 prints "3" and 2.5 prints
        // "2.5".
        foreach (var l in lines)
            h.Append($"<tr><td class=\"c\">{n++}</td><td>{E(l.Description)}</td><td class=\"c\">{l.Qty:0.##}</td><td class=\"r\">{Rs(l.Rate)}</td><td class=\"r\">{Rs(l.Amount)}</td></tr>");
        h.Append($"<tr class=\"tot\"><td colspan=\"4\" class=\"r\">Total</td><td class=\"r\">{Rs(i.Total)}</td></tr>");
        // Cancelled bills show only the Total; the Paid and Balance Due rows are left out.
        if (i.Status != "Cancelled")
        {
            h.Append($"<tr><td colspan=\"4\" class=\"r\">Paid</td><td class=\"r\">{Rs(i.Paid)}</td></tr>");
            h.Append($"<tr class=\"tot\"><td colspan=\"4\" class=\"r\">Balance Due</td><td class=\"r\">{Rs(i.Balance)}</td></tr>");
        }
        h.Append("</table>");
        h.Append($"<div class=\"words\">{E(FitBilling.InWords(i.Total))}</div>");
        // Only Valid payments are listed as receipts, so voided ones never appear on the bill.
        var valid = payments.Where(p => p.Status == "Valid").ToList();
        if (valid.Count > 0)
            h.Append($"<div class=\"note\">Receipts: {E(string.Join(", ", valid.Select(p => p.ReceiptNo + " (" + Dt(p.Date) + ")")))}</div>");
        if (!string.IsNullOrWhiteSpace(i.Notes)) h.Append($"<div class=\"note\">Note: {E(i.Notes)}</div>");
        if (i.Status == "Cancelled")
            h.Append($"<div class=\"note\" style=\"color:#b91c1c\">CANCELLED — Credit Note {E(i.CreditNoteNo)} · {E(i.CancelReason)}</div>");
        h.Append($"<div class=\"sign\"><div>Prepared by: {E(i.CreatedBy)}</div><div>Authorised Signature</div></div>");
        // The watermark checks Status first: "Cancelled" wins over a State of "Paid", and any
        // other combination gets no stamp.
        return Page("Bill " + i.InvoiceNo, "BILL", h.ToString(), i.Status == "Cancelled" ? "CANCELLED" : i.State == "Paid" ? "PAID" : null);
    }

    // ---------- plan handout (A4) ----------

    public static string Plan(FitPlan p, string? phone)
    {
        // A4 handout; its layout depends on Kind, with "Workout" getting per-day grids and
        // anything else the meal table.
        var h = new System.Text.StringBuilder("<table class=\"kv\">");
        // Plans without a MemberId print no member row, so no phone is shown for them.
        if (p.MemberId != null) h.Append(MemberRows(p.MemberName, p.MemberNo, phone));
        h.Append($"<tr><td class=\"k\">Plan</td><td><b>{E(p.Name)}</b>{(p.Goal == null ? "" : " · Goal: " + E(p.Goal))}{(p.Level == null ? "" : " · " + E(p.Level))}</td></tr>");
        if (p.StartDate != null) h.Append($"<tr><td class=\"k\">Period</td><td>{E(Dt(p.StartDate))}{(p.EndDate == null ? " onwards" : " to " + E(Dt(p.EndDate)))}</td></tr>");
        if (p.TrainerName != null) h.Append($"<tr><td class=\"k\">Trainer</td><td>{E(p.TrainerName)}</td></tr>");
        // Each daily target is added only when set. #,##0 rounds to a whole number with
        // separators, e.g. 2150.6 kcal prints "2,151". Water is appended as-is. The row is skipped
        // if no target is set.
        if (p.Kind == "Diet")
        {
            var parts = new List<string>();
            if (p.Calories != null) parts.Add($"Calories {p.Calories:#,##0} kcal");
            if (p.Protein != null) parts.Add($"Protein {p.Protein:#,##0} g");
            if (p.Carbs != null) parts.Add($"Carbs {p.Carbs:#,##0} g");
            if (p.Fat != null) parts.Add($"Fat {p.Fat:#,##0} g");
            if (p.Water != null) parts.Add("Water " + p.Water);
            if (parts.Count > 0) h.Append($"<tr><td class=\"k\">Daily target</td><td>{E(string.Join(" · ", parts))}</td></tr>");
        }
        h.Append("</table>");
        if (p.Kind == "Workout")
        {
            // Days run 1 to Days.Count and take their label from Days[d - 1]. Items with a null
            // Day count as day 1, and a day with no items produces no heading or table.
            for (int d = 1; d <= p.Days.Count; d++)
            {
                var items = p.Items.Where(i => (i.Day ?? 1) == d).ToList();
                if (items.Count == 0) continue;
                h.Append($"<div class=\"day-row\"><h3 class=\"day\">Day {d} — {E(p.Days[d - 1])}</h3>");
                h.Append("<table class=\"g\"><tr><th class=\"c\">#</th><th>Exercise</th><th>Muscle</th><th class=\"c\">Sets</th><th class=\"c\">Reps</th><th class=\"c\">Load</th><th class=\"c\">Rest</th><th>Notes</th><th class=\"c\">✔</th></tr>");
                // Serial numbers restart at 1 for each day.
                int sn = 0;
                foreach (var i in items)
                    h.Append($"<tr><td class=\"c\">{++sn}</td><td><b>{E(i.Exercise)}</b></td><td>{E(i.MuscleGroup)}</td><td class=\"c\">{E(i.Sets)}</td><td class=\"c\">{E(i.Reps)}</td><td class=\"c\">{E(i.Load)}</td><td class=\"c\">{(i.RestSec == null ? "" : $"{i.RestSec}s")}</td><td>{E(i.Notes)}</td><td style=\"width:24px\"></td></tr>");
                h.Append("</table></div>");
            }
        }
        else
        {
            // Meal items print in list order; Calories uses the same whole-number format as the
            // targets, and a null value leaves the cell blank.
            h.Append("<table class=\"g\"><tr><th>Meal</th><th class=\"c\">Time</th><th>Food</th><th>Quantity</th><th class=\"r\">kcal</th><th>Notes</th></tr>");
            foreach (var i in p.Items)
                h.Append($"<tr><td><b>{E(i.Meal)}</b></td><td class=\"c\">{E(i.Time)}</td><td>{E(i.Food)}</td><td>{E(i.Qty)}</td><td class=\"r\">{(i.Calories == null ? "" : i.Calories.Value.ToString("#,##0"))}</td><td>{E(i.Notes)}</td></tr>");
            // Null calories count as 0, and the Total row appears only when the sum is positive.
            var total = p.Items.Sum(i => i.Calories ?? 0);
            if (total > 0) h.Append($"<tr class=\"tot\"><td colspan=\"4\">Total</td><td class=\"r\">{total:#,##0}</td><td></td></tr>");
            h.Append("</table>");
        }
        if (!string.IsNullOrWhiteSpace(p.Notes)) h.Append($"<div class=\"note\" style=\"white-space:pre-wrap\">📝 {E(p.Notes)}</div>");
        h.Append($"<div class=\"sign\"><div>Trainer{(p.TrainerName == null ? "" : ": " + E(p.TrainerName))}</div><div>Member</div></div>");
        // Title and label follow Kind, so any non-Workout plan is labelled DIET PLAN. Ended plans
        // get the ENDED watermark, and a4 selects the larger page.
        return Page(p.Kind + " plan — " + p.Name, p.Kind == "Workout" ? "WORKOUT PLAN" : "DIET PLAN", h.ToString(), p.Status == "Ended" ? "ENDED" : null, a4: true);
    }

    // ---------- gym sale receipt (A5) ----------

    public static string Sale(FitSale s)
    {
        // A5 receipt for a counter sale, with line items, optional discount and total in words.
        var h = new System.Text.StringBuilder("<table class=\"kv\">");
        h.Append($"<tr><td class=\"k\">Sale No.</td><td><b>{E(s.SaleNo)}</b></td></tr>");
        h.Append($"<tr><td class=\"k\">Date</td><td>{E(Dt(s.Date))} {E(s.Time)}</td></tr>");
        // A member sale shows the member row without a phone; otherwise a non-blank walk-in
        // customer name is shown, and if both are missing neither row appears.
        if (s.MemberId != null) h.Append(MemberRows(s.MemberName, s.MemberNo, null));
        else if (!string.IsNullOrWhiteSpace(s.Customer)) h.Append($"<tr><td class=\"k\">Customer</td><td>{E(s.Customer)}</td></tr>");
        // The bill number and payment reference are appended to the mode only when present.
        h.Append($"<tr><td class=\"k\">Paid by</td><td>{E(s.Mode)}{(s.InvoiceNo == null ? "" : " · bill " + E(s.InvoiceNo))}{(string.IsNullOrWhiteSpace(s.Reference) ? "" : " · Ref: " + E(s.Reference))}</td></tr>");
        h.Append("</table><table class=\"g\"><tr><th>Item</th><th class=\"r\">Qty</th><th class=\"r\">Rate</th><th class=\"r\">Amount</th></tr>");
        // Qty allows three decimals (0.###), so 0.25 prints "0.25".
        foreach (var l in s.Lines)
            h.Append($"<tr><td>{E(l.Name)}</td><td class=\"r\">{l.Qty:0.###}</td><td class=\"r\">{Rs(l.Price)}</td><td class=\"r\">{Rs(l.Amount)}</td></tr>");
        // The discount row shows only when positive and prints as a negative amount. The total
        // comes from s.Total and is not recomputed from the lines.
        if (s.Discount > 0) h.Append($"<tr><td colspan=\"3\">Discount</td><td class=\"r\">-{Rs(s.Discount)}</td></tr>");
        h.Append($"<tr class=\"tot\"><td colspan=\"3\">Total</td><td class=\"r\">{Rs(s.Total)}</td></tr></table>");
        h.Append($"<div class=\"words\">{E(FitBilling.InWords(s.Total))}</div>");
        // Void sales get a red note with reason and who voided, matching the VOID watermark passed
        // to Page.
        if (s.Status == "Void") h.Append($"<div class=\"note\" style=\"color:#b91c1c\">VOID — {E(s.VoidReason)} ({E(s.VoidBy)})</div>");
        h.Append($"<div class=\"sign\"><div>Sold by: {E(s.CreatedBy)}</div><div>Customer</div></div>");
        return Page("Sale " + s.SaleNo, "SALES RECEIPT", h.ToString(), s.Status == "Void" ? "VOID" : null);
    }

    // ---------- refund voucher (A5) ----------

    public static string RefundVoucher(FitRefund r, string? phone)
    {
        // A5 voucher for money paid back to a member; Page is called without a stamp, so it never
        // carries a watermark.
        var h = new System.Text.StringBuilder();
        h.Append("<table class=\"kv\">");
        h.Append($"<tr><td class=\"k\">Voucher No.</td><td><b>{E(r.RefundNo)}</b></td></tr>");
        h.Append($"<tr><td class=\"k\">Date</td><td>{E(Dt(r.Date))}</td></tr>");
        h.Append(MemberRows(r.MemberName, r.MemberNo, phone));
        h.Append($"<tr><td class=\"k\">Paid by</td><td>{E(r.Mode)}{(string.IsNullOrWhiteSpace(r.Reference) ? "" : " · Ref: " + E(r.Reference))}</td></tr>");
        h.Append($"<tr><td class=\"k\">Reason</td><td>{E(r.Reason)}</td></tr></table>");
        // Amount Refunded uses the same boxed-amount layout as the payment receipt, followed by
        // the amount in words.
        h.Append($"<div class=\"amt\"><span>Amount Refunded</span><b>{Rs(r.Amount)}</b></div><div class=\"words\">{E(FitBilling.InWords(r.Amount))}</div>");
        h.Append($"<div class=\"sign\"><div>Paid by: {E(r.PaidBy)}</div><div>Received by (Member)</div></div>");
        return Page("Refund " + r.RefundNo, "REFUND VOUCHER", h.ToString());
    }
}
