namespace DalleVan.Domain.Enums;

/// <summary>The kinds of a fee item (fit_fee_items.kind), as FitMasters.FeeKinds lists them.</summary>
public enum FitFeeKind { Admission, Trainer, Locker, Other }
