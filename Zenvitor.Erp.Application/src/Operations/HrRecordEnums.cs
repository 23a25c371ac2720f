namespace Zenvitor.Erp.Application.Operations;

// Kinds that the records in HrRecords.cs hold. Nothing in the code sets or reads any of their
// values yet, so no members are declared.
public enum HrAllowanceMode { }
public enum HrPaymentFrequency { }
public enum HrAmountKind { }
public enum HrPenaltyCalculationBasis { }
public enum HrShiftKind { }
public enum HrClockEventType { }
