namespace Zenvitor.Erp.Application.Operations;

// Second copies of types defined elsewhere in this namespace, moved here from the file named above
// each one. They are kept out of the build (see the project file); the copy that is built is the one
// its callers fit.

// From OperationsModels.cs.
public enum MasterKind { Articles, Entities, Customers, Suppliers, Warehouses }

// From AssetOperationParts.cs.
public enum AssetKind { Vehicle, Generator, Equipment }

// From ExpenseApplicationService.cs.
public sealed record ExpenseKey(string FiscalYear, string SeriesCode, long Number);

// From ExpenseApplicationService.cs.
public sealed record ExpenseDraft(
    string Kind,
    int DocumentTypeId,
    DateOnly AccountingDate,
    DateOnly DocumentDate,
    string SupplierName,
    string? Description,
    int LineCount,
    decimal? NetAmount = null,
    decimal? TaxAmount = null,
    decimal? TotalAmount = null,
    decimal? WithholdingAmount = null);

// From HrRecords.cs.
public sealed record HrContractType(
    long Id,
    string Code,
    string Name,
    int NoticeDays,
    int FixedTermMaximumDays,
    int ProbationMaximumDays,
    bool Active = true
) : HrRecord;

// From HrRecords.cs.
public sealed record HrHoliday(
    long Id,
    DateOnly HolidayDate,
    string Name,
    HrHolidayKind Kind,
    bool Active = true
) : HrRecord;

// From HrRecords.cs.
public sealed record HrBracket(
    decimal From,
    decimal To,
    decimal Rate,
    decimal Deduction
);

// From HrRecords.cs.
public enum HrFiscalPolicyImportStatus
{
    New,
    Changed,
    Unchanged
}
