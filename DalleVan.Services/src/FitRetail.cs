/*
 * Plain data shapes for retail products, stock movements, sales, purchases with supplier payments,
 * and gym equipment with its service records, filled by Dapper from query columns. Only two
 * members compute anything: Low on products and Due on purchases. Everything else is a stored or
 * queried value, with dates held as text.
 */
namespace DalleVan.Services;

using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Core;
using Dapper;
using Data;

/// <summary>Retail sales and inventory — shop goods (supplements, apparel, water,
/// vapours), gym equipment and its servicing.</summary>
public sealed class FitProduct
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>
    /// New products start in category Other, counted in pcs, stock-tracked and active, until a
    /// caller or a query row sets otherwise.
    /// </summary>
    public string Category { get; set; } = "Other";
    public string Unit { get; set; } = "pcs";
    public double Price { get; set; }
    public double Cost { get; set; }
    /// <summary>
    /// Stock, price and cost are doubles, so fractional quantities can be held for units other than
    /// pcs.
    /// </summary>
    public double Stock { get; set; }
    public double ReorderLevel { get; set; }
    public bool TrackStock { get; set; } = true;
    public bool Active { get; set; } = true;
    /// <summary>
    /// Untracked products never report low; tracked ones are low at or below the reorder level, so
    /// Stock 5 with ReorderLevel 5 is low and Stock 6 is not.
    /// </summary>
    public bool Low => TrackStock && Stock <= ReorderLevel;
}

public sealed class FitStockMove
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string Date { get; set; } = "";
    /// <summary>Opening | Bought | Sold | Returned | Damaged | Adjust</summary>
    public string Kind { get; set; } = "";
    public double Qty { get; set; }
    public string? RefNo { get; set; }
    public double? UnitCost { get; set; }
    public double Balance { get; set; }
    public string? Note { get; set; }
    public string? ByUser { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>One line of a retail sale as a client sends it: the product and quantity.</summary>
public sealed record FitSaleLineBody(long ProductId, double Qty);

/// <summary>
/// A stored sale line keeps its own Name, Price and Cost, and ProductId is nullable, so a line can
/// exist without a linked product.
/// </summary>
public sealed class FitSaleLine
{
    public long Id { get; set; }
    public long SaleId { get; set; }
    public long? ProductId { get; set; }
    public string Name { get; set; } = "";
    public double Qty { get; set; }
    public double Price { get; set; }
    public double Cost { get; set; }
    public double Amount { get; set; }
}

/// <summary>
/// New sales default to Cash and Valid. When a query returns no matching column, Dapper leaves a
/// property at its default, so MemberName, MemberNo and InvoiceNo stay null and Items stays 0.
/// </summary>
public sealed class FitSale
{
    public long Id { get; set; }
    public string SaleNo { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public long? MemberId { get; set; }
    public string? Customer { get; set; }
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double Total { get; set; }
    public string Mode { get; set; } = "Cash";
    public string? Reference { get; set; }
    public string Status { get; set; } = "Valid";
    public long? InvoiceId { get; set; }
    public string? VoidReason { get; set; }
    public string? VoidBy { get; set; }
    public string? CreatedBy { get; set; }
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? InvoiceNo { get; set; }
    public int Items { get; set; }
    /// <summary>
    /// Lines starts as an empty list, so a sale whose lines were never assigned enumerates as empty
    /// rather than null.
    /// </summary>
    public List<FitSaleLine> Lines { get; set; } = new();
}

public sealed class FitPurchaseLine
{
    public long Id { get; set; }
    public long PurchaseId { get; set; }
    public long? ProductId { get; set; }
    public string Name { get; set; } = "";
    public double Qty { get; set; }
    public double Cost { get; set; }
    public double Amount { get; set; }
}

public sealed class FitSupplierPayment
{
    public long Id { get; set; }
    public long PurchaseId { get; set; }
    public string Date { get; set; } = "";
    public double Amount { get; set; }
    public string Mode { get; set; } = "";
    public string? Reference { get; set; }
    public string? PaidBy { get; set; }
}

public sealed class FitPurchase
{
    public long Id { get; set; }
    public string PurchaseNo { get; set; } = "";
    public string Date { get; set; } = "";
    public long? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? BillNo { get; set; }
    public double Total { get; set; }
    public double Paid { get; set; }
    /// <summary>
    /// A void purchase owes nothing; otherwise Due is Total minus Paid rounded to 2 places, so a
    /// total of 500 with 320 paid gives 180, and a payment above the total gives a negative value.
    /// </summary>
    public double Due => Status == "Void" ? 0 : Math.Round(Total - Paid, 2);
    public string Status { get; set; } = "Valid";
    public string? VoidReason { get; set; }
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// Lines and Payments start empty, and Due is computed from Paid alone, not summed from
    /// Payments here.
    /// </summary>
    public List<FitPurchaseLine> Lines { get; set; } = new();
    public List<FitSupplierPayment> Payments { get; set; } = new();
}

public sealed class FitEquipment
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Brand { get; set; }
    public string Category { get; set; } = "Other";
    public string? Serial { get; set; }
    public string? Location { get; set; }
    public string? PurchaseDate { get; set; }
    public double? Cost { get; set; }
    public string? WarrantyUntil { get; set; }
    /// <summary>Planned days between services; null = no maintenance schedule.</summary>
    public int? ServiceEveryDays { get; set; }
    /// <summary>
    /// Equipment starts in category Other with status Working.
    /// </summary>
    public string Status { get; set; } = "Working";
    public string? Notes { get; set; }
    public string? CreatedAt { get; set; }
    /// <summary>
    /// LastService, NextService, ServiceState, Services and MaintenanceCost are plain settable
    /// values; nothing in this class derives them, including ServiceState's ok, soon, overdue or
    /// none.
    /// </summary>
    public string? LastService { get; set; }
    public string? NextService { get; set; }
    /// <summary>ok | soon | overdue | none — from the next service date.</summary>
    public string? ServiceState { get; set; }
    public int Services { get; set; }
    public double MaintenanceCost { get; set; }
}

public sealed class FitEquipmentService
{
    public long Id { get; set; }
    public long EquipmentId { get; set; }
    public string Date { get; set; } = "";
    /// <summary>
    /// A service record defaults to kind Service and a cost of 0; Mode, Vendor and EquipmentName
    /// may be null.
    /// </summary>
    public string Kind { get; set; } = "Service";
    public double Cost { get; set; }
    public string? Mode { get; set; }
    public string? Vendor { get; set; }
    public string? Notes { get; set; }
    public string? ByUser { get; set; }
    public string? EquipmentName { get; set; }
}
