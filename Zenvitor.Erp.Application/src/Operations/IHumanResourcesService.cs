/*
 * Declares the asynchronous contract for HR work: generic record listing and saving, fiscal policy
 * import and copy, contract renewal, attendance, vacations, seller commissions, legacy lookup and
 * migration, and payroll preview, closing, voiding and payment. Every member takes a cancellation
 * token that defaults to none. Payroll preview, period lookup and close come in two overloads, one
 * keyed by month and one by HrRun. The last five members have default bodies, so implementers may
 * leave them out.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IHumanResourcesService
{
    Task<HrAccess> GetAccessAsync(CancellationToken token = default);
    /// <summary>
    /// All three filters are optional and default to null, and T chooses which HrRecord subtype is
    /// listed.
    /// </summary>
    Task<IReadOnlyList<T>> ListAsync<T>(long? employeeId = null, DateOnly? from = null, DateOnly? through = null, CancellationToken token = default) where T : HrRecord;
    Task<long> SaveAsync<T>(T record, CancellationToken token = default) where T : HrRecord;
    Task<IReadOnlyList<HrFiscalPolicyImportEntry>> ImportFiscalPoliciesAsync(IReadOnlyList<HrFiscalPolicy> policies, bool apply, CancellationToken token = default);
    /// <summary>
    /// The result type matches the confirmed parameter, so entries from one call can be passed back
    /// in a later call.
    /// </summary>
    Task<IReadOnlyList<HrFiscalPolicyImportEntry>> CopyFiscalPoliciesAsync(int year, IReadOnlyList<HrFiscalPolicyImportEntry>? confirmed = null, CancellationToken token = default);
    Task RenewAsync(HrContract previous, HrContract renewal, CancellationToken token = default);
    Task ImportAttendanceAsync(IReadOnlyList<HrAttendance> attendance, CancellationToken token = default);
    Task<IReadOnlyList<HrVacationMapRow>> GetVacationMapAsync(DateOnly from, DateOnly through, CancellationToken token = default);
    Task<IReadOnlyList<EntityCatalogOption>> FindSellersAsync(string search, CancellationToken token = default);
    Task<IReadOnlyList<HrCommission>> GetSellerCommissionsAsync(int sellerId, DateOnly month, CancellationToken token = default);
    /// <summary>
    /// Legacy lookups take int employee ids, while the payment members take long ones, so the two
    /// kinds of id are not interchangeable by type.
    /// </summary>
    Task<IReadOnlyList<HrLegacyEmployee>> FindLegacyEmployeesAsync(string search, CancellationToken token = default);
    Task<IReadOnlyList<HrLegacyPayroll>> GetLegacyPayrollAsync(int employeeId, CancellationToken token = default);
    Task<IReadOnlyList<HrLegacyContract>> GetLegacyContractsAsync(int employeeId, CancellationToken token = default);
    /// <summary>
    /// Month-keyed payroll members; void and payment instead work on an existing period id.
    /// </summary>
    Task<HrPayrollDraft> PreviewAsync(DateOnly month, CancellationToken token = default);
    Task<HrPayrollPeriod?> GetPeriodAsync(DateOnly month, CancellationToken token = default);
    Task CloseAsync(DateOnly month, string fingerprint, CancellationToken token = default);
    Task VoidAsync(long periodId, string reason, CancellationToken token = default);
    Task SetPaymentAsync(long periodId, long employeeId, DateOnly date, string reference, bool reverse, CancellationToken token = default);

    Task<HrPayrollDraft> PreviewAsync(HrRun run, CancellationToken token = default);
    Task<HrPayrollPeriod?> GetPeriodAsync(HrRun run, CancellationToken token = default);
    Task CloseAsync(HrRun run, string fingerprint, CancellationToken token = default);

    Task<IReadOnlyList<HrBankAccount>> GetBankAccountsAsync(string currency, CancellationToken token = default);
    /// <summary>
    /// Takes the same arguments as SetPaymentAsync, plus a nullable account id.
    /// </summary>
    Task SetBankPaymentAsync(long periodId, long employeeId, DateOnly date, string reference, int? accountId, bool reverse, CancellationToken token = default);
    Task<HrLegacyMigrationResult> MigrateLegacyAsync(bool apply, CancellationToken token = default);

    /// <summary>
    /// The result is nullable, unlike PreviewAsync, so callers must handle a run that yields no
    /// reconciliation.
    /// </summary>
    Task<HrReconciliation?> ReconcileAsync(HrRun run, CancellationToken token = default);
    /// <summary>
    /// The default bodies return an already faulted task instead of throwing, so the HrException
    /// surfaces only when the caller awaits it. An implementation must supply its own body to
    /// support batch import, employment history and the calendar members.
    /// </summary>
    Task<HrLegacyEmployeeImportResult> ImportLegacyEmployeesAsync(IReadOnlyList<int> employeeIds, HrLegacySellerPolicy sellerPolicy, CancellationToken token = default) => Task.FromException<HrLegacyEmployeeImportResult>(new HrException("A importação em lote não está disponível neste serviço."));
    Task<HrEmploymentHistoryResult> GetEmploymentHistoryAsync(long employeeId, DateOnly? asOf = null, CancellationToken token = default) => Task.FromException<HrEmploymentHistoryResult>(new HrException("A consulta de histórico laboral não está disponível neste serviço."));
    Task<HrYearCalendar> GetYearCalendarAsync(int year, HrCalendarKind kind, CancellationToken token = default) => Task.FromException<HrYearCalendar>(new HrException("O calendário anual não está disponível neste serviço."));
    /// <summary>
    /// Move and delete both take the calendar kind, the id and an expected version, and share the
    /// same faulted-task default.
    /// </summary>
    Task MoveCalendarEventAsync(HrCalendarKind kind, long id, int expectedVersion, DateOnly target, CancellationToken token = default) => Task.FromException(new HrException("A movimentação no calendário não está disponível neste serviço."));
    Task DeleteCalendarEventAsync(HrCalendarKind kind, long id, int expectedVersion, CancellationToken token = default) => Task.FromException(new HrException("A remoção no calendário não está disponível neste serviço."));
}
