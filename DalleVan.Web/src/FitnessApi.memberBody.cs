/*
 * Defines immutable positional record shapes for member data and fee configuration, nested in a
 * static partial class. In MemberBody, Name is the only non-nullable text field. Active defaults
 * to true and ReferredBy to null, so a constructor call may leave out those last two.
 */
namespace DalleVan.Web;

using System.Collections.Generic;

public static partial class FitnessApi
{
    // ====== DTOs ======
    public sealed partial record MemberBody(
        string? MemberNo,
        string Name,
        string? Gender,
        string? Dob,
        string? Phone,
        string? AltPhone,
        string? Email,
        string? Address,
        string? Occupation,
        string? BloodGroup,
        string? EmergencyName,
        string? EmergencyPhone,
        string? EmergencyRelation,
        string? IdType,
        string? IdNumber,
        List<string>? MedicalConditions,
        string? Medications,
        string? HealthNotes,
        bool HealthDeclared,
        List<string>? Goals,
        string? GoalNotes,
        bool WaiverSigned,
        string? WaiverDate,
        string? JoinDate,
        long? LeadSourceId,
        string? Notes,
        bool Active = true,
        long? ReferredBy = null);

    public sealed partial record ActivateBody;

    /// <summary>
    /// The trailing parameters have defaults. Leaving them out gives a 30-day freeze cap,
    /// CancelFeeType "None", and zero cancel and transfer fees. The nine leading settings must
    /// always be supplied.
    /// </summary>
    public sealed record FeeSettings(
        bool InstallmentsAllowed,
        int MaxInstallments,
        string LateFineType,
        double LateFineAmount,
        int FineAfterDays,
        int ExpiryGraceDays,
        int ReminderDays1,
        int ReminderDays2,
        int ReminderDays3,
        int MaxFreezeDays = 30,
        string CancelFeeType = "None",
        double CancelFeeAmount = 0,
        double TransferFee = 0);
}
