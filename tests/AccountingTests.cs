/*
 * Exercises the MySQL accounting service against a shared test database. A one-time setup builds a
 * chart of five accounts, two journals, a centre and the role mappings, and each test then posts,
 * reads and checks through that service. Commands go through ExecuteAsync with a request GUID, and
 * results are read back as a year book with trial balances and month summaries. Services built
 * from other operators' profiles check the permission rules. Tests share the database, so the
 * posting tests keep to different months (3 and 2) or look entries up by the ids they created.
 */
using System.Runtime.CompilerServices;
using Zenvitor.Erp.Application.Accounting;
using Zenvitor.Erp.Infrastructure.MySql;
using static Zenvitor.Erp.Application.Accounting.AccountingCommand;

namespace Zenvitor.Tests;

public sealed class AccountingTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// Holds one setup task per TestDatabase instance, so every caller for the same database awaits
    /// the same task and the chart is created once, even when tests run concurrently. The table
    /// holds its keys weakly, so it keeps no database alive.
    /// </summary>
    static readonly ConditionalWeakTable<TestDatabase, Task> Configured = new();

    /// <summary>
    /// Each call signs in again and builds a fresh service. With editing set to false the service
    /// grants only View, as the last test checks.
    /// </summary>
    async Task<MySqlAccountingService> ServiceAsync(bool editing = true) => new(db.Connections, editing, (await db.SignInAsync()).GetProfileAsync);

    /// <summary>The chart, journals, a centre and the role mappings, configured once per database.</summary>
    async Task<MySqlAccountingService> ConfiguredAsync()
    {
        // The service returned belongs to this caller. The setup below runs only through the
        // service of the first caller, and later callers just await its finished task.
        var service = await ServiceAsync();
        // GetValue runs the factory only when no entry exists for db. If setup fails, the faulted
        // task stays stored and every later call rethrows that failure.
        await Configured.GetValue(db, _ => Task.Run(async () =>
        {
            // Adds five accounts by code and type. CAP gets no role mapping below and only serves
            // as the credit side of Opening.
            foreach (var (code, type) in new[] { ("BAN", AccountingAccountType.Asset), ("CLI", AccountingAccountType.Asset), ("CAP", AccountingAccountType.Equity),
                ("VEN", AccountingAccountType.Income), ("IVAL", AccountingAccountType.OutputVat) })
                await service.ExecuteAsync(Guid.NewGuid(), new AddAccount(code, "Conta " + code, type));
            // The sales journal is added as "ven", but the first test expects it read back as VEN,
            // so journal codes come back upper-cased.
            await service.ExecuteAsync(Guid.NewGuid(), new AddJournal("ven", "Vendas"));
            await service.ExecuteAsync(Guid.NewGuid(), new AddJournal("GER", "Diversas"));
            await service.ExecuteAsync(Guid.NewGuid(), new AddCenter("Loja"));
            // Maps the roles used to build a sale. A prepared sale of net 100 and VAT 14 then
            // debits the Customers account CLI with 114, and credits the Sales account VEN with
            // 100 and the OutputVat account IVAL with 14.
            foreach (var (role, code) in new[] { (AccountingAccountRole.Bank, "BAN"), (AccountingAccountRole.Customers, "CLI"),
                (AccountingAccountRole.Sales, "VEN"), (AccountingAccountRole.OutputVat, "IVAL") })
                await service.ExecuteAsync(Guid.NewGuid(), new Map(role, code));
        }));
        return service;
    }

    /// <summary>
    /// A balanced manual entry in the GER journal: 1000 debit on BAN against 1000 credit on CAP.
    /// Tests use it as a draft that keeps a month from closing, or as a posting into a closed
    /// month.
    /// </summary>
    static Manual Opening(DateOnly date) => new(date, "GER", "AB-1", "Saldos iniciais", "", "",
        [new AccountingLine("BAN", 1000, 0), new AccountingLine("CAP", 0, 1000)]);

    [Fact]
    public async Task A_year_book_holds_its_accounts_journals_centres_and_mappings()
    {
        // ReadAsync takes a year and returns both the book and the access of the signed-in
        // operator.
        var workspace = await (await ConfiguredAsync()).ReadAsync(2026);
        var book = workspace.Book;
        Assert.Equal(("AOA", 2), (book.Currency, book.Decimals));
        // Accounts come back ordered by code, whatever order they were added in.
        Assert.Equal(["BAN", "CAP", "CLI", "IVAL", "VEN"], book.Accounts.Select(a => a.Code));
        Assert.Equal(["GER", "VEN"], book.Journals.Select(j => j.Code));
        Assert.Equal(["Loja"], book.CostCenters);
        Assert.Equal("VEN", book.MappedAccount(AccountingAccountRole.Sales));
        // The administrator, with editing on, holds every AccountingPermission value.
        Assert.True(Enum.GetValues<AccountingPermission>().All(workspace.Access.Allows));
        // A separate service sees only the stored chart. Adding "ban" there is still refused as a
        // duplicate of BAN, so the code comparison ignores case.
        var other = await ServiceAsync();
        var twice = await Assert.ThrowsAsync<AccountingException>(() => other.ExecuteAsync(Guid.NewGuid(), new AddAccount("ban", "Outra", AccountingAccountType.Asset)));
        Assert.Equal("Já existe uma conta com esse código.", twice.Message);
    }

    [Fact]
    public async Task Entries_are_prepared_confirmed_discarded_and_reversed_and_a_replayed_request_posts_once()
    {
        var service = await ConfiguredAsync();
        // A sale of net 100 and VAT 14 on the VEN journal. It is prepared as a draft from the role
        // mappings, not written line by line.
        var sale = new Prepare(new AccountingOperationInput(AccountingOperation.Sale, new(2026, 3, 5), "VEN", "FT 1", "Venda", "Cliente Sete", "Loja", 100, 14));
        var request = Guid.NewGuid();
        var saleId = (await service.ExecuteAsync(request, sale))!.Value;
        // Replaying the same request id with the same command returns the first id and posts
        // nothing new.
        Assert.Equal(saleId, await service.ExecuteAsync(request, sale));
        // Reusing that request id for a different command is refused.
        await Assert.ThrowsAsync<AccountingException>(() => service.ExecuteAsync(request, new Discard(saleId)));
        var manualId = (await service.ExecuteAsync(Guid.NewGuid(), Opening(new(2026, 3, 1))))!.Value;

        var book = (await service.ReadAsync(2026)).Book;
        var prepared = book.Entries.Single(e => e.Id == saleId);
        // The lines follow the mappings: CLI takes a debit of 114 (net 100 plus VAT 14), VEN a
        // credit of 100 and IVAL a credit of 14, so the entry balances.
        Assert.Equal([("CLI", 114m, 0m), ("VEN", 0m, 100m), ("IVAL", 0m, 14m)], prepared.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
        Assert.False(prepared.Confirmed);

        // Confirm returns the id of the entry it confirmed.
        Assert.Equal(saleId, await service.ExecuteAsync(Guid.NewGuid(), new Confirm(saleId)));
        // Discarding the manual draft removes it from the book, as the check further down shows.
        await service.ExecuteAsync(Guid.NewGuid(), new Discard(manualId));
        // TrialBalance takes a month number. Only the confirmed sale touches CLI, so its debit is
        // 114.
        Assert.Equal(114m, (await service.ReadAsync(2026)).Book.TrialBalance(3).Single(r => r.Account.Code == "CLI").Debit);
        // Reverse creates a new, confirmed entry dated later and returns its id. The original is
        // marked Reversed, so a second reversal is refused.
        var reversal = (await service.ExecuteAsync(Guid.NewGuid(), new Reverse(saleId, new(2026, 3, 20), "Erro")))!.Value;
        await Assert.ThrowsAsync<AccountingException>(() => service.ExecuteAsync(Guid.NewGuid(), new Reverse(saleId, new(2026, 3, 21), "De novo")));

        book = (await service.ReadAsync(2026)).Book;
        Assert.DoesNotContain(book.Entries, e => e.Id == manualId);
        Assert.True(book.Entries.Single(e => e.Id == saleId).Reversed);
        Assert.Equal((true, saleId), book.Entries.Where(e => e.Id == reversal).Select(e => (e.Confirmed, e.ReversalOf!.Value)).Single());
        // CLI closes at zero: 114 debited by the sale, less 114 credited by its reversal.
        Assert.Equal(0m, book.TrialBalance(3).Single(r => r.Account.Code == "CLI").Closing);
    }

    [Fact]
    public async Task A_month_closes_only_without_drafts_and_reopens()
    {
        var service = await ConfiguredAsync();
        // A draft in month 2 keeps that month from closing until the draft is confirmed or
        // discarded.
        var draft = (await service.ExecuteAsync(Guid.NewGuid(), Opening(new(2026, 2, 1))))!.Value;
        var refused = await Assert.ThrowsAsync<AccountingException>(() => service.ExecuteAsync(Guid.NewGuid(), new Close(2026, 2)));
        Assert.Equal("Confira ou descarte as propostas deste mês antes de o fechar.", refused.Message);
        await service.ExecuteAsync(Guid.NewGuid(), new Confirm(draft));
        await service.ExecuteAsync(Guid.NewGuid(), new Close(2026, 2));
        // Summarize takes a month number and reports whether that month is closed.
        Assert.True((await service.ReadAsync(2026)).Book.Summarize(2).Closed);
        // A closed month refuses any new entry dated inside it.
        await Assert.ThrowsAsync<AccountingException>(() => service.ExecuteAsync(Guid.NewGuid(), Opening(new(2026, 2, 3))));

        // Reopen needs a reason text. After it, the same posting goes through.
        await service.ExecuteAsync(Guid.NewGuid(), new Reopen(2026, 2, "Correcção"));
        Assert.False((await service.ReadAsync(2026)).Book.Summarize(2).Closed);
        Assert.NotNull(await service.ExecuteAsync(Guid.NewGuid(), Opening(new(2026, 2, 3))));
    }

    [Fact]
    public async Task The_legacy_document_history_lists_a_month_by_kind()
    {
        // Writes legacy documents directly. The assertions below expect two in month 3: id 1 as
        // sales and id 2 as purchases.
        await TestOperators.SeedDocumentsAsync(db);
        var service = await ServiceAsync();
        var month = await service.ReadHistoryAsync(new(2026, 3));
        Assert.Equal(2, month.Total);
        // The month lists document 2 before document 1, each tagged with its kind.
        Assert.Equal([(2, AccountingDocumentKind.Purchases), (1, AccountingDocumentKind.Sales)], month.Documents.Select(d => (d.Id, d.Kind)));
        // Passing a kind narrows the month to that kind alone. Total and Tax are nullable on the
        // record, hence .Value.
        var sales = Assert.Single((await service.ReadHistoryAsync(new(2026, 3, AccountingDocumentKind.Sales))).Documents);
        Assert.Equal(("FT 1", "Cliente Sete", 500m, 70m), (sales.Reference, sales.Party, sales.Total!.Value, sales.Tax!.Value));
    }

    [Fact]
    public async Task Operators_without_accounting_rights_are_refused()
    {
        // An operator holding only the CSharpContabilidade profile can view but not prepare, and
        // adding a centre is refused.
        var viewer = new MySqlAccountingService(db.Connections, true, (await TestOperators.CreateAsync(db, "CBLVER", "CSharpContabilidade")).GetProfileAsync);
        var access = (await viewer.ReadAsync(2026)).Access;
        Assert.Equal((true, false), (access.Allows(AccountingPermission.View), access.Allows(AccountingPermission.Prepare)));
        await Assert.ThrowsAsync<AccountingException>(() => viewer.ExecuteAsync(Guid.NewGuid(), new AddCenter("Armazém")));
        // An operator with no profile is refused both the year book and the legacy history.
        var outsider = new MySqlAccountingService(db.Connections, true, (await TestOperators.CreateAsync(db, "SEMCBL")).GetProfileAsync);
        await Assert.ThrowsAsync<AccountingException>(() => outsider.ReadAsync(2026));
        await Assert.ThrowsAsync<AccountingException>(() => outsider.ReadHistoryAsync(new(2026, 3)));
        // The editing flag caps even the administrator at View, whatever the profile grants.
        Assert.Equal([AccountingPermission.View], (await (await ServiceAsync(editing: false)).ReadAsync(2026)).Access.Permissions);
    }
}
