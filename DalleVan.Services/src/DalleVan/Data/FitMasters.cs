/*
 * Defines a fixed catalogue of lookup tables for a fitness business, such as trainers, packages,
 * products and equipment. Each entry has its SQLite table, sort order and typed columns, and the
 * class serves generic list, count, save and delete operations over them. A request key picks one
 * entry through Get. List reads its rows and renames snake_case columns to camelCase JSON keys.
 * Save converts each JSON property with Read, applies cross-field rules in Check, writes inside a
 * transaction and returns the fresh row through List, while packages also keep a link table of
 * fitness types that List attaches and Save rewrites.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using DalleVan.Core;
using Microsoft.Data.Sqlite;

namespace DalleVan.Data;

/// <summary>
/// Holds no state beyond the read-only arrays and catalogue built at type initialisation, and every
/// method opens its own connection through Db.Open, so calls need no setup order.
/// </summary>
public static class FitMasters
{
    // ===== dropdown option lists =====
    public static readonly string[] Genders = { "Male", "Female", "Other" };
    /// <summary>
    /// These option arrays are passed into the column definitions below. Read accepts any
    /// case-insensitive match and stores the spelling given here, so renaming an entry changes what
    /// new saves write but not rows already stored.
    /// </summary>
    public static readonly string[] Timings = { "Peak", "Off-peak" };
    public static readonly string[] PackageTimings = { "Any time", "Peak", "Off-peak" };
    public static readonly string[] DurationUnits = { "Day", "Week", "Month", "Year" };
    public static readonly string[] Categories = { "Individual", "Couple", "Family", "Student", "Corporate" };
    public static readonly string[] FeeKinds = { "Admission", "Trainer", "Locker", "Other" };
    public static readonly string[] FeePer = { "One time", "Per month", "Per session" };
    public static readonly string[] DiscountKinds = { "Percent", "Flat" };
    public static readonly string[] AppliesTo = { "All", "New joining", "Renewal" };
    public static readonly string[] ExpenseGroups = { "Premises", "People", "Equipment", "Operating" };
    public static readonly string[] MuscleGroups =
        { "Chest", "Back", "Shoulders", "Arms", "Legs", "Glutes", "Core", "Cardio", "Full Body", "Stretching" };
    public static readonly string[] Equipment =
        { "Bodyweight", "Barbell", "Dumbbell", "Machine", "Cable", "Kettlebell", "Band", "Other" };
    public static readonly string[] ProductCategories =
        { "Supplements", "Drinks", "Snacks", "Merchandise", "Accessories", "Other" };
    public static readonly string[] Units = { "pcs", "bottle", "pack", "box", "scoop", "serving", "kg", "g", "L" };
    public static readonly string[] EquipmentCategories =
        { "Cardio", "Strength Machine", "Free Weights", "Benches & Racks", "Accessories", "Electrical", "Furniture", "Other" };
    /// <summary>
    /// The equipment catalogue sorts on status = 'Disposed', which SQLite evaluates to 0 or 1, so
    /// disposed items list last. It has no active column, which Count relies on.
    /// </summary>
    public static readonly string[] EquipmentStatuses = { "Working", "Under Repair", "Out of Service", "Disposed" };

    // ===== the 14 catalogues =====
    public static readonly Dictionary<string, FitMaster> All = new[]
    {
        new FitMaster("trainers", "fit_trainers", "Trainer", "active DESC, name COLLATE NOCASE",
            new FitCol("name", "Trainer name", FitKind.Text, true),
            new FitCol("gender", "Gender", FitKind.Text, false, Genders),
            new FitCol("phone", "Phone", FitKind.Text),
            new FitCol("email", "Email", FitKind.Text),
            new FitCol("address", "Address", FitKind.Text),
            new FitCol("specialization", "Specialization", FitKind.Text),
            new FitCol("join_date", "Join date", FitKind.Date),
            new FitCol("pt_fee", "Personal training fee", FitKind.Money),
            new FitCol("notes", "Notes", FitKind.Text),
            new FitCol("active", "Active", FitKind.Bool),
            new FitCol("username", "Login", FitKind.Text),
            new FitCol("commission_new_pct", "Commission on new joining %", FitKind.Money),
            new FitCol("commission_renewal_pct", "Commission on renewal %", FitKind.Money),
            new FitCol("commission_pt_pct", "Commission on PT sale %", FitKind.Money),
            new FitCol("pt_session_rate", "Rate per PT session", FitKind.Money)),

        new FitMaster("types", "fit_types", "Fitness type", "active DESC, name COLLATE NOCASE",
            new FitCol("name", "Fitness type", FitKind.Text, true),
            new FitCol("short_name", "Short name", FitKind.Text),
            new FitCol("color", "Colour", FitKind.Text),
            new FitCol("capacity", "Capacity", FitKind.Int),
            new FitCol("trainer_id", "Trainer", FitKind.Ref),
            new FitCol("description", "Description", FitKind.Text),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("batches", "fit_batches", "Batch", "active DESC, start_time",
            new FitCol("name", "Batch name", FitKind.Text, true),
            new FitCol("start_time", "Start time", FitKind.Time, true),
            new FitCol("end_time", "End time", FitKind.Time, true),
            new FitCol("timing", "Timing", FitKind.Text, true, Timings),
            new FitCol("capacity", "Capacity", FitKind.Int),
            new FitCol("trainer_id", "Trainer", FitKind.Ref),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("packages", "fit_packages", "Package", "active DESC, name COLLATE NOCASE",
            new FitCol("name", "Package name", FitKind.Text, true),
            new FitCol("duration_value", "Duration", FitKind.Int, true),
            new FitCol("duration_unit", "Duration unit", FitKind.Text, true, DurationUnits),
            new FitCol("sessions", "Sessions", FitKind.Int),
            new FitCol("category", "Category", FitKind.Text, true, Categories),
            new FitCol("members", "Members per package", FitKind.Int, true),
            new FitCol("timing", "Timing", FitKind.Text, true, PackageTimings),
            new FitCol("price", "Package fee", FitKind.Money, true),
            new FitCol("renewal_price", "Renewal fee", FitKind.Money),
            new FitCol("admission_fee", "Admission fee", FitKind.Money),
            new FitCol("description", "Description", FitKind.Text),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("fees", "fit_fee_items", "Fee item", "active DESC, kind, name COLLATE NOCASE",
            new FitCol("name", "Fee name", FitKind.Text, true),
            new FitCol("kind", "Fee type", FitKind.Text, true, FeeKinds),
            new FitCol("amount", "Amount", FitKind.Money, true),
            new FitCol("per", "Charged", FitKind.Text, true, FeePer),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("discounts", "fit_discounts", "Discount", "active DESC, name COLLATE NOCASE",
            new FitCol("name", "Discount name", FitKind.Text, true),
            new FitCol("code", "Promo code", FitKind.Text, false, null, true),
            new FitCol("kind", "Discount type", FitKind.Text, true, DiscountKinds),
            new FitCol("value", "Discount", FitKind.Money, true),
            new FitCol("applies_to", "Applies to", FitKind.Text, true, AppliesTo),
            new FitCol("valid_from", "Valid from", FitKind.Date),
            new FitCol("valid_to", "Valid to", FitKind.Date),
            new FitCol("max_uses", "Maximum uses", FitKind.Int),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("payment-modes", "fit_payment_modes", "Payment mode", "id",
            new FitCol("name", "Payment mode", FitKind.Text, true),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("expense-categories", "fit_expense_categories", "Expense category", "active DESC, grp, name COLLATE NOCASE",
            new FitCol("name", "Category", FitKind.Text, true),
            new FitCol("grp", "Group", FitKind.Text, true, ExpenseGroups),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("exercises", "fit_exercises", "Exercise", "active DESC, muscle_group, name COLLATE NOCASE",
            new FitCol("name", "Exercise", FitKind.Text, true),
            new FitCol("muscle_group", "Muscle group", FitKind.Text, true, MuscleGroups),
            new FitCol("equipment", "Equipment", FitKind.Text, false, Equipment),
            new FitCol("instructions", "How to do it", FitKind.Text),
            new FitCol("video_url", "Video link", FitKind.Text),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("products", "fit_products", "Product", "active DESC, category, name COLLATE NOCASE",
            new FitCol("name", "Product", FitKind.Text, true),
            new FitCol("category", "Category", FitKind.Text, true, ProductCategories),
            new FitCol("barcode", "Barcode / code", FitKind.Text),
            new FitCol("unit", "Unit", FitKind.Text, true, Units),
            new FitCol("price", "Selling price", FitKind.Money, true),
            new FitCol("reorder_level", "Low-stock level", FitKind.Money),
            new FitCol("track_stock", "Track stock", FitKind.Bool),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("suppliers", "fit_suppliers", "Supplier", "active DESC, name COLLATE NOCASE",
            new FitCol("name", "Supplier", FitKind.Text, true),
            new FitCol("contact", "Contact person", FitKind.Text),
            new FitCol("phone", "Phone", FitKind.Text),
            new FitCol("email", "Email", FitKind.Text),
            new FitCol("address", "Address", FitKind.Text),
            new FitCol("pan", "PAN / VAT no.", FitKind.Text),
            new FitCol("notes", "Notes", FitKind.Text),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("equipment", "fit_equipment", "Equipment", "status = 'Disposed', category, name COLLATE NOCASE",
            new FitCol("name", "Equipment", FitKind.Text, true),
            new FitCol("category", "Category", FitKind.Text, true, EquipmentCategories),
            new FitCol("brand", "Brand / model", FitKind.Text),
            new FitCol("serial", "Serial no.", FitKind.Text),
            new FitCol("location", "Location", FitKind.Text),
            new FitCol("purchase_date", "Bought on", FitKind.Date),
            new FitCol("cost", "Cost", FitKind.Money),
            new FitCol("warranty_until", "Warranty until", FitKind.Date),
            new FitCol("status", "Status", FitKind.Text, true, EquipmentStatuses),
            new FitCol("service_every_days", "Service every (days)", FitKind.Int),
            new FitCol("notes", "Notes", FitKind.Text)),

        new FitMaster("lead-sources", "fit_lead_sources", "Lead source", "id",
            new FitCol("name", "Lead source", FitKind.Text, true),
            new FitCol("active", "Active", FitKind.Bool)),

        new FitMaster("measurements", "fit_measure_params", "Measurement", "sort_order, id",
            new FitCol("name", "Measurement", FitKind.Text, true),
            new FitCol("unit", "Unit", FitKind.Text),
            new FitCol("sort_order", "Order", FitKind.Int),
            new FitCol("active", "Active", FitKind.Bool))
    }.ToDictionary(m => m.Key);

    /// <summary>
    /// Resolves a route key to its catalogue entry, and an unknown key becomes a 404 validation
    /// error rather than a KeyNotFoundException. Every SQL statement below takes table, order and
    /// column names only from the returned entry, so request text reaches SQL only as parameter
    /// values.
    /// </summary>
    public static FitMaster Get(string key)
    {
        if (!All.TryGetValue(key, out var m))
            throw new FitValidationException("Unknown master list.", 404);
        return m;
    }

    /// <summary>
    /// Turns a snake_case column into its camelCase JSON key, e.g. commission_new_pct splits into
    /// commission, new and pct and gives commissionNewPct, while a name with no underscore comes
    /// back unchanged. Each segment after the first must be non-empty, since its first character is
    /// read.
    /// </summary>
    public static string Camel(string snake)
    {
        var p = snake.Split('_');
        return p[0] + string.Concat(p.Skip(1).Select(x => char.ToUpperInvariant(x[0]) + x[1..]));
    }

    // ===== CRUD =====
    public static List<Dictionary<string, object?>> List(string key)
    {
        var m = Get(key);
        using var c = Db.Open();
        // SELECT * returns every stored column, id included. Each Dapper row is cast to a
        // dictionary and passed through ToJson.
        var rows = c.Query($"SELECT * FROM {m.Table} ORDER BY {m.OrderBy}")
            .Select(r => ToJson(m, (IDictionary<string, object?>)r)).ToList();

        // packages carry their fitness types too
        if (m.Key == "packages")
        {
            // One query fetches all package-type links. The lookup yields an empty sequence for a
            // package with no links, so every package row gets a typeIds list, possibly empty.
            // SQLite integers arrive as long, which the id cast relies on.
            var links = c.Query<(long PackageId, long TypeId)>("SELECT package_id, type_id FROM fit_package_types")
                .ToLookup(l => l.PackageId, l => l.TypeId);
            foreach (var row in rows)
                row["typeIds"] = links[(long)row["id"]!].ToList();
        }
        return rows;
    }

    // values from a row reach JSON unchanged except booleans (stored 0/1)
    private static Dictionary<string, object?> ToJson(FitMaster m, IDictionary<string, object?> row)
    {
        // Every column is copied under its camelCase key, and then only the catalogue's Bool
        // columns are overwritten, so a stored 1 becomes true and a 0 or a null becomes false.
        var json = row.ToDictionary(kv => Camel(kv.Key), kv => kv.Value);
        foreach (var col in m.Cols.Where(c => c.Kind == FitKind.Bool))
            json[Camel(col.Column)] = Convert.ToInt64(row[col.Column] ?? 0L) != 0L;
        return json;
    }

    public static int Count(string key, bool activeOnly = true)
    {
        var m = Get(key);
        using var c = Db.Open();
        // activeOnly applies only to tables with an active column. The equipment table has none and
        // uses status instead, so all its rows are counted.
        var filter = activeOnly && m.Cols.Any(x => x.Column == "active");
        // With the filter on, only rows with active = 1 are counted, e.g. Count("equipment")
        // counts every row, while Count("trainers", false) also includes inactive trainers.
        return c.ExecuteScalar<int>($"SELECT COUNT(*) FROM {m.Table}" + (filter ? " WHERE active = 1" : ""));
    }

    /// <summary>Insert (id = 0) or update one row from the form body.</summary>
    public static Dictionary<string, object?> Save(string key, long id, JsonElement body)
    {
        var m = Get(key);
        // Only a JSON object can be read by property, so an array, string or null body is refused
        // before any column is touched.
        if (body.ValueKind != JsonValueKind.Object)
            throw new FitValidationException("Expected a JSON object.", 400);

        var p = new DynamicParameters();
        var vals = new Dictionary<string, object?>();
        // Every catalogue column is read whether or not the body has it. A missing property
        // becomes a default JsonElement of kind Undefined, which Read treats as empty, so an
        // update rewrites every column and an omitted field becomes null, 0 or its default flag
        // instead of keeping the stored value.
        foreach (var col in m.Cols)
        {
            var v = body.TryGetProperty(Camel(col.Column), out var e) ? e : default;
            var value = Read(col, v);
            // vals keeps the converted values by column name for Check and the log line, and p
            // carries the same values as SQL parameters named after the columns.
            vals[col.Column] = value;
            p.Add(col.Column, value);
        }
        // __id lets Check's uniqueness queries skip the row being edited. It is removed
        // afterwards, leaving only catalogue columns in vals.
        vals["__id"] = id;
        Check(m, vals);            // per-entity rules (needs the other columns too)
        vals.Remove("__id");

        List<long>? typeIds = null;
        if (m.Key == "packages")
        {
            // Only numeric entries are kept and duplicates are dropped, so [3, 3, "x", 5] becomes
            // [3, 5]. A missing or non-array typeIds gives an empty list, which is refused next.
            typeIds = body.TryGetProperty("typeIds", out var tIds) && tIds.ValueKind == JsonValueKind.Array
                ? tIds.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt64()).Distinct().ToList()
                : [];
            if (typeIds.Count == 0)
                throw new FitValidationException("Tick at least one fitness type for the package.", 400);
        }

        using var c = Db.Open();
        // The row write and the package-type relinking share one transaction. An exception before
        // Commit leaves it uncommitted, and it is rolled back when disposed.
        using var tx = c.BeginTransaction();
        // Column names and @placeholders are built from the same list, so the INSERT columns and
        // values line up one to one.
        var cols = m.Cols.Select(x => x.Column).ToList();
        // An id of 0 means a new row. RETURNING id hands back the generated key, so the link rows
        // and the final lookup use the real id.
        if (id == 0)
            id = c.ExecuteScalar<long>(
                $"INSERT INTO {m.Table}({string.Join(",", cols)}) VALUES ({string.Join(",", cols.Select(x => "@" + x))}) RETURNING id",
                p, tx);
        else
        {
            p.Add("id", id);
            // Zero affected rows means no row has that id. Throwing here skips Commit, so nothing
            // is written.
            if (c.Execute($"UPDATE {m.Table} SET {string.Join(",", cols.Select(x => x + "=@" + x))} WHERE id=@id", p, tx) == 0)
                throw new FitValidationException(m.Title + " not found.", 404);
        }
        if (typeIds is not null)
        {
            // Links are replaced wholesale: the old ones are deleted, then each ticked type is
            // inserted through a SELECT from fit_types, so an id with no matching fitness type
            // inserts nothing instead of failing.
            c.Execute("DELETE FROM fit_package_types WHERE package_id=@id", new { id }, tx);
            foreach (var t in typeIds)
                c.Execute("INSERT INTO fit_package_types(package_id, type_id) SELECT @id, id FROM fit_types WHERE id=@t",
                    new { id, t }, tx);
        }
        tx.Commit();
        // Every catalogue has a name column, so this lookup always finds a value to log.
        AppLog.Info($"Fitness {m.Title.ToLowerInvariant()} saved: {vals["name"]}");
        // The saved row is read back through List so the caller gets the same shape as a listing,
        // booleans and typeIds included. This rereads the whole table to pick one row.
        return List(key).First(r => (long)r["id"]! == id);
    }

    /// <summary>Delete one row; products/suppliers/equipment with history are refused
    /// with a hint to mark them inactive / disposed instead.</summary>
    public static void Delete(string key, long id)
    {
        var m = Get(key);
        using var c = Db.Open();
        // The when guards run only for the matching key, so a history count is queried just for
        // products, suppliers or equipment. Every other catalogue goes straight to deletion with
        // no history check.
        string? stop = key switch
        {
            "products" when c.ExecuteScalar<int>(
                "SELECT (SELECT COUNT(*) FROM fit_stock_moves WHERE product_id=@id) + (SELECT COUNT(*) FROM fit_sale_lines WHERE product_id=@id)", new { id }) > 0
                => "This product has stock / sales history — mark it inactive instead.",
            "suppliers" when c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_purchases WHERE supplier_id=@id", new { id }) > 0
                => "This supplier has purchases — mark it inactive instead.",
            "equipment" when c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_equipment_services WHERE equipment_id=@id", new { id }) > 0
                => "This equipment has a service history — set its status to Disposed instead.",
            _ => null
        };
        if (stop is not null)
            throw new FitValidationException(stop, 400);

        // Deleting an id that doesn't exist affects no rows and returns without error.
        c.Execute($"DELETE FROM {m.Table} WHERE id=@id", new { id });
    }

    // ===== value checks =====

    private static object? Read(FitCol col, JsonElement e)
    {
        // Bool columns never fail. Empty input (missing, null or a blank string) gives 1 for
        // active and track_stock and 0 for any other Bool. Otherwise only JSON true gives 1, so
        // false, the number 1 or the string "true" all store 0.
        if (col.Kind == FitKind.Bool)
            return (e.ValueKind == JsonValueKind.Null || e.ValueKind == JsonValueKind.Undefined ||
                    (e.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(e.GetString())))
                ? (col.Column is "active" or "track_stock" ? 1 : 0)
                : (e.ValueKind == JsonValueKind.True ? 1 : 0);

        // Blank strings count as empty, so "  " for a required column fails the same way a missing
        // property does.
        bool empty = e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                  || (e.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(e.GetString()));
        if (empty)
        {
            if (col.Required)
                throw new FitValidationException(col.Label + " is required.", 400);
            // Empty optional values store null, except the three money columns named here, which
            // store 0.0. For example, an empty pt_fee becomes 0, while an empty renewal_price
            // stays null.
            return col.Kind == FitKind.Money && col.Column is "admission_fee" or "pt_fee" or "reorder_level" ? 0.0 : null;
        }

        switch (col.Kind)
        {
            // Ref ids take the same path as Int. The value may be a JSON number or a numeric
            // string, so 4, "4" and 4.0 all give 4, while 2.5 or -1 is refused.
            case FitKind.Int or FitKind.Ref:
                if (!TryNumber(e, out var whole) || whole != Math.Floor(whole) || whole < 0)
                    throw new FitValidationException(col.Label + " must be a whole number.", 400);
                return (long)whole;
            case FitKind.Money:
                if (!TryNumber(e, out var amt) || amt < 0)
                    throw new FitValidationException(col.Label + " must be an amount of 0 or more.", 400);
                // Amounts are kept to two decimals, e.g. 19.999 is stored as 20.0. Negatives are
                // refused just above, so 0 is the lowest amount stored.
                return Math.Round(amt, 2);
            case FitKind.Date:
                // The trimmed text itself is stored once it parses exactly as yyyy-MM-dd, so
                // stored dates compare correctly as strings, which the discount date rule depends
                // on.
                var d = e.ToString().Trim();
                if (!DateOnly.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw new FitValidationException(col.Label + " must be a date (yyyy-mm-dd).", 400);
                return d;
            case FitKind.Time:
                var t = e.ToString().Trim();
                // Times must be 24-hour HH:mm with two-digit hours, so 9:30 is refused and 09:30
                // accepted. The text is stored as given.
                if (!TimeOnly.TryParseExact(t, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw new FitValidationException(col.Label + " must be a time (HH:mm).", 400);
                return t;
            default:
                // Any other JSON kind is turned into text, so a number sent for a text column is
                // stored as its digits.
                var s = e.ToString().Trim();
                if (col.Upper) s = s.ToUpperInvariant();
                // Options match case-insensitively, but the stored value is the option's own
                // spelling, e.g. "off-PEAK" stores "Off-peak". Upper-casing happens first and
                // still matches, because the comparison ignores case.
                if (col.Options is not null)
                    s = col.Options.FirstOrDefault(o => o.Equals(s, StringComparison.OrdinalIgnoreCase))
                        ?? throw new FitValidationException(col.Label + " must be one of: " + string.Join(", ", col.Options) + ".", 400);
                // Free text is cut to its first 500 characters rather than refused.
                return s.Length > 500 ? s[..500] : s;
        }
    }

    /// <summary>
    /// Accepts a JSON number, or a string that parses with invariant culture, so "1.5" works but
    /// "1,5" does not. Any other kind returns false with n left at 0.
    /// </summary>
    private static bool TryNumber(JsonElement e, out double n)
    {
        n = 0;
        return e.ValueKind == JsonValueKind.Number ? e.TryGetDouble(out n)
             : e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out n);
    }

    /// <summary>
    /// Runs after every column has been read, so each rule sees converted values: long for whole
    /// numbers, double for amounts, trimmed strings, and null for empty optional fields. A null
    /// never matches the type patterns, so its rule is skipped.
    /// </summary>
    private static void Check(FitMaster m, Dictionary<string, object?> v)
    {
        switch (m.Key)
        {
            // Times are compared as stored HH:mm strings, and only an identical start and end pair
            // is refused.
            case "batches" when Equals(v["start_time"], v["end_time"]):
                throw new FitValidationException("Start and end time can't be the same.", 400);
            case "packages":
                // Each range check applies only when a value is present. An empty sessions value
                // is null, which means unlimited.
                if (v["duration_value"] is long dn && (dn < 1 || dn > 3650))
                    throw new FitValidationException("Duration must be between 1 and 3650.", 400);
                if (v["sessions"] is long ss && ss < 1)
                    throw new FitValidationException("Sessions must be 1 or more (leave empty for unlimited).", 400);
                if (v["members"] is long mm && (mm < 1 || mm > 20))
                    throw new FitValidationException("Members per package must be between 1 and 20.", 400);
                break;
            case "discounts":
                // Percent discounts are capped at 100, while flat ones have no upper bound. The
                // next rule refuses 0, tightening Read's 0-or-more amount check.
                if (v["kind"] as string == "Percent" && v["value"] is double pct && pct > 100)
                    throw new FitValidationException("A percentage discount can't be more than 100.", 400);
                if (v["value"] is double dv && dv <= 0)
                    throw new FitValidationException("Discount must be more than 0.", 400);
                var from = v["valid_from"] as string; var to = v["valid_to"] as string;
                // Both dates are validated yyyy-MM-dd text, so an ordinal comparison orders them
                // as dates. A missing date leaves the range open on that side.
                if (from is not null && to is not null && string.CompareOrdinal(to, from) < 0)
                    throw new FitValidationException("Valid to must be on or after Valid from.", 400);
                // The code arrives trimmed and possibly upper-cased. char.IsLetterOrDigit also
                // accepts non-ASCII letters and digits.
                if (v["code"] is string code && code.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-'))
                    throw new FitValidationException("Promo code can only have letters, numbers and dashes.", 400);
                break;
            case "trainers":
                // Each commission percentage is checked on its own, and the first one over 100
                // fails.
                foreach (var pctCol in new[] { "commission_new_pct", "commission_renewal_pct", "commission_pt_pct" })
                    if (v[pctCol] is double pv && pv > 100)
                        throw new FitValidationException("A commission percentage can't be more than 100.", 400);
                // A login must already exist in app_users, matched ignoring case, and may be
                // linked to only one trainer. The __id set by Save excludes the trainer being
                // edited, and a new trainer passes 0.
                if (v["username"] is string login)
                    using (var cn = Db.Open())
                    {
                        var exists = cn.ExecuteScalar<string?>("SELECT role FROM app_users WHERE username = @un COLLATE NOCASE", new { un = login });
                        if (exists is null)
                            throw new FitValidationException($"There is no login \"{login}\" (Users & Roles).", 400);
                        var taken = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE username = @un COLLATE NOCASE AND id <> @id",
                            new { un = login, id = v["__id"] ?? 0L });
                        if (taken > 0)
                            throw new FitValidationException($"Login \"{login}\" is already linked to another trainer.", 400);
                    }
                break;
            case "exercises":
                // Only absolute http or https URIs pass, so a bare host name without a scheme is
                // refused.
                if (v["video_url"] is string link && !(Uri.TryCreate(link, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https")))
                    throw new FitValidationException("Video link must start with http:// or https://.", 400);
                break;
            // Only a non-empty barcode is checked, so any number of products may leave it empty.
            // The __id excludes the product being edited.
            case "products" when v["barcode"] is string bc:
                using (var cn = Db.Open())
                {
                    var taken = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_products WHERE barcode = @bc AND id <> @id",
                        new { bc, id = v["__id"] ?? 0L });
                    if (taken > 0)
                        throw new FitValidationException($"Barcode {bc} is already used by another product.", 400);
                }
                break;
            // An empty value means no service schedule and skips the range check.
            case "equipment" when v["service_every_days"] is long se && (se < 1 || se > 1000):
                throw new FitValidationException("Service every must be 1 – 1000 days (empty = no schedule).", 400);
            // A colour must be # followed by exactly six hex digits, so the three-digit shorthand
            // #fff is refused.
            case "types" when v["color"] is string hex && !Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$"):
                throw new FitValidationException("Colour must look like #2563eb.", 400);
        }

        // After the per-catalogue rules, a catalogue with a trainer_id column (types and batches)
        // has the given trainer checked to exist. An empty trainer_id is null and skips the check.
        if (val(m, "trainer_id") is long tid)
        {
            using var cn = Db.Open();
            if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@tid", new { tid }) == 0)
                throw new FitValidationException("That trainer no longer exists.", 400);
        }

        // Looks a column up without throwing when the catalogue lacks it. The FitMaster argument
        // is not used.
        object? val(FitMaster _, string col) => v.TryGetValue(col, out var x) ? x : null;
    }
}
