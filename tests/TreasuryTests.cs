/*
 * Exercises the treasury, billing-summary and financial-rubric services against the shared class
 * database that TestDatabase provisions and migrates. TestOperators makes restricted operators
 * through the Administrator and seeds the legacy customer, supplier, currency and invoice rows
 * with root SQL. Every treasury test goes through ServiceAsync, which reseeds and signs in the
 * administrator before building the service. All tests in the class share one database, so each
 * test uses its own account suffix or login, and the seeding uses INSERT IGNORE so that it can run
 * repeatedly.
 */
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;

namespace Zenvitor.Tests;

/// <summary>Operators made through the Administrator: a profile holding only the given keys, then a level-1 user on it.</summary>
static class TestOperators
{
    /// <summary>
    /// The profile is looked up by name with Single, so each call needs a login not used before in
    /// the same database; the tests here use distinct logins for that reason.
    /// </summary>
    public static async Task<MySqlLegacyOperatorService> CreateAsync(TestDatabase db, string login, params string[] keys)
    {
        // Profiles and users are written through the Administrator's own sign-in, not through the
        // identity service that the tests use afterwards.
        var admin = await OperatorAdministration.SignInAsync(db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        // A null profile id reads an empty permission set for a new profile, and the profile is
        // saved holding only the given keys. With no keys, the operator can reach nothing.
        await admin.SaveProfileAsync(await admin.ReadPermissionsAsync(null), "Perfil " + login, "", keys.ToHashSet());
        var profile = (await admin.ProfilesAsync()).Single(p => p.Name == "Perfil " + login).Id;
        await admin.SaveUserAsync(null, new UserRow(0, "Operador " + login, login, "", "", profile, 1, 0, 0, 1, false, false, 0), "4321", null, []);
        // Signing in through TestDatabase asserts that authentication succeeded, so a user that
        // failed to save shows up here.
        return await db.SignInAsync(login, "4321");
    }

    /// <summary>Legacy rows no product path writes here: a second currency, a customer and a supplier with one open invoice each.</summary>
    public static async Task SeedDocumentsAsync(TestDatabase db)
    {
        // A root connection is used because these tables are only written by legacy paths.
        await using var cn = await db.OpenRootAsync();
        // Invoice 1 is a sales invoice for customer 7 totalling 500, and invoice 2 is a supplier
        // invoice for supplier 8 totalling 300. Both have nothing paid, so each is fully open.
        await cn.ExecuteAsync("""
            INSERT IGNORE INTO moedas (CODIGO,MOEDA,DESCRICAO,Decimais,CambioMedio) VALUES ('USD','USD','Dólar',2,900);
            INSERT IGNORE INTO clientes (ID,CODIGO,NOME,NIF,TIPO_CLIENTE,TIPO_FORNECEDOR,ClienteAnulado) VALUES (7,'C7','Cliente Sete','500',1,0,0),(8,'F8','Fornecedor Oito','600',0,1,0);
            INSERT IGNORE INTO facturas_tipo (ID,TIPO,DESCRICAO,SAFTInvoiceType,SAFTSourceDocuments,ModuloVendas,ModuloCompras,TIPO_CLIENTE,TIPO_FORNECEDOR,contacorrente,DocLiquidacao,Devolucao,FINANCEIRO_TIPO_ID)
              VALUES (1,'FT','Factura','FT','SalesInvoices',1,0,1,0,1,0,0,-1),(2,'VFA','Factura de fornecedor','FT','PurchaseInvoices',0,1,0,1,1,0,0,1);
            INSERT IGNORE INTO facturas (ID,TIPO_ID,NUMERO,NrDOCUMENTO,DATA,CLIENTE_ID,C_Nome,MOEDA_CODIGO,TOTAL,total_IVA,TOTAL_PAGO,ANULADA,LANCADA)
              VALUES (1,1,1,'2026/1','2026-03-02',7,'Cliente Sete','AOA',500,70,0,0,1),(2,2,1,'2026/1','2026-03-03',8,'Fornecedor Oito','AOA',300,0,0,0,1);
            """);
    }
}

/// <summary>
/// The fixture is created once per class, so banks, accounts, postings and operators built by one
/// test are still present in the next.
/// </summary>
public sealed class TreasuryTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    static readonly DateOnly Day = new(2026, 3, 10);

    /// <summary>
    /// Seeding runs before every service is built; the INSERT IGNORE rows make repeats harmless.
    /// The signed-in administrator's GetProfileAsync is passed in, so access checks read the
    /// profile through that delegate. Passing editing as false yields a read-only service.
    /// </summary>
    async Task<MySqlTreasuryService> ServiceAsync(bool editing = true)
    {
        await TestOperators.SeedDocumentsAsync(db);
        return new(db.Connections, editing, (await db.SignInAsync()).GetProfileAsync);
    }

    /// <summary>
    /// Each call makes a new operation Guid, so two calls are distinct operations. Posting the same
    /// instance twice replays one operation.
    /// </summary>
    static TreasuryPosting Posting(TreasuryOperationKind kind, int? source, int? destination, decimal amount, decimal? rate = null, int? document = null, int? rubric = null) =>
        new(Guid.NewGuid(), kind, Day, kind.ToString(), "Teste " + kind, source, destination, amount, rate, document, rubric);

    /// <summary>A cash account, an AOA bank account and a USD bank account, on a new bank.</summary>
    static async Task<(int Cash, int Bank, int Dollars)> AccountsAsync(MySqlTreasuryService treasury, string suffix)
    {
        // On create there is no previous version, so null! is passed as the prior state. Edits
        // pass the row as it was read.
        var bank = await treasury.SaveBankAsync(new(0, "B" + suffix, "Banco " + suffix), null!);
        return (await treasury.SaveAccountAsync(new(0, "Caixa " + suffix, "CX" + suffix, "AOA", TreasuryAccountKind.Cash, null), null!),
            await treasury.SaveAccountAsync(new(0, "Banco AOA " + suffix, "AOA" + suffix, "AOA", TreasuryAccountKind.Bank, bank), null!),
            await treasury.SaveAccountAsync(new(0, "Banco USD " + suffix, "USD" + suffix, "USD", TreasuryAccountKind.Bank, bank), null!));
    }

    /// <summary>
    /// Balances are keyed by account id, so a lookup of an account with no entry throws.
    /// </summary>
    async Task<Dictionary<int, decimal>> BalancesAsync(MySqlTreasuryService treasury) =>
        (await treasury.GetBalancesAsync()).ToDictionary(b => b.AccountId, b => b.Balance);

    [Fact]
    public async Task Access_follows_the_profile_keys_and_the_editing_flag()
    {
        // The administrator's profile together with editing set to true gives full access.
        Assert.Equal(new TreasuryAccess(true, true, true), await (await ServiceAsync()).GetAccessAsync());
        var readOnly = await ServiceAsync(editing: false);
        // The editing flag alone takes away the two write rights, and a bank save is then refused.
        Assert.Equal(new TreasuryAccess(true, false, false), await readOnly.GetAccessAsync());
        await Assert.ThrowsAsync<TreasuryException>(() => readOnly.SaveBankAsync(new(0, "RO", "Banco"), null!));

        // An operator whose profile holds only the CSharpTesouraria key can read but cannot write.
        var viewer = new MySqlTreasuryService(db.Connections, true, (await TestOperators.CreateAsync(db, "TESVER", "CSharpTesouraria")).GetProfileAsync);
        Assert.Equal(new TreasuryAccess(true, false, false), await viewer.GetAccessAsync());
        var refused = await Assert.ThrowsAsync<TreasuryException>(() => viewer.PostAsync(Posting(TreasuryOperationKind.Income, null, 1, 10)));
        Assert.Equal("O perfil do operador não permite lançar na Tesouraria.", refused.Message);
        // An operator with no keys cannot read at all, and even listing accounts throws.
        var outsider = new MySqlTreasuryService(db.Connections, true, (await TestOperators.CreateAsync(db, "SEMTES")).GetProfileAsync);
        Assert.False((await outsider.GetAccessAsync()).CanRead);
        await Assert.ThrowsAsync<TreasuryException>(() => outsider.GetAccountsAsync());
    }

    [Fact]
    public async Task Banks_accounts_and_currencies_are_saved_and_a_stale_edit_is_refused()
    {
        var treasury = await ServiceAsync();
        var (cash, bank, dollars) = await AccountsAsync(treasury, "1");
        // The bank code carries the suffix so that it stays unique in the shared database.
        var saved = (await treasury.GetBanksAsync()).Single(b => b.Code == "B1");
        Assert.Equal("Banco 1", saved.Name);
        var accounts = await treasury.GetAccountsAsync();
        Assert.Equal((TreasuryAccountKind.Cash, (int?)null), accounts.Where(a => a.Id == cash).Select(a => (a.Kind, a.BankId)).Single());
        Assert.Equal(("USD", TreasuryAccountKind.Bank, (int?)saved.Id), accounts.Where(a => a.Id == dollars).Select(a => (a.Currency, a.Kind, a.BankId)).Single());
        // AOA comes from provisioning and USD from the seeded currency row.
        Assert.Equal(["AOA", "USD"], await treasury.GetCurrenciesAsync());

        // The first edit passes the row as read and succeeds. Reusing that same now-outdated row
        // as the prior state is then refused as a concurrent change.
        await treasury.SaveBankAsync(saved with { Name = "Banco Um" }, saved);
        var stale = await Assert.ThrowsAsync<TreasuryException>(() => treasury.SaveBankAsync(saved with { Name = "Outro" }, saved));
        Assert.Equal("O banco foi alterado noutro posto. Actualize a lista.", stale.Message);
        // Account code AOA1 already belongs to the suffix-1 AOA account, so the duplicate is
        // refused.
        await Assert.ThrowsAsync<TreasuryException>(() => treasury.SaveAccountAsync(new(0, "Repetida", "AOA1", "AOA", TreasuryAccountKind.Bank, saved.Id), null!));
    }

    [Fact]
    public async Task Each_posting_kind_moves_the_balances_once_and_a_reversal_restores_them()
    {
        var treasury = await ServiceAsync();
        var (cash, bank, dollars) = await AccountsAsync(treasury, "2");
        var income = Posting(TreasuryOperationKind.Income, null, cash, 1000);
        var first = await treasury.PostAsync(income);
        // Reposting the same operation returns the first id and moves nothing again: cash ends at
        // 620, not 1620.
        Assert.Equal(first, await treasury.PostAsync(income));
        var transfer = await treasury.PostAsync(Posting(TreasuryOperationKind.Transfer, cash, bank, 200));
        await treasury.PostAsync(Posting(TreasuryOperationKind.Deposit, cash, bank, 100));
        await treasury.PostAsync(Posting(TreasuryOperationKind.TerminalClose, cash, bank, 50));
        await treasury.PostAsync(Posting(TreasuryOperationKind.Expense, cash, null, 30));
        await treasury.PostAsync(Posting(TreasuryOperationKind.Exchange, dollars, bank, 10, rate: 900));
        // A plain transfer between the USD and AOA accounts is refused, and the balances show that
        // it moved nothing.
        await Assert.ThrowsAsync<TreasuryException>(() => treasury.PostAsync(Posting(TreasuryOperationKind.Transfer, dollars, bank, 1)));
        var balances = await BalancesAsync(treasury);
        // Cash: 1000 − 200 − 100 − 50 − 30 = 620. Bank: 200 + 100 + 50 + 10 × 900 = 9350. Dollars:
        // −10 from the exchange.
        Assert.Equal((620m, 9350m, -10m), (balances[cash], balances[bank], balances[dollars]));

        // Reversing the 200 transfer puts cash back to 820 and bank to 9150.
        var reversal = await treasury.ReverseAsync(transfer, Guid.NewGuid(), Day, "Engano");
        balances = await BalancesAsync(treasury);
        Assert.Equal((820m, 9150m), (balances[cash], balances[bank]));
        var operations = await treasury.GetOperationsAsync(Day, Day);
        Assert.True(operations.Single(o => o.Id == transfer).Reversed);
        Assert.Equal((TreasuryOperationKind.Reversal, (long?)transfer), operations.Where(o => o.Id == reversal).Select(o => (o.Kind, o.ReversalOf)).Single());
        // The reversal adds a counter-movement instead of removing the original, so cash shows two
        // movements for the pair.
        Assert.Equal(2, (await treasury.GetMovementsAsync(cash, Day, Day)).Count(m => m.OperationId == transfer || m.OperationId == reversal));
        // A transfer that is already reversed cannot be reversed again.
        await Assert.ThrowsAsync<TreasuryException>(() => treasury.ReverseAsync(transfer, Guid.NewGuid(), Day, "De novo"));
    }

    [Fact]
    public async Task A_statement_lists_open_documents_and_a_receipt_or_payment_settles_them()
    {
        var treasury = await ServiceAsync();
        var (cash, _, _) = await AccountsAsync(treasury, "3");
        // The name search finds only customer 7, not supplier 8.
        Assert.Equal([7], (await treasury.FindEntitiesAsync(TreasuryPartyRole.Customer, "Sete")).Select(e => e.Id));
        var open = Assert.Single((await treasury.GetStatementAsync(7, TreasuryPartyRole.Customer)).Documents);
        Assert.Equal((1, "FT 2026/1", 500m), (open.Id, open.Number, open.Pending));

        // A 200 receipt against invoice 1 leaves 500 − 200 = 300 pending.
        var receipt = await treasury.PostAsync(Posting(TreasuryOperationKind.Receipt, null, cash, 200, document: 1));
        var statement = await treasury.GetStatementAsync(7, TreasuryPartyRole.Customer);
        Assert.Equal(300m, Assert.Single(statement.Documents).Pending);
        Assert.Equal((200m, 1), statement.Lines.Where(l => l.OperationId == receipt).Select(l => (l.Credit, l.DocumentId!.Value)).Single());
        // 301 exceeds the 300 still pending, so the receipt is refused.
        await Assert.ThrowsAsync<TreasuryException>(() => treasury.PostAsync(Posting(TreasuryOperationKind.Receipt, null, cash, 301, document: 1)));

        // The 300 payment settles supplier invoice 2 exactly, so no open document remains.
        await treasury.PostAsync(Posting(TreasuryOperationKind.Payment, cash, null, 300, document: 2));
        Assert.Empty((await treasury.GetStatementAsync(8, TreasuryPartyRole.Supplier)).Documents);
    }

    [Fact]
    public async Task Rubrics_and_cost_centres_carry_the_annual_budget_against_actuals()
    {
        var treasury = await ServiceAsync();
        var (cash, _, _) = await AccountsAsync(treasury, "4");
        var rubric = await treasury.SaveDimensionAsync(new(0, TreasuryDimensionKind.Rubric, "Combustível", ""), null!);
        var centre = await treasury.SaveDimensionAsync(new(0, TreasuryDimensionKind.CostCenter, "Loja", "Loja central"), null!);
        var dimensions = await treasury.GetDimensionsAsync();
        Assert.Contains(new TreasuryDimension(rubric, TreasuryDimensionKind.Rubric, "Combustível", ""), dimensions);
        Assert.Contains(new TreasuryDimension(centre, TreasuryDimensionKind.CostCenter, "Loja", "Loja central"), dimensions);

        // The budget is set for the year on the rubric's outflow in AOA.
        await treasury.SaveBudgetAsync(new(2026, TreasuryDimensionKind.Rubric, rubric, TreasuryFlow.Outflow, "AOA", 1000));
        await treasury.PostAsync(Posting(TreasuryOperationKind.Expense, cash, null, 300, rubric: rubric));
        var line = Assert.Single(await treasury.GetBudgetAsync(2026, TreasuryDimensionKind.Rubric));
        // Version 1 marks the first budget save. Execution is 300 / 1000 × 100 = 30.0, and the
        // deviation is 1000 − 300 = 700.
        Assert.Equal(("Combustível", 1000m, 300m, 1, 30.0m, 700m), (line.Name, line.Planned!.Value, line.Actual, line.Version, line.Execution!.Value, line.Deviation!.Value));
        // This save carries no knowledge of version 1, so it is treated as a concurrent change and
        // refused.
        var stale = await Assert.ThrowsAsync<TreasuryException>(() => treasury.SaveBudgetAsync(new(2026, TreasuryDimensionKind.Rubric, rubric, TreasuryFlow.Outflow, "AOA", 900)));
        Assert.Equal("O orçamento foi alterado noutro posto. Actualize os indicadores.", stale.Message);
    }

    [Fact]
    public async Task Sales_indicators_sum_the_sales_invoices_of_a_month_or_a_whole_year()
    {
        // This test builds no treasury service, so it seeds the documents itself.
        await TestOperators.SeedDocumentsAsync(db);
        await using (var cn = await db.OpenRootAsync())
            await cn.ExecuteAsync("""
                UPDATE facturas_tipo SET NivelAutorizacao=1;
                INSERT IGNORE INTO facturas (ID,TIPO_ID,NUMERO,NrDOCUMENTO,DATA,C_Nome,MOEDA_CODIGO,TOTAL,total_IVA,TOTAL_PAGO,ANULADA,LANCADA)
                  VALUES (3,1,2,'2026/2','2026-07-15','Consumidor final','AOA',250,0,0,0,1);
                """);
        // The document-type keys of the new types, granted to the administrator's profile as the Administrator does.
        var admin = await OperatorAdministration.SignInAsync(db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        // The set is the union of assigned and available keys, compared case-insensitively, so the
        // profile ends up holding every key.
        var permissions = await admin.ReadPermissionsAsync(1);
        await admin.SaveProfileAsync(permissions, permissions.Profile.Name, permissions.Profile.Description,
            permissions.Assigned.Concat(permissions.Available).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // The reader signs in after the profile change, so the new keys are in the profile it
        // reads.
        var billing = new MySqlBillingSummaryReader(db.Connections, (await db.SignInAsync()).GetProfileAsync);

        // March holds FT 2026/1; the supplier invoice of the same month is a purchase and stays out.
        var month = Assert.Single((await billing.GetManagementIndicatorsAsync(new(2026, 3))).Sales);
        // A null month asks for the whole year: 500 + 250 = 750 over two sales invoices.
        var year = await billing.GetManagementIndicatorsAsync(new(2026, null));
        Assert.Equal(("AOA", 500m, 1L), (month.Currency, month.Total!.Value, month.Documents));
        Assert.Equal((750m, 2L), year.Sales.Select(s => (s.Total!.Value, s.Documents)).Single());
        Assert.Equal([2026], year.AvailableYears);
    }

    [Fact]
    public async Task A_financial_rubric_is_saved_with_its_budget_a_stale_edit_conflicts_and_another_year_is_budgeted()
    {
        // Product type 50 is seeded with a permission code so that the rubric below can use it as
        // its type.
        await using (var cn = await db.OpenRootAsync())
            await cn.ExecuteAsync("INSERT IGNORE INTO produtos_tipo (ID,TIPO,COD_Permissao) VALUES (50,'DESP',1)");
        IFinancialRubricService rubrics = new MySqlOperationsReader(db.Connections, true, (await db.SignInAsync()).GetProfileAsync);
        var values = new FinancialRubricValues { Code = "R001", Name = "Combustível", TypeId = 50 };
        // The monthly amounts are 10 to 120, which sum to 780.
        var months = Enumerable.Range(1, 12).Select(m => (decimal?)(m * 10)).ToArray();
        var created = await rubrics.SaveFinancialRubricAsync(null, null!, values, new() { Year = 2026, Months = months });
        Assert.Equal(FinancialRubricSaveStatus.Saved, created.Status);
        var id = created.Id!.Value;
        Assert.Equal(780m, created.Snapshot!.Budget.AnnualTotal);
        Assert.Equal(FinancialRubricKind.FinancialRubric, await rubrics.GetRubricKindAsync(id));
        // The same values object is reused, so its operation id repeats; the save replays and
        // returns the same id instead of creating a second rubric.
        var replay = await rubrics.SaveFinancialRubricAsync(null, null!, values, new() { Year = 2026, Months = months });
        Assert.Equal((FinancialRubricSaveStatus.Saved, id), (replay.Status, replay.Id!.Value));

        var edited = await rubrics.SaveFinancialRubricAsync(id, created.Snapshot, values with { OperationId = Guid.NewGuid(), Name = "Gasóleo" });
        Assert.Equal("Gasóleo", edited.Snapshot!.Values.Name);
        // The original snapshot is now outdated after the edit above, so this save reports
        // Conflict rather than throwing.
        var stale = await rubrics.SaveFinancialRubricAsync(id, created.Snapshot, values with { OperationId = Guid.NewGuid(), Name = "Gasolina" });
        Assert.Equal(FinancialRubricSaveStatus.Conflict, stale.Status);

        var next = await rubrics.GetFinancialRubricBudgetAsync(id, 2027);
        Assert.False(next.Exists);
        // The next year's budget, which does not exist yet, replaces the one in the snapshot, and
        // the save gives 12 × 5 = 60 for that year.
        var budgeted = await rubrics.SaveFinancialRubricAsync(id, edited.Snapshot with { Budget = next }, edited.Snapshot.Values with { OperationId = Guid.NewGuid() },
            new() { Year = 2027, Months = Enumerable.Repeat((decimal?)5m, 12).ToArray() });
        Assert.Equal(FinancialRubricSaveStatus.Saved, budgeted.Status);
        Assert.Equal(60m, (await rubrics.GetFinancialRubricBudgetAsync(id, 2027)).AnnualTotal);
        // Budgeting the new year leaves the earlier year's months unchanged.
        Assert.Equal(months, (await rubrics.GetFinancialRubricBudgetAsync(id, 2026)).Months);

        IFinancialRubricService outsider = new MySqlOperationsReader(db.Connections, true, (await TestOperators.CreateAsync(db, "SEMRUB", "CSharpTesouraria")).GetProfileAsync);
        // The CSharpTesouraria key alone is not enough to save a rubric, and the refusal comes
        // back as a NotAuthorized status instead of an exception.
        Assert.Equal(FinancialRubricSaveStatus.NotAuthorized, (await outsider.SaveFinancialRubricAsync(null, null!, values with { OperationId = Guid.NewGuid(), Code = "R002" })).Status);
    }
}
