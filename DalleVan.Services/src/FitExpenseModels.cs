namespace DalleVan.Services {
    /// <summary>
    /// Mutable expense row whose defaults make a new instance a valid, manual, cash entry with
    /// empty voucher number and date rather than nulls.
    /// </summary>
    public sealed class FitExpense {
        public long Id { get; set; }
        public string VoucherNo { get; set; } = "";
        public string Date { get; set; } = "";
        public long? CategoryId { get; set; }
        public double Amount { get; set; }
        public string Mode { get; set; } = "Cash";
        public string? PaidTo { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public string Source { get; set; } = "Manual";
        public long? SourceId { get; set; }
        public string Status { get; set; } = "Valid";
        public string? VoidReason { get; set; }
        public string? VoidBy { get; set; }
        public string? CreatedBy { get; set; }
        public string? CreatedAt { get; set; }
        public string? CategoryName { get; set; }
        public string? CategoryGroup { get; set; }
        public bool HasDoc { get; set; }
        public FitExpense() { }
    }

    /// <summary>
    /// Input shape holding only the caller-supplied expense fields; it has no Id, status, source or
    /// audit fields, and PaidTo, Reference and Description are non-nullable here.
    /// </summary>
    public sealed record FitExpenseBody(string Date, long? CategoryId, double Amount, string Mode, string PaidTo, string Reference, string Description);

    /// <summary>
    /// Stores its figures as given, with nothing enforcing how Income, Expenses, Profit and Margin
    /// relate; Margin may be null.
    /// </summary>
    public sealed record PnlMonth(string Label, string From, string To, double Income, double Expenses, double Profit, double? Margin);

    public sealed record PnlGroup(string Name, string Group, double Amount, double Share);
}
