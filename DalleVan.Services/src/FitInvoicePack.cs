/*
 * Immutable positional records that carry plain request values; nullable MemberId and SupplierId
 * let those ids be left out, and dates stay unparsed strings.
 */
using System.Collections.Generic;

namespace DalleVan.Services;

/// <summary>
/// Record equality compares Lines by reference, so two bodies with identical but separate line
/// lists are unequal.
/// </summary>
public sealed record FitSaleBody(long? MemberId, string Customer, string Mode, string Reference,
                                 double Discount, List<FitSaleLineBody> Lines);

public sealed record FitPurchaseLineBody(long ProductId, double Qty, double Cost);

/// <summary>
/// Nothing here ties PaidNow to the total of Lines.
/// </summary>
public sealed record FitPurchaseBody(long? SupplierId, string Date, string BillNo, string Notes,
                                     List<FitPurchaseLineBody> Lines, double PaidNow,
                                     string Mode, string Reference);

public sealed record FitSupplierPayBody(double Amount, string Date, string Mode, string Reference);

public sealed record FitAdjustBody(string Kind, double Qty, string Note);

public sealed record FitServiceBody(string Date, string Kind, double Cost, string Mode,
                                    string Vendor, string Notes, string Status);
