/*
 * Runs a gym's retail and equipment side: stock movements, counter and member-account shop sales,
 * supplier purchases and payments, shop reports and an equipment service log. Every stock change
 * goes through Move under the shared Gate lock and inside one transaction. Move updates the
 * product's stock and average cost and appends a ledger row. Document numbers come from NextNo
 * inside that same transaction. Cash writes first call FitCollections.EnsureOpen for their date,
 * and supplier payments and service costs are mirrored as automatic expenses through FitExpenses.
 * Writes return a freshly re-read record after the commit.
 */
namespace DalleVan.Services;

using System.Data;
using System.Globalization;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

/// <summary>Stock, shop, purchases — and the service log for fitness equipment. Each sale, goods delivery or supplier payment is one database transaction, so the running balances can't drift.</summary>
public static class FitInventory
{
    /// <summary>
    /// A sale whose mode matches this, in any case, is billed to the member's account as an invoice
    /// instead of being paid by a row in fit_payment_modes. CounterSales leaves these sales out.
    /// </summary>
    public const string AccountMode = "Member Account";
    /// <summary>Writing stock off the books, and why.</summary>
    public static readonly string[] AdjustKinds = { "Opening", "Count", "Damaged", "Expired", "Correction" };
    /// <summary>
    /// LogService matches the requested kind against these in any case and stores this spelling.
    /// Equipment counts only "Service" entries toward the last-service date, so Repair and
    /// Inspection records don't reset the next due date.
    /// </summary>
    public static readonly string[] ServiceKinds = { "Service", "Repair", "Inspection" };

    /// <summary>
    /// Process-wide lock. It serialises the read-check-write sequences, such as a stock check
    /// followed by Move, or a sequence read followed by its insert, so two requests in this process
    /// can't act on the same balance or number.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Local machine date. It is used for default document dates and for every "can't be in the
    /// future" check.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, so SQL text comparisons such as BETWEEN, &gt;= and MAX
    /// sort them chronologically.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// Only the mode named "Cash", in any case, triggers the collection-day check.
    /// </summary>
    private static bool IsCash(string mode) => mode.Equals("Cash", StringComparison.OrdinalIgnoreCase);

    // ───────────────────────── settings ─────────────────────────

    public static FitShopSettings SaveSettings(FitShopSettings s)
    {
        // Validated before either setting is written, so a bad value leaves both settings
        // unchanged.
        if (s.ServiceWarnDays is < 0 or > 90) throw new FitValidationException("Warn days must be 0 – 90.");
        Repo.SetSetting("fit_shop_negative", s.AllowNegativeStock ? "1" : "0");
        // Invariant culture keeps the stored number as plain digits whatever the server locale.
        Repo.SetSetting("fit_service_warn_days", s.ServiceWarnDays.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Returns the settings as read back from storage, not the object passed in.
        return FitShopSettings.Load();
    }

    // ───────────────────────── products / stock ─────────────────────────

    public static List<FitProduct> Products()
    {
        using var c = Db.Open();
        // Active products come first (active DESC), then by category, then by name ignoring case.
        return c.Query<FitProduct>("SELECT * FROM fit_products ORDER BY active DESC, category, name COLLATE NOCASE").ToList();
    }

    public static List<FitStockMove> Moves(long productId)
    {
        using var c = Db.Open();
        // Only the newest 500 movements are returned.
        return c.Query<FitStockMove>("SELECT * FROM fit_stock_moves WHERE product_id=@productId ORDER BY id DESC LIMIT 500", new { productId }).ToList();
    }

    /// <summary>One movement: updates the running balance and keeps a weighted average cost. Returns the balance afterwards.</summary>
    private static double Move(IDbConnection c, IDbTransaction? tx, long productId, double qty, string kind, string? refNo, double? unitCost, string? note, string user, DateOnly date)
    {
        // Reads the product through the transaction, so it sees balances written earlier in the
        // same transaction. In Buy, two lines for the same product each call Move, and the second
        // builds on the first.
        var p = c.QueryFirst<FitProduct>("SELECT * FROM fit_products WHERE id=@productId", new { productId }, tx);
        // qty is signed: positive adds stock, negative removes it. The new balance is rounded to 3
        // decimals.
        var balance = Math.Round(p.Stock + qty, 3);
        // Only incoming movements that carry a unit cost change the average cost. Sales, voids and
        // write-offs leave it as it is.
        if (unitCost is { } uc && qty > 0)                       // fold the delivery into the average cost
        {
            // Weighted average using the stock before this delivery: 10 on hand at 200 plus 5
            // bought at 260 gives (2000 + 1300) / 15 = 220. With zero or negative stock on hand,
            // the delivery cost is taken as is.
            var newCost = p.Stock > 0 ? (p.Stock * p.Cost + qty * uc) / (p.Stock + qty) : uc;
            c.Execute("UPDATE fit_products SET cost=@cost WHERE id=@productId", new { cost = Math.Round(newCost, 2), productId }, tx);
        }
        // Stock is written after the cost, because the cost formula above needs the old stock
        // figure.
        c.Execute("UPDATE fit_products SET stock=@balance WHERE id=@productId", new { productId, balance = balance }, tx);
        // Each movement row stores the balance after it, so the ledger can be read as a running
        // total.
        c.Execute(@"INSERT INTO fit_stock_moves(product_id, date, qty, kind, ref_no, unit_cost, balance, note, by_user)
                    VALUES (@productId, @d, @qty, @kind, @refNo, @unitCost, @balance, @note, @user)",
            new { productId, d = D(date), qty, kind, refNo, unitCost, balance, note, user }, tx);
        return balance;
    }

    /// <summary>A count, an opening balance, or write-off — sets the true figure and records why.</summary>
    public static FitProduct Adjust(long productId, FitAdjustBody b, string user)
    {
        // A missing or unknown kind matches nothing and is rejected. The matched spelling drives
        // the switch below.
        var kind = AdjustKinds.FirstOrDefault(k => k.Equals(b.Kind?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FitValidationException("Choose: " + string.Join(", ", AdjustKinds) + ".");

        lock (Gate)
        {
            using var c = Db.Open();
            // Read inside the lock, so the difference computed below uses the current balance.
            var p = c.QueryFirstOrDefault<FitProduct>("SELECT * FROM fit_products WHERE id=@productId", new { productId })
                ?? throw new FitValidationException("Product not found.", 404);
            if (!p.TrackStock) throw new FitValidationException(p.Name + " isn't stock-tracked.");

            // Turns the entered figure into a signed change. For a Count, b.Qty is the counted
            // total: with 12 on hand and 9 counted, the change is -3. Opening adds the entered
            // amount. Damaged and Expired take a positive amount and negate it. Correction uses
            // the signed amount as entered.
            var qty = kind switch
            {
                "Count" => b.Qty < 0 ? throw new FitValidationException("The counted quantity can't be negative.")
                                     : b.Qty - p.Stock,                       // the difference to that figure
                "Opening" => b.Qty > 0 ? b.Qty : throw new FitValidationException("Opening stock must be more than 0."),
                "Damaged" or "Expired" => b.Qty > 0 ? -b.Qty : throw new FitValidationException("Quantity written off must be more than 0."),
                _ => b.Qty != 0 ? b.Qty : throw new FitValidationException("The correction can't be 0."),
            };
            // The 0.0005 tolerance matches the 3-decimal rounding. For example, a count equal to
            // the current stock is refused.
            if (Math.Abs(qty) < 0.0005) throw new FitValidationException("The stock is already that much.");
            // Only write-offs are checked against the shelf here.
            if (kind is "Damaged" or "Expired" && p.Stock + qty < 0) throw new FitValidationException($"Only {p.Stock:0.###} {p.Unit} in stock.");

            using var tx = c.BeginTransaction();
            // For an opening balance, the current cost is passed as the unit cost. Folding the
            // same cost into the average leaves it unchanged.
            Move(c, tx, productId, Math.Round(qty, 3), kind, null, kind == "Opening" ? p.Cost : null, b.Note?.Trim(), user, Today);
            tx.Commit();
            // The format string prints the change with an explicit sign, such as +5 or -2.5.
            AppLog.Info($"Stock {kind} {p.Name} {qty:+0.###;-0.###} by {user}");
        }
        // Re-reads the product on a new connection after the lock is released.
        return Products().First(x => x.Id == productId);
    }

    // ───────────────────────── shop sales ─────────────────────────

    public static List<FitSale> Sales(string? from, string? to, long? memberId = null)
    {
        using var c = Db.Open();
        // Both bounds are inclusive and compared as yyyy-MM-dd text. A null memberId disables the
        // member filter.
        var sales = c.Query<FitSale>(SaleSelect + @"
            WHERE s.date BETWEEN @from AND @to AND (@memberId IS NULL OR s.member_id=@memberId) ORDER BY s.id DESC",
            new { from, to, memberId }).ToList();
        if (sales.Count > 0)
        {
            // Loads the lines for all sales in one IN query. The lookup gives an empty list to a
            // sale that has no lines.
            var lines = c.Query<FitSaleLine>("SELECT * FROM fit_sale_lines WHERE sale_id IN @ids", new { ids = sales.Select(s => s.Id).ToList() }).ToLookup(l => l.SaleId);
            foreach (var s in sales) s.Lines = lines[s.Id].ToList();
        }
        return sales;
    }

    public static FitSale Sale(long id)
    {
        using var c = Db.Open();
        var s = c.QueryFirstOrDefault<FitSale>(SaleSelect + " WHERE s.id=@id", new { id })
            ?? throw new FitValidationException("Sale not found.", 404);
        // Lines come back in the order they were inserted.
        s.Lines = c.Query<FitSaleLine>("SELECT * FROM fit_sale_lines WHERE sale_id=@id ORDER BY id", new { id }).ToList();
        return s;
    }
    /// <summary>
    /// The left joins keep walk-in sales with no member and counter sales with no invoice. items is
    /// the sale's line count.
    /// </summary>
    private const string SaleSelect = @"SELECT s.*, m.name AS member_name, m.member_no, i.invoice_no, (SELECT COUNT(*) FROM fit_sale_lines l WHERE l.sale_id = s.id) AS items
        FROM fit_sales s LEFT JOIN fit_members m ON m.id = s.member_id LEFT JOIN fit_invoices i ON i.id = s.invoice_id";

    public static FitSale Sell(FitSaleBody b, string user, bool mayDiscount)
    {
        // Drops zero-quantity lines and merges repeated products: 2 and 1 of the same product
        // become one line of 3. A null Lines list becomes an empty cart and is rejected below.
        var cart = (b.Lines ?? new()).Where(l => l.Qty != 0).GroupBy(l => l.ProductId)
            .Select(g => (g.Key, Qty: Math.Round(g.Sum(x => x.Qty), 3))).ToList();
        if (cart.Count == 0) throw new FitValidationException("Add something to sell.");
        // After merging, any product whose net quantity is 0 or less is refused.
        if (cart.Any(l => l.Qty <= 0)) throw new FitValidationException("Quantities must be more than 0.");
        if (b.Discount < 0) throw new FitValidationException("Discount can't be negative.");
        // Permission to discount comes from the caller's flag. A refusal carries status 403.
        if (b.Discount > 0 && !mayDiscount) throw new FitValidationException("Only an Admin or Manager can give a discount.", 403);
        var settings = FitShopSettings.Load();

        var date = Today;
        lock (Gate)
        {
            using var c = Db.Open();
            // An account sale does not need a row in fit_payment_modes. Any other mode must match
            // an active row, and the sale stores that row's spelling.
            var onAccount = string.Equals(b.Mode?.Trim(), AccountMode, StringComparison.OrdinalIgnoreCase);
            var mode = onAccount ? AccountMode
                : c.ExecuteScalar<string>("SELECT name FROM fit_payment_modes WHERE name = @m COLLATE NOCASE AND active=1", new { m = (b.Mode ?? "").Trim() })
                    ?? throw new FitValidationException("Choose how the customer pays.");

            FitMember? member = null;
            if (b.MemberId is { } mid)
                member = c.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@mid", new { mid })
                    ?? throw new FitValidationException("Member not found.", 404);
            // A member is optional over the counter but required when billing an account.
            if (onAccount && member == null) throw new FitValidationException("Choose the member whose account is billed.");

            // Stock: check, and read the live price (a sale is no good billed at yesterday's price).
            var lines = new List<(FitProduct P, double Qty)>();
            foreach (var (productId, qty) in cart)
            {
                // Price and cost are read now and copied onto the sale line, so later price or
                // cost changes don't alter this sale.
                var p = c.QueryFirstOrDefault<FitProduct>("SELECT * FROM fit_products WHERE id=@ProductId", new { ProductId = productId })
                    ?? throw new FitValidationException("A product in the cart no longer exists.");
                if (!p.Active) throw new FitValidationException(p.Name + " isn't for sale (inactive).");
                // Untracked products, or the allow-negative setting, skip the stock check. The
                // 0.0005 tolerance absorbs rounding of 3-decimal quantities.
                if (p.TrackStock && !settings.AllowNegativeStock && qty > p.Stock + 0.0005)
                    throw new FitValidationException($"Only {p.Stock:0.###} {p.Unit} of {p.Name} in stock.");
                lines.Add((p, qty));
            }
            var subtotal = Math.Round(lines.Sum(x => x.P.Price * x.Qty), 2);
            var discount = Math.Round(b.Discount, 2);
            // Capping the discount at the subtotal keeps the total at zero or above.
            if (discount > subtotal) throw new FitValidationException("Discount can't be more than the total.");
            var total = Math.Round(subtotal - discount, 2);

            using var tx = c.BeginTransaction();
            // Only cash counter sales go through FitCollections.EnsureOpen for the sale date. It
            // runs inside the transaction, so a throw there disposes the uncommitted transaction
            // and nothing is written.
            if (!onAccount && IsCash(mode)) FitCollections.EnsureOpen(c, tx, date, "selling for cash on that day");
            // The sequence number is read inside this transaction and under Gate, so two sales in
            // this process can't take the same number.
            var (key, seq, no) = NextNo(c, tx, "fit_sales", "fit_prefix_sale", "POS", date);

            // A sale billed to a member's account also becomes an invoice;
            // stock is moved the same way it would be over the counter.
            long? invoiceId = null;
            if (onAccount)
            {
                // The invoice mirrors the cart line by line. A discount becomes a negative line,
                // so the invoice adds up to the discounted total: 1000 less 100 gives 900.
                var invoiceLines = lines.Select(x => new FitInvoiceLine
                    { Kind = "Product", Description = x.P.Name, Qty = x.Qty, Rate = x.P.Price, Amount = Math.Round(x.P.Price * x.Qty, 2) }).ToList();
                if (discount > 0)
                    invoiceLines.Add(new FitInvoiceLine { Kind = "Discount", Description = "Shop discount", Qty = 1, Rate = -discount, Amount = -discount });
                // member is non-null here because account sales without one were refused above.
                // The invoice is created first so the sale row can store its id, and both are in
                // the same transaction.
                invoiceId = FitBilling.CreateInvoice(c, tx, member!.Id, null, date, date, invoiceLines, "Shop sale " + no, user);
            }

            // The time is local HH:mm. The customer name is trimmed and cut to 60 characters, and
            // the reference to 40.
            var sid = c.ExecuteScalar<long>(@"INSERT INTO fit_sales(sale_no, fy_key, seq, date, time, member_id, customer, subtotal, discount, total, mode, reference, invoice_id, created_by)
                VALUES (@no, @key, @seq, @d, @t, @memberId, @customer, @subtotal, @discount, @total, @mode, @reference, @invoiceId, @user) RETURNING id",
                new
                {
                    no, key, seq, d = D(date), t = DateTime.Now.ToString("HH:mm"),
                    memberId = member?.Id, customer = Opt(b.Customer, 60),
                    subtotal, discount, total, mode, reference = Opt(b.Reference, 40), invoiceId, user,
                }, tx);

            foreach (var (p, qty) in lines)
            {
                // The line keeps the product's cost at the moment of sale, which Report uses for
                // profit.
                c.Execute(@"INSERT INTO fit_sale_lines(sale_id, product_id, name, qty, price, cost, amount)
                            VALUES (@id, @Id2, @Name, @qty, @Price, @Cost, @amount)",
                    new { id = sid, Id2 = p.Id, p.Name, qty, p.Price, p.Cost, amount = Math.Round(p.Price * qty, 2) }, tx);
                // Only stock-tracked products move stock. The movement is referenced by the sale
                // number.
                if (p.TrackStock)
                    Move(c, tx, p.Id, -qty, "Sale", no, null, null, user, date);
            }
            tx.Commit();
            AppLog.Info($"Shop sale {no} Rs. {total} ({mode}) by {user}");
            // Returns the sale re-read after the commit.
            return Sale(sid);
        }
    }

    public static FitSale VoidSale(long id, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason.");
        // The sale and its lines are read before the lock is taken.
        var s = Sale(id);
        if (s.Status == "Void") throw new FitValidationException("Already void.");

        lock (Gate)
        {
            using var c = Db.Open();
            using var tx = c.BeginTransaction();
            // The collection check uses the original sale date, not today.
            if (IsCash(s.Mode)) FitCollections.EnsureOpen(c, tx, DateOnly.Parse(s.Date), "voiding a cash sale of that day");
            c.Execute("UPDATE fit_sales SET status='Void', void_reason=@reason, void_by=@user WHERE id=@id",
                new { id, reason = reason.Trim(), user }, tx);
            // Returns each product line to stock with a positive movement dated today. A line is
            // returned only if its product still exists and is tracked now.
            foreach (var l in s.Lines.Where(l => l.ProductId.HasValue))
                if (c.ExecuteScalar<int>("SELECT track_stock FROM fit_products WHERE id=@ProductId", l, tx) == 1)
                    Move(c, tx, l.ProductId!.Value, l.Qty, "Sale void", s.SaleNo, null, reason.Trim(), user, Today);          // back on the shelf
            tx.Commit();
        }
        // The linked invoice is cancelled after the commit, outside the lock, and only while its
        // status is still Open.
        if (s.InvoiceId is { } invId && FitBilling.Invoice(invId)?.Status == "Open")
            FitBilling.CancelInvoice(invId, $"Shop sale {s.SaleNo} voided: {reason.Trim()}", user);
        AppLog.Info($"Shop sale {s.SaleNo} voided by {user}: {reason}");
        return Sale(id);
    }

    // ───────────────────────── purchases ─────────────────────────

    public static List<FitPurchase> Purchases(string? from, string? to, long? supplierId = null)
    {
        using var c = Db.Open();
        // A null from, to or supplier turns that filter off. Newest purchases come first.
        var list = c.Query<FitPurchase>(PurchaseSelect + @"
            WHERE (@from IS NULL OR p.date >= @from) AND (@to IS NULL OR p.date <= @to) AND (@supplierId IS NULL OR p.supplier_id=@supplierId) ORDER BY p.date DESC, p.id DESC",
            new { from, to, supplierId }).ToList();
        LoadPurchaseDetail(c, list);
        return list;
    }

    public static FitPurchase Purchase(long id)
    {
        using var c = Db.Open();
        var p = c.QueryFirstOrDefault<FitPurchase>(PurchaseSelect + " WHERE p.id=@id", new { id })
            ?? throw new FitValidationException("Purchase not found.", 404);
        LoadPurchaseDetail(c, [p]);
        return p;
    }

    /// <summary>
    /// paid is the sum of the purchase's supplier payments, or 0.0 when there are none.
    /// </summary>
    private const string PurchaseSelect = @"SELECT p.*, s.name AS supplier_name, COALESCE((SELECT SUM(amount) FROM fit_supplier_payments sp WHERE sp.purchase_id = p.id), 0.0) AS paid
        FROM fit_purchases p LEFT JOIN fit_suppliers s ON s.id = p.supplier_id";

    /// <summary>
    /// Fills in lines and payments for every purchase with two IN queries. An empty list returns at
    /// once.
    /// </summary>
    private static void LoadPurchaseDetail(IDbConnection c, List<FitPurchase> list)
    {
        if (list.Count == 0) return;
        var ids = list.Select(p => p.Id).ToList();
        var lines = c.Query<FitPurchaseLine>("SELECT * FROM fit_purchase_lines WHERE purchase_id IN @ids ORDER BY id", new { ids }).ToLookup(l => l.PurchaseId);
        var pays = c.Query<FitSupplierPayment>("SELECT * FROM fit_supplier_payments WHERE purchase_id IN @ids ORDER BY date, id", new { ids }).ToLookup(l => l.PurchaseId);
        foreach (var p in list) { p.Lines = lines[p.Id].ToList(); p.Payments = pays[p.Id].ToList(); }
    }

    public static FitPurchase Buy(FitPurchaseBody b, string user)
    {
        // A blank date means today. Anything else must be strict yyyy-MM-dd.
        var date = string.IsNullOrWhiteSpace(b.Date) ? Today : Date(b.Date, "Purchase date");
        if (date > Today) throw new FitValidationException("Purchase date can't be in the future.");
        // Rows with both quantity and cost at zero are treated as blank and dropped. Every
        // remaining row needs a positive quantity, and a cost of 0 or more, so free items are
        // allowed.
        var lines = (b.Lines ?? new()).Where(l => l.Qty != 0 || l.Cost != 0).ToList();
        if (lines.Count == 0) throw new FitValidationException("Add at least one product.");
        if (lines.Any(l => l.Qty <= 0 || l.Cost < 0)) throw new FitValidationException("Quantities must be more than 0 and costs 0 or more.");

        lock (Gate)
        {
            using var c = Db.Open();
            // The supplier is checked inside the lock, before any write.
            if (b.SupplierId is not { } supplierId) throw new FitValidationException("Choose the supplier.");
            var supplier = c.ExecuteScalar<string>("SELECT name FROM fit_suppliers WHERE id=@sid", new { sid = supplierId }) ?? throw new FitValidationException("Supplier not found.");
            // Products are looked up one line at a time and the lines are not merged, so the same
            // product bought on two lines gives two purchase lines and two movements.
            var resolved = lines.Select(l => (P: c.QueryFirstOrDefault<FitProduct>("SELECT * FROM fit_products WHERE id=@ProductId", l)
                ?? throw new FitValidationException("A product no longer exists."), l.Qty, l.Cost)).ToList();
            // Every product on the purchase must be stock-tracked. The first untracked one is
            // named in the error.
            if (resolved.Any(x => !x.P.TrackStock)) throw new FitValidationException(resolved.First(x => !x.P.TrackStock).P.Name + " isn't stock-tracked.");
            var total = Math.Round(resolved.Sum(x => x.Qty * x.Cost), 2);
            // The amount paid at purchase must lie between 0 and the total, with a 0.005 tolerance
            // for rounding.
            if (b.PaidNow < 0 || b.PaidNow > total + 0.005) throw new FitValidationException($"Paid now must be 0 – {total:0.##}.");

            using var tx = c.BeginTransaction();
            var (key, seq, no) = NextNo(c, tx, "fit_purchases", "fit_prefix_purchase", "PUR", date);
            var pid = c.ExecuteScalar<long>(@"INSERT INTO fit_purchases(purchase_no, fy_key, seq, supplier_id, date, bill_no, total, notes, created_by)
                VALUES (@no, @key, @seq, @SupplierId, @d, @bill, @total, @notes, @user) RETURNING id",
                new { no, key, seq, b.SupplierId, d = D(date), bill = Opt(b.BillNo, 40), total, notes = Opt(b.Notes, 300), user }, tx);

            foreach (var (p, qty, cost) in resolved)
            {
                c.Execute("INSERT INTO fit_purchase_lines(purchase_id, product_id, name, qty, cost, amount) VALUES (@id, @pid, @Name, @qty, @cost, @amount)",
                    new { id = pid, pid = p.Id, p.Name, qty, cost = Math.Round(cost, 2), amount = Math.Round(qty * cost, 2) }, tx);
                // Passes the rounded cost, so Move folds it into the average cost. The supplier
                // name goes into the movement note.
                Move(c, tx, p.Id, qty, "Purchase", no, Math.Round(cost, 2), supplier, user, date);
            }
            // An upfront payment is recorded in the same transaction, so a failure there, such as
            // an unknown mode, undoes the whole purchase.
            if (b.PaidNow > 0.005)
                Pay(c, tx, pid, no, supplier, b.BillNo, Math.Round(b.PaidNow, 2), date, b.Mode, b.Reference, user);
            tx.Commit();
            AppLog.Info($"Purchase {no} Rs. {total} from {supplier} by {user}");
            return Purchase(pid);
        }
    }

    public static FitPurchase PaySupplier(long purchaseId, FitSupplierPayBody b, string user)
    {
        // The purchase, with its paid and due figures, is read before the lock.
        var p = Purchase(purchaseId);
        if (p.Status == "Void") throw new FitValidationException("This purchase is void.");
        if (b.Amount <= 0) throw new FitValidationException("Amount must be more than 0.");
        // The payment can't exceed the remaining due, with a 0.005 tolerance for rounding.
        if (b.Amount > p.Due + 0.005) throw new FitValidationException($"Only Rs. {Fmt.Amount(p.Due)} is due on {p.PurchaseNo}.");
        var date = string.IsNullOrWhiteSpace(b.Date) ? Today : Date(b.Date, "Payment date");
        if (date > Today) throw new FitValidationException("Payment date can't be in the future.");
        // A payment can't be dated before the purchase it pays.
        if (date < DateOnly.Parse(p.Date)) throw new FitValidationException("Payment date can't be before the purchase.");

        lock (Gate)
        {
            using var c = Db.Open();
            using var tx = c.BeginTransaction();
            Pay(c, tx, purchaseId, p.PurchaseNo, p.SupplierName, p.BillNo, Math.Round(b.Amount, 2), date, b.Mode, b.Reference, user);
            tx.Commit();
        }
        return Purchase(purchaseId);
    }

    private static void Pay(IDbConnection c, IDbTransaction tx, long purchaseId, string purchaseNo, string supplier, string? billNo, double amount, DateOnly date, string? mode, string? reference, string user)
    {
        // The mode is matched against fit_payment_modes ignoring case and stored with the table's
        // spelling.
        var m = c.ExecuteScalar<string>("SELECT name FROM fit_payment_modes WHERE name = @x COLLATE NOCASE", new { x = (mode ?? "").Trim() }, tx)
            ?? throw new FitValidationException("Choose how the supplier is paid.");
        // Cash payments check the collection day for the payment date.
        if (IsCash(m)) FitCollections.EnsureOpen(c, tx, date, "paying a supplier in cash on that day");
        var pid = c.ExecuteScalar<long>(@"INSERT INTO fit_supplier_payments(purchase_id, date, amount, mode, reference, paid_by)
            VALUES (@purchaseId, @d, @amount, @m, @r, @user) RETURNING id",
            new { purchaseId, d = D(date), amount, m, r = Opt(reference, 40), user }, tx);
        // Mirrors the payment as an automatic expense keyed by "SupplierPay" and the payment id,
        // which DeletePayment uses to remove it. The description reads "Purchase <no>", plus "
        // (bill <bill>)" when a bill number exists.
        FitExpenses.RecordAuto(c, tx, "SupplierPay", pid, "Stock Purchases", "Operating",
            supplier, "Purchase " + purchaseNo + (string.IsNullOrWhiteSpace(billNo) ? "" : " (bill " + billNo.Trim() + ")"),
            amount, date, m, user);
    }

    public static FitPurchase DeletePayment(long paymentId)
    {
        using var c = Db.Open();
        var p = c.QueryFirstOrDefault<FitSupplierPayment>("SELECT * FROM fit_supplier_payments WHERE id=@paymentId", new { paymentId })
            ?? throw new FitValidationException("Payment not found.", 404);
        using var tx = c.BeginTransaction();
        // Cash payments check the collection day of the payment's own date.
        if (IsCash(p.Mode)) FitCollections.EnsureOpen(c, tx, DateOnly.Parse(p.Date), "removing a cash payment of that day");
        // The mirrored expense and the payment row are removed in the same transaction.
        FitExpenses.DeleteAuto(c, tx, "SupplierPay", paymentId);
        c.Execute("DELETE FROM fit_supplier_payments WHERE id=@paymentId", new { paymentId }, tx);
        tx.Commit();
        // Returns the parent purchase with its paid and due figures reloaded.
        return Purchase(p.PurchaseId);
    }

    public static FitPurchase VoidPurchase(long id, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason.");
        var p = Purchase(id);
        if (p.Status == "Void") throw new FitValidationException("Already void.");
        // Payments must be deleted first, which also removes their mirrored expenses.
        if (p.Payments.Count > 0) throw new FitValidationException("This purchase has payments — remove them first.");

        lock (Gate)
        {
            using var c = Db.Open();
            // Refuses the void if any line's quantity is no longer on the shelf. If 10 were bought
            // and only 6 remain, the void is rejected.
            foreach (var l in p.Lines.Where(l => l.ProductId.HasValue))       // the purchased quantity must still be on the shelf
            {
                var onHand = c.ExecuteScalar<double>("SELECT stock FROM fit_products WHERE id=@ProductId", l);
                if (onHand + 0.0005 < l.Qty)
                    throw new FitValidationException($"Only {onHand:0.###} of {l.Name} left — some of this purchase is already sold.");
            }
            using var tx = c.BeginTransaction();
            c.Execute("UPDATE fit_purchases SET status='Void', void_reason=@reason WHERE id=@id", new { id, reason = reason.Trim() }, tx);
            // Takes each line's quantity back out with a negative movement. The average cost is
            // not changed.
            foreach (var l in p.Lines.Where(l => l.ProductId.HasValue))
                Move(c, tx, l.ProductId!.Value, -l.Qty, "Purchase void", p.PurchaseNo, null, reason.Trim(), user, Today);
            tx.Commit();
        }
        return Purchase(id);
    }

    /// <summary>Who is owed what, largest due first.</summary>
    public sealed record SupplierDue(long SupplierId, string Name, string? Phone, int Purchases, double Total, double Paid, double Due);

    public static List<SupplierDue> SupplierDues()
    {
        using var c = Db.Open();
        // Every supplier is listed, including those with no purchases, which get zero totals.
        var suppliers = c.Query<(long Id, string Name, string? Phone)>("SELECT id, name, phone FROM fit_suppliers").ToList();
        // Purchases over all dates, keeping only Valid ones.
        var purchases = Purchases(null, null).Where(p => p.Status == "Valid").ToList();
        return suppliers.Select(s =>
        {
            var mine = purchases.Where(p => p.SupplierId == s.Id).ToList();
            // Sums the count, total, paid and due of that supplier's purchases, each rounded to 2
            // decimals.
            return new SupplierDue(s.Id, s.Name, s.Phone, mine.Count, Math.Round(mine.Sum(p => p.Total), 2),
                Math.Round(mine.Sum(p => p.Paid), 2), Math.Round(mine.Sum(p => p.Due), 2));
        })
            .OrderByDescending(s => s.Due).ThenBy(s => s.Name).ToList();
    }

    // ───────────────────────── shop report ─────────────────────────

    public sealed record ProductSales(long? ProductId, string Name, string? Category, double Qty, double Revenue, double Cost, double Profit);

    /// <summary>Revenue is after each sale's discount; <b>Gross</b> is the shelf total before it.</summary>
    public sealed record ShopReport(int Sales, int Voided, double Gross, double Discount, double Revenue, double Cost, double Profit, double? MarginPct,
        Dictionary<string, double> ByMode, List<ProductSales> ByProduct);

    public static ShopReport Report(string? from, string? to)
    {
        // Loads sales for the same inclusive date range, including voided sales, which are only
        // counted.
        var all = Sales(from, to);
        var valid = all.Where(s => s.Status == "Valid").ToList();
        // Maps product ids to categories. Lines whose product no longer exists get a null
        // category.
        var cats = Products().ToDictionary(p => p.Id, p => p.Category);
        // Groups by product id and line name together, so a product renamed between sales appears
        // as separate rows. Line revenue is scaled by the sale's total over its subtotal: a 600
        // line on a 1000 sale discounted to 900 counts as 540.
        var byProduct = valid.SelectMany(s => s.Lines.Select(l => (s, l))).GroupBy(x => new { x.l.ProductId, x.l.Name })
            .Select(g =>
            {
                // Revenue is after any discount: a sale's discount is spread over its lines in proportion.
                var revenue = g.Sum(x => x.s.Subtotal > 0 ? x.l.Amount * x.s.Total / x.s.Subtotal : 0);
                // Cost uses each line's stored cost snapshot: 3 units at 220 gives 660.
                var cost = g.Sum(x => x.l.Cost * x.l.Qty);
                return new ProductSales(g.Key.ProductId, g.Key.Name, g.Key.ProductId is { } pid ? cats.GetValueOrDefault(pid) : null,
                    Math.Round(g.Sum(x => x.l.Qty), 3), Math.Round(revenue, 2), Math.Round(cost, 2), Math.Round(revenue - cost, 2));
            })
            .OrderByDescending(p => p.Revenue).ToList();
        // Overall revenue is summed from sale totals, not from the rounded product rows.
        var revenueTotal = Math.Round(valid.Sum(s => s.Total), 2);
        var costTotal = Math.Round(byProduct.Sum(p => p.Cost), 2);
        // Voided is every loaded sale minus the valid ones. The margin is null when revenue is 0.
        // Revenue 900 and cost 660 give 240 / 900 × 100 = 26.7. ByMode includes the account mode.
        return new ShopReport(valid.Count, all.Count - valid.Count, Math.Round(valid.Sum(s => s.Subtotal), 2), Math.Round(valid.Sum(s => s.Discount), 2),
            Math.Round(revenueTotal, 2), costTotal, Math.Round(revenueTotal - costTotal, 2),
            revenueTotal > 0 ? Math.Round((revenueTotal - costTotal) / revenueTotal * 100, 1) : null,
            valid.GroupBy(s => s.Mode).ToDictionary(g => g.Key, g => Math.Round(g.Sum(s => s.Total), 2)), byProduct);
    }

    /// <summary>Counter sales per day per mode (skips the account mode).</summary>
    public static List<(string Date, string Mode, double Amount)> CounterSales(string? from, string? to)
    {
        // Sums sale totals, after discount, of valid sales only. The date bounds are inclusive.
        using var c = Db.Open();
        return c.Query<(string Date, string Mode, double Amount)>(
            "SELECT date, mode, SUM(total) FROM fit_sales WHERE status='Valid' AND mode <> @acc AND date BETWEEN @from AND @to GROUP BY date, mode",
            new { acc = AccountMode, from, to }).ToList();
    }

    // ───────────────────────── equipment service log ─────────────────────────

    public static List<FitEquipment> Equipment()
    {
        // The warning window is read once per call.
        int warn = FitShopSettings.Load().ServiceWarnDays;
        using var c = Db.Open();
        // last_service looks only at 'Service' records, while the count and maintenance cost
        // include every kind. Disposed equipment sorts last.
        var list = c.Query<FitEquipment>(@"SELECT e.*, (SELECT MAX(date) FROM fit_equipment_services s WHERE s.equipment_id = e.id AND s.kind = 'Service') AS last_service,
       (SELECT COUNT(*) FROM fit_equipment_services s WHERE s.equipment_id = e.id) AS services,
       COALESCE((SELECT SUM(cost) FROM fit_equipment_services s WHERE s.equipment_id = e.id), 0.0) AS maintenance_cost
FROM fit_equipment e ORDER BY e.status = 'Disposed', e.category, e.name COLLATE NOCASE").ToList();
        var now = Today;
        foreach (var e in list)
        {
            // Items with no interval, and disposed items, keep NextService and ServiceState unset.
            if (e.ServiceEveryDays is null || e.Status == "Disposed") continue;
            // Falls back from the last service to the purchase date, then to the first 10
            // characters of created_at. If none parses, the item is skipped.
            if (!DateOnly.TryParse(e.LastService ?? e.PurchaseDate ?? e.CreatedAt?[..10], out var last)) continue;
            var due = last.AddDays(e.ServiceEveryDays.Value);
            e.NextService = D(due);
            // With a 90-day interval and the last service 80 days ago, the item is due in 10 days.
            // That is "Due Soon" under a 14-day window. A due date of today gives 0 days, which is
            // always "Due Soon", and a past due date is "Overdue".
            e.ServiceState = due < now ? "Overdue" : (due.DayNumber - now.DayNumber) <= warn ? "Due Soon" : "OK";
        }
        return list;
    }

    public static List<FitEquipmentService> Services(long? equipmentId = null)
    {
        using var c = Db.Open();
        // Returns at most 1000 records, newest first. The join leaves out records whose equipment
        // row is gone.
        return c.Query<FitEquipmentService>(@"SELECT s.*, e.name AS equipment_name FROM fit_equipment_services s JOIN fit_equipment e ON e.id = s.equipment_id
WHERE (@equipmentId IS NULL OR s.equipment_id=@equipmentId) ORDER BY s.date DESC, s.id DESC LIMIT 1000", new { equipmentId }).ToList();
    }

    public static FitEquipmentService LogService(long equipmentId, FitServiceBody b, string user)
    {
        var kind = ServiceKinds.FirstOrDefault(k => k.Equals(b.Kind?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FitValidationException("Choose Service, Repair or Inspection.");
        var date = string.IsNullOrWhiteSpace(b.Date) ? Today : Date(b.Date, "Date");
        if (date > Today) throw new FitValidationException("The date can't be in the future.");
        if (b.Cost < 0) throw new FitValidationException("Cost can't be negative.");
        // A blank status leaves the equipment status unchanged. Otherwise it must match one of
        // FitMasters.EquipmentStatuses, ignoring case.
        var newStatus = string.IsNullOrWhiteSpace(b.Status) ? null : FitMasters.EquipmentStatuses
            .FirstOrDefault(s => s.Equals(b.Status.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new FitValidationException("Unknown status.");

        using var c = Db.Open();
        var name = c.ExecuteScalar<string>("SELECT name FROM fit_equipment WHERE id=@equipmentId", new { equipmentId }) ?? throw new FitValidationException("Equipment not found.", 404);
        string? mode = null;
        // A payment mode is required only when there is a cost. Zero-cost records store a null
        // mode.
        if (b.Cost > 0) mode = c.ExecuteScalar<string>("SELECT name FROM fit_payment_modes WHERE name = @m COLLATE NOCASE", new { m = (b.Mode ?? "").Trim() })
            ?? throw new FitValidationException("Choose how the cost was paid.");

        using var tx = c.BeginTransaction();
        // Cash costs check the collection day for the service date.
        if (mode != null && IsCash(mode)) FitCollections.EnsureOpen(c, tx, date, "paying in cash on that day");
        var id = c.ExecuteScalar<long>(@"INSERT INTO fit_equipment_services(equipment_id, date, kind, cost, mode, vendor, notes, by_user) VALUES (@equipmentId, @d, @kind, @cost, @mode, @vendor, @notes, @user) RETURNING id",
            new { equipmentId, d = D(date), kind, cost = Math.Round(b.Cost, 2), mode, vendor = Opt(b.Vendor, 60), notes = Opt(b.Notes, 300), user }, tx);
        // The cost is mirrored as an automatic expense keyed by "Service" and the record id, which
        // DeleteService uses to remove it.
        if (b.Cost > 0) FitExpenses.RecordAuto(c, tx, "Service", id, "Equipment Maintenance", "Equipment", Opt(b.Vendor, 60), kind + ": " + name, Math.Round(b.Cost, 2), date, mode, user);
        // The status change is committed together with the service record.
        if (newStatus != null) c.Execute("UPDATE fit_equipment SET status=@status WHERE id=@equipmentId", new { status = newStatus, equipmentId }, tx);
        tx.Commit();
        return Services(equipmentId).First(s => s.Id == id);
    }

    public static void DeleteService(long id)
    {
        using var c = Db.Open();
        var s = c.QueryFirstOrDefault<FitEquipmentService>("SELECT * FROM fit_equipment_services WHERE id=@id", new { id }) ?? throw new FitValidationException("Service record not found.", 404);
        using var tx = c.BeginTransaction();
        // Only a cash record with a cost needs its day's collection to be open.
        if (s.Mode != null && IsCash(s.Mode) && s.Cost > 0) FitCollections.EnsureOpen(c, tx, DateOnly.Parse(s.Date), "removing a cash payment of that day");
        // The expense and the service record are removed in one transaction.
        FitExpenses.DeleteAuto(c, tx, "Service", id);
        c.Execute("DELETE FROM fit_equipment_services WHERE id=@id", new { id }, tx);
        tx.Commit();
    }

    // ───────────────────────── shared ─────────────────────────

    /// <summary>The next document number in the financial year — read inside the write's own transaction.</summary>
    private static (string key, int seq, string no) NextNo(IDbConnection c, IDbTransaction? tx, string table, string prefixKey, string defPrefix, DateOnly date)
    {
        // The financial-year key comes from FitBilling.FyKey for the document date.
        var key = FitBilling.FyKey(date);
        // The next sequence is the highest seq for this table and year plus one, so numbering
        // restarts at 1 under each new key.
        var seq = c.ExecuteScalar<int>("SELECT COALESCE(MAX(seq), 0) + 1 FROM " + table + " WHERE fy_key=@key", new { key }, tx);
        // Prefix from settings, or the default, then the key, then the sequence padded to 4
        // digits: seq 7 gives "POS-<key>-0007".
        return (key, seq, $"{Repo.Setting(prefixKey, defPrefix)}-{key}-{seq:0000}");
    }

    /// <summary>
    /// Blank input becomes null. Otherwise the value is trimmed and cut to max characters: a
    /// 45-character reference with max 40 keeps its first 40.
    /// </summary>
    private static string? Opt(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : (s.Trim() is var v && v.Length <= max ? v : v[..max]);

    private static DateOnly Date(string s, string label)
    {
        // Only exact yyyy-MM-dd is accepted, so a month or day written with a single digit is
        // rejected.
        if (!DateOnly.TryParseExact(s.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            throw new FitValidationException(label + " must be a date (yyyy-mm-dd).");
        return d;
    }
}
