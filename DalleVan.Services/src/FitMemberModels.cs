/*
 * Row and request types for gym members, their package memberships, packages, batches and
 * discounts, plus the fee quote and assignment-form records; almost every member is a settable
 * property holding raw column values. Dates are kept as ISO strings, and FitMembership parses them
 * into DateOnly only when Start or End is read. FitDiscountRow carries the one piece of real
 * logic, Problem, which checks a discount against a membership kind and a day and returns the
 * first reason it can't be used, or null.
 */
#pragma warning disable CS1591 // helpers and result types read straight from rows
using Dapper;
using DalleVan.Core;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

// Gym membership: who trains, on what package, paid how, until when. These are the row
// and request types for members, memberships, packages, batches, discounts and fee quotes.

/// <summary>A member — the person the studio records.</summary>
public sealed class FitMember
{
    public long Id { get; set; }
    public string MemberNo { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Gender { get; set; }
    public string? Dob { get; set; }                 // ISO
    public string? Phone { get; set; }
    public string? AltPhone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Occupation { get; set; }
    public string? BloodGroup { get; set; }
    public string? EmergencyName { get; set; }
    public string? EmergencyPhone { get; set; }
    public string? EmergencyRelation { get; set; }
    public string? IdType { get; set; }
    public string? IdNumber { get; set; }
    public string? MedicalConditions { get; set; }
    public string? Medications { get; set; }
    public string? HealthNotes { get; set; }
    public bool HealthDeclared { get; set; }
    public string? Goals { get; set; }
    public string? GoalNotes { get; set; }
    public bool WaiverSigned { get; set; }
    public string? WaiverDate { get; set; }          // ISO
    public long? LeadSourceId { get; set; }
    public long? ReferredBy { get; set; }
    public string JoinDate { get; set; } = "";       // ISO
    public bool Active { get; set; } = true;
    public string? Notes { get; set; }
    public string? CreatedAt { get; set; }
    public long? DevicePin { get; set; }
}

/// <summary>One stint a member had on a package — history, not just the current one.</summary>
public sealed class FitMembership
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public long? PackageId { get; set; }
    public string PackageName { get; set; } = "";
    /// <summary>
    /// Problem on FitDiscountRow compares against exactly "New" and "Renewal", so any other value
    /// here fails both the new-joining and the renewal-only discount checks.
    /// </summary>
    public string Kind { get; set; } = "New";        // New · Renewal
    public string StartDate { get; set; } = "";      // ISO
    public string EndDate { get; set; } = "";        // ISO
    public int? Sessions { get; set; }
    public int SessionsUsed { get; set; }
    public long? TrainerId { get; set; }
    public long? BatchId { get; set; }
    public double Fee { get; set; }
    public double AdmissionFee { get; set; }
    public long? DiscountId { get; set; }
    public string? DiscountName { get; set; }
    public double DiscountAmount { get; set; }
    public double NetAmount { get; set; }
    public string Status { get; set; } = "Active";
    public string? Notes { get; set; }
    public string CreatedBy { get; set; } = "";
    public string? CreatedAt { get; set; }
    public long? PreviousId { get; set; }
    public string? EndedReason { get; set; }

    /// <summary>
    /// Both properties parse on every read, so StartDate and EndDate must hold a parseable date
    /// first; the default empty string makes DateOnly.Parse throw.
    /// </summary>
    public DateOnly Start => DateOnly.Parse(StartDate);
    public DateOnly End => DateOnly.Parse(EndDate);
    /// <summary>Cancelled memberships don't count.</summary>
    public bool Counts => Status != "Cancelled";
}

public sealed class FitPackageRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int DurationValue { get; set; }
    public string DurationUnit { get; set; } = "Month";
    public int? Sessions { get; set; }
    public double Price { get; set; }
    public double? RenewalPrice { get; set; }
    public double AdmissionFee { get; set; }
    public string Timing { get; set; } = "Any time";
    public bool Active { get; set; }
}

public sealed class FitBatchRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public string Timing { get; set; } = "";
    public int? Capacity { get; set; }
    public long? TrainerId { get; set; }
    public bool Active { get; set; }
}

public sealed class FitDiscountRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public string Kind { get; set; } = "Percent";
    public double Value { get; set; }
    public string AppliesTo { get; set; } = "All";        // All · New joining · Renewal
    public string? ValidFrom { get; set; }
    public string? ValidTo { get; set; }
    public int? MaxUses { get; set; }
    public int Used { get; set; }
    public bool Active { get; set; }

    /// <summary>
    /// Percent discounts show the value with up to two decimals, e.g. Value 12.5 gives "Name
    /// (12.5%)"; any other Kind is shown as a rupee amount.
    /// </summary>
    public string Label => Kind == "Percent" ? $"{Name} ({Value:0.##}%)" : $"{Name} (Rs. {Fmt.Amount(Value, false)})";

    /// <summary>The reason this discount can't be applied, or null when it can.</summary>
    public string? Problem(string membershipKind, DateOnly today)
    {
        // Zero-padded yyyy-MM-dd strings sort in the same order as the dates they hold, so the
        // ordinal comparisons below give date order without parsing, provided ValidFrom and
        // ValidTo use the same format.
        var iso = today.ToString("yyyy-MM-dd");
        // Checks run in a fixed order and the first failure is returned, so a discount that is
        // both inactive and expired reports only that it is inactive.
        if (!Active) return $"Discount \"{Name}\" is inactive.";
        // A null bound leaves that side open, and both ends are inclusive because an equal string
        // compares as zero and passes.
        if (ValidFrom != null && string.CompareOrdinal(iso, ValidFrom) < 0)
            return $"Discount \"{Name}\" starts on {Fmt.Date(DateOnly.Parse(ValidFrom))}.";
        if (ValidTo != null && string.CompareOrdinal(iso, ValidTo) > 0)
            return $"Discount \"{Name}\" ended on {Fmt.Date(DateOnly.Parse(ValidTo))}.";
        // A null MaxUses means unlimited; with MaxUses 5, a discount already used 5 times is
        // refused, and MaxUses 0 refuses every use.
        if (MaxUses is { } max && Used >= max) return $"Discount \"{Name}\" has been used {Used} of {max} times.";
        // AppliesTo "All", or any value other than the two tested here, passes for every
        // membership kind.
        if (AppliesTo == "New joining" && membershipKind != "New")
            return $"Discount \"{Name}\" is for new joining only.";
        if (AppliesTo == "Renewal" && membershipKind != "Renewal")
            return $"Discount \"{Name}\" is for renewals only.";
        // Null means every check passed and the discount can be applied.
        return null;
    }
}

/// <summary>
/// What a membership will cost and when it ends.
/// </summary>
public sealed record FitQuote(
    string Kind,
    string StartDate,
    string EndDate,
    int Days,
    int? Sessions,
    string PackageName,
    double Fee,
    double AdmissionFee,
    long? DiscountId,
    string? DiscountName,
    double DiscountAmount,
    double NetAmount,
    List<string> Notes);

/// <summary>The Assign Membership form, gathered.</summary>
public sealed record FitAssignRequest(
    long MemberId,
    long PackageId,
    string StartDate,
    long? TrainerId,
    long? BatchId,
    long? DiscountId,
    string PromoCode,
    double ExtraDiscount,
    string Notes);

#pragma warning restore CS1591
