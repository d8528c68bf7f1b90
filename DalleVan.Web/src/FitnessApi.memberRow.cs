/*
 * Declares record shapes for member rows and small request bodies; a row's Status string alone
 * decides whether check-in is allowed.
 */
namespace DalleVan.Web;

public static partial class FitnessApi
{
    public sealed partial record MemberBody;

    public sealed record MemberRow(long Id, string MemberNo, string Name, string Gender,
        string Phone, string Email, string JoinDate, bool Active, bool HasPhoto,
        string Status, long? MembershipId, string PackageName, string StartDate,
        string EndDate, int? DaysLeft, int? SessionsLeft, string Trainer, string Batch,
        int Packages, double Due, double Credit)
    {
        /// <summary>
        /// The match is exact and case-sensitive, so any other Status, such as "active" or null,
        /// yields false.
        /// </summary>
        public bool CanCheckIn => Status is "Active" or "Grace";
    }

    public sealed record ReasonBody(string Reason);

    public sealed record ResultBody(string Result);

    public sealed record ConvertBody(long? MemberId, MemberBody Member);
}
