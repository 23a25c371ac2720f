/*
 * Keeps one fiscal year's ledger in memory: accounts, journals, cost centres, role-to-account
 * mappings, entries and the set of closed months. Entries start as unconfirmed proposals from
 * PrepareManual, called directly or through Prepare, which turns a guided operation into balanced
 * debit and credit lines. Confirm, Discard and Reverse then act on entries by id, and CheckOpen
 * stops dated writes that fall in a closed month or another year. Statement, TrialBalance and
 * Summarize read confirmed entries of the year plus opening balances, splitting movements into
 * those before the chosen month and those within it. Validation failures raise AccountingException
 * with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.Erp.Application.Accounting;

/// <summary>Um exercício económico com planos, diários, lançamentos e fechos mensais.</summary>
public sealed class AccountingBook
{
    /// <summary>
    /// CreateSample uses these values: the opening entry falls in month 10 and the demo operations
    /// fall in InitialMonth.
    /// </summary>
    public const int SampleYear = 2026;
    public const int InitialMonth = 11;

    /// <summary>
    /// Keys ignore case, so "ban" and "BAN" collide. Lookups that accept a caller's spelling later
    /// rewrite it to the stored code.
    /// </summary>
    private readonly Dictionary<string, AccountingAccount> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AccountingJournal> _journals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each role to one account code. MapAccount keeps two roles from sharing the same
    /// account.
    /// </summary>
    private readonly Dictionary<AccountingAccountRole, string> _mapping = [];
    private readonly HashSet<string> _costCenters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept in insertion order. Find returns a position in this list that Confirm and Discard then
    /// use.
    /// </summary>
    private readonly List<AccountingEntry> _entries = [];
    private readonly HashSet<int> _closedMonths = [];
    /// <summary>
    /// Highest id issued so far. It is incremented before each new entry, so the first id is 1, and
    /// Discard does not lower it.
    /// </summary>
    private int _lastId;
    /// <summary>
    /// Signed amounts per account code and party, with debit positive, as Statement and
    /// TrialBalance add them straight into debit-minus-credit balances.
    /// </summary>
    private IReadOnlyList<AccountingOpeningBalance> _opening = Array.Empty<AccountingOpeningBalance>();

    public AccountingBook(int year, string currency, int decimals)
    {
        Require(year is >= 1900 and <= 9998, "Indique um exercício entre 1900 e 9998.");
        // Decimals drives Money, which rejects any amount with more fractional digits than this.
        Require(decimals is >= 0 and <= 4, "A moeda contabilística deve ter até quatro casas decimais.");
        Year = year;
        Currency = currency;
        Decimals = decimals;
    }

    /// <summary>
    /// Rebuilds a book from stored data without the checks in AddAccount or MapAccount. A duplicate
    /// code or role makes Dictionary.Add throw, and _lastId resumes from the largest stored id.
    /// </summary>
    public static AccountingBook Load(int year, string currency, int decimals, IEnumerable<AccountingAccount> accounts,
        IEnumerable<AccountingJournal> journals, IEnumerable<string> centers, IEnumerable<AccountingMapping> mappings,
        IEnumerable<int> closedMonths, IEnumerable<AccountingEntry> entries, IReadOnlyList<AccountingOpeningBalance> opening)
    {
        var book = new AccountingBook(year, currency, decimals);
        foreach (var account in accounts) book._accounts.Add(account.Code, account);
        foreach (var journal in journals) book._journals.Add(journal.Code, journal);
        book._costCenters.UnionWith(centers);
        foreach (var mapping in mappings) book._mapping.Add(mapping.Role, mapping.Code);
        book._closedMonths.UnionWith(closedMonths);
        book._entries.AddRange(entries);
        book._lastId = book._entries.Count == 0 ? 0 : book._entries.Max(entry => entry.Id);
        book._opening = opening;
        return book;
    }

    public int Year { get; }
    public string Currency { get; }
    public int Decimals { get; }
    /// <summary>
    /// Each read builds a new array sorted by code.
    /// </summary>
    public IReadOnlyList<AccountingAccount> Accounts => _accounts.Values.OrderBy(account => account.Code).ToArray();
    public IReadOnlyList<AccountingJournal> Journals => _journals.Values.OrderBy(journal => journal.Code).ToArray();
    public IReadOnlyList<string> CostCenters => _costCenters.Order().ToArray();
    /// <summary>
    /// Newest date first, and on the same date the higher id first.
    /// </summary>
    public IReadOnlyList<AccountingEntry> Entries => _entries.OrderByDescending(entry => entry.Date).ThenByDescending(entry => entry.Id).ToArray();
    /// <summary>
    /// Parties come from opening rows and confirmed entries only. Blank names are dropped,
    /// case-variant duplicates are merged, and the result is sorted.
    /// </summary>
    public IReadOnlyList<string> Parties => _opening.Select(row => row.Party).Concat(_entries.Where(entry => entry.Confirmed).Select(entry => entry.Party))
        .Where(party => party.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();

    /// <summary>
    /// Gives the account type a role requires, which MapAccount enforces. No role maps to Equity.
    /// </summary>
    public static AccountingAccountType TypeFor(AccountingAccountRole role) => role switch
    {
        AccountingAccountRole.Customers or AccountingAccountRole.Bank or AccountingAccountRole.Cash => AccountingAccountType.Asset,
        AccountingAccountRole.Suppliers => AccountingAccountType.Liability,
        AccountingAccountRole.Sales => AccountingAccountType.Income,
        AccountingAccountRole.Expenses => AccountingAccountType.Expense,
        AccountingAccountRole.InputVat => AccountingAccountType.InputVat,
        AccountingAccountRole.OutputVat => AccountingAccountType.OutputVat,
        _ => throw new AccountingException("Seleccione uma finalidade válida.")
    };

    /// <summary>
    /// Returns null for an unmapped role. Prepare turns that into a message asking the user to
    /// configure the role.
    /// </summary>
    public string? MappedAccount(AccountingAccountRole role) => _mapping.GetValueOrDefault(role);
    public AccountingAccount Account(string code) => _accounts[code];

    public void AddAccount(string code, string name, AccountingAccountType type)
    {
        code = Required(code, "Indique um código de conta com até 20 caracteres.", 20).ToUpperInvariant();
        name = Required(name, "Indique o nome da conta com até 100 caracteres.", 100);
        Require(Enum.IsDefined(type), "Seleccione a natureza da conta.");
        // TryAdd fails for an existing code in any casing, which surfaces as the duplicate
        // message.
        Require(_accounts.TryAdd(code, new AccountingAccount(code, name, type)), "Já existe uma conta com esse código.");
    }

    public void AddJournal(string code, string name)
    {
        code = Required(code, "Indique um código de diário com até 12 caracteres.", 12).ToUpperInvariant();
        name = Required(name, "Indique o nome do diário com até 100 caracteres.", 100);
        Require(_journals.TryAdd(code, new AccountingJournal(code, name)), "Já existe um diário com esse código.");
    }

    public void AddCostCenter(string name)
    {
        name = Required(name, "Indique um centro com até 60 caracteres.", 60);
        Require(_costCenters.Add(name), "Já existe um centro com esse nome.");
    }

    public void MapAccount(AccountingAccountRole role, string code)
    {
        // The lookup ignores case, but the account's type must equal TypeFor(role). For example, a
        // Liability account cannot become Bank.
        Require(_accounts.TryGetValue(code, out var account) && account.Type == TypeFor(role),
            "Seleccione uma conta com a natureza exigida para esta função.");
        // Remapping a role to the account it already holds passes this check, because only pairs
        // with other roles are tested.
        Require(!_mapping.Any(pair => pair.Key != role && pair.Value == account.Code),
            "Esta conta está atribuída a outra função. Escolha uma conta própria.");
        // Stores the account's own code rather than the caller's casing.
        _mapping[role] = account.Code;
    }

    public AccountingEntry Prepare(AccountingOperationInput input)
    {
        // Resolved only when called, so an operation needs only the roles it actually posts to. A
        // receipt, for instance, never asks for Sales.
        string For(AccountingAccountRole role) => MappedAccount(role)
            ?? throw new AccountingException($"Associe uma conta a «{AccountingCatalog.RoleName(role)}» nas configurações.");
        string Bank() => For(AccountingAccountRole.Bank);
        string Cash() => For(AccountingAccountRole.Cash);
        string Customers() => For(AccountingAccountRole.Customers);
        string Suppliers() => For(AccountingAccountRole.Suppliers);

        // Amount must be positive, while tax and deductible tax may be zero. All three must pass
        // Money.
        Require(Money(input.Amount) && input.Amount > 0 && Money(input.Tax) && Money(input.DeductibleTax),
            $"Indique valores em {Currency} com até {Decimals} casas decimais e um valor principal maior que zero.");
        Require(input.DeductibleTax <= input.Tax, "A parte dedutível não pode ultrapassar o IVA do documento.");
        Require(input.Operation is AccountingOperation.Sale or AccountingOperation.Expense || input.Tax == 0,
            "Indique o IVA apenas na venda ou despesa que lhe deu origem.");
        Require(input.Operation == AccountingOperation.Expense || input.DeductibleTax == 0,
            "Indique a parte dedutível apenas nas despesas.");
        // The trimmed result is discarded here. PrepareManual trims the party again and caps it at
        // 100 characters.
        if (input.Operation != AccountingOperation.Transfer) Required(input.Party, "Indique o nome do cliente ou fornecedor.", 100);

        var gross = input.Amount + input.Tax;
        // Sale on credit with amount 100000 and tax 14000 gives Customers debit 114000, Sales
        // credit 100000 and OutputVat credit 14000. Expense with 40000, tax 5600 and deductible
        // 4000 gives Expenses debit 41600, InputVat debit 4000 and Suppliers credit 45600, so
        // non-deductible VAT is part of the cost. For Transfer, FromCash debits Bank and credits
        // Cash.
        var lines = input.Operation switch
        {
            AccountingOperation.Sale => new[]
            {
                new AccountingLine(input.PaidNow ? Bank() : Customers(), gross, 0),
                new AccountingLine(For(AccountingAccountRole.Sales), 0, input.Amount),
                new AccountingLine(input.Tax > 0 ? For(AccountingAccountRole.OutputVat) : "", 0, input.Tax)
            },
            AccountingOperation.Expense => new[]
            {
                new AccountingLine(For(AccountingAccountRole.Expenses), gross - input.DeductibleTax, 0),
                new AccountingLine(input.DeductibleTax > 0 ? For(AccountingAccountRole.InputVat) : "", input.DeductibleTax, 0),
                new AccountingLine(input.PaidNow ? Bank() : Suppliers(), 0, gross)
            },
            AccountingOperation.Receipt => [
                new AccountingLine(Bank(), input.Amount, 0), new AccountingLine(Customers(), 0, input.Amount)],
            AccountingOperation.Payment => [
                new AccountingLine(Suppliers(), input.Amount, 0), new AccountingLine(Bank(), 0, input.Amount)],
            AccountingOperation.Transfer => [
                new AccountingLine(input.FromCash ? Bank() : Cash(), input.Amount, 0),
                new AccountingLine(input.FromCash ? Cash() : Bank(), 0, input.Amount)],
            _ => throw new AccountingException("Seleccione uma operação guiada.")
        };
        // Zero lines are filtered out, which removes a VAT line with an empty account when there
        // is no tax. Without this, the empty code would fail the account check in PrepareManual.
        return PrepareManual(input.Date, input.Journal, input.Reference, input.Description, input.Party,
            input.CostCenter, lines.Where(line => line.Debit != 0 || line.Credit != 0));
    }

    public AccountingEntry PrepareManual(DateOnly date, string journal, string reference, string description, string party,
        string costCenter, IEnumerable<AccountingLine> lines)
    {
        // Rejects a date in another year or a closed month before any other check runs.
        CheckOpen(date);
        Require(_journals.TryGetValue(journal, out var selectedJournal), "Seleccione um diário.");
        // An empty cost centre is allowed. Any other value must match an existing centre, ignoring
        // case.
        Require(costCenter.Length == 0 || _costCenters.Contains(costCenter), "Seleccione um centro de custo válido.");
        Require(party.Trim().Length <= 100, "O nome da entidade pode ter até 100 caracteres.");
        reference = Required(reference, "Indique uma referência com até 100 caracteres.", 100);
        description = Required(description, "Descreva a operação em até 200 caracteres.", 200);
        // Materialised once, so the lines are enumerated a single time for the checks, the sums
        // and the copy.
        var normalized = lines.ToArray();
        // Money forbids negatives, so the inequality means exactly one side is positive. For
        // example, 50 debit and 0 credit passes, but 50 and 50 or 0 and 0 fail.
        Require(normalized.Length is >= 2 and <= 1000 && normalized.All(line => _accounts.ContainsKey(line.Account)
            && Money(line.Debit) && Money(line.Credit) && (line.Debit > 0) != (line.Credit > 0)),
            "Inclua entre 2 e 1.000 linhas e indique um valor positivo num só lado de cada conta.");
        // Exact decimal equality, so totals must match to the last allowed digit.
        Require(normalized.Sum(line => line.Debit) == normalized.Sum(line => line.Credit),
            "O total a débito deve ser igual ao total a crédito.");
        // The id is consumed only after every check passes. Each line's account is rewritten to
        // the stored code, and the entry is created unconfirmed.
        return Add(new AccountingEntry(++_lastId, date, selectedJournal!.Code, reference, description, party.Trim(), costCenter,
            Array.AsReadOnly(normalized.Select(line => line with { Account = Account(line.Account).Code }).ToArray()), false));
    }

    /// <summary>
    /// The record is not changed in place. A copy with Confirmed set replaces it at the same index.
    /// </summary>
    public AccountingEntry Confirm(int id)
    {
        var entry = Find(id, out var index);
        Require(!entry.Confirmed, "Este lançamento já foi confirmado.");
        // Re-checks the year and closed months at confirmation time, not only when the entry was
        // prepared.
        CheckOpen(entry.Date);
        _entries[index] = entry with { Confirmed = true };
        return _entries[index];
    }

    public void Discard(int id)
    {
        // Only proposals can be removed. Confirmed entries are undone with Reverse.
        Require(!Find(id, out var index).Confirmed, "Só pode descartar lançamentos por conferir.");
        _entries.RemoveAt(index);
    }

    /// <summary>
    /// Posts a new entry instead of editing the original. It copies the journal, reference, party,
    /// cost centre and the confirmed flag, so the reversal counts at once in the reports.
    /// </summary>
    public AccountingEntry Reverse(int id, DateOnly date, string reason)
    {
        var original = Find(id, out _);
        // Refuses entries that are unconfirmed, flagged as reversed, themselves a reversal, or
        // already the target of another entry's ReversalOf.
        Require(original.Confirmed && !original.Reversed && !original.ReversalOf.HasValue
            && !_entries.Any(item => item.ReversalOf == id), "Seleccione um lançamento confirmado que ainda possa ser estornado.");
        Require(date >= original.Date, "Escolha uma data igual ou posterior à do lançamento original.");
        CheckOpen(date);
        reason = Required(reason, "Indique o motivo do estorno com até 160 caracteres.", 160);
        // Swapping debit and credit on each line gives exactly opposite movements. Original and
        // reversal together therefore net to zero on every account.
        var lines = original.Lines.Select(line => new AccountingLine(line.Account, line.Credit, line.Debit)).ToArray();
        return Add(original with { Id = ++_lastId, Date = date, Description = "Estorno · " + reason,
            Lines = Array.AsReadOnly(lines), ReversalOf = id });
    }

    public void Close(int month)
    {
        Require(month is >= 1 and <= 12, "Seleccione um mês do exercício.");
        Require(!_closedMonths.Contains(month), "Este mês já está fechado.");
        // A month with pending proposals cannot be closed, which keeps unconfirmed entries out of
        // closed months.
        Require(!_entries.Any(entry => entry.Date.Year == Year && entry.Date.Month == month && !entry.Confirmed),
            "Confira ou descarte as propostas deste mês antes de o fechar.");
        _closedMonths.Add(month);
    }

    public void Reopen(int month, string reason)
    {
        // The reason must be 1 to 160 characters after trimming. Only a currently closed month can
        // be reopened.
        Required(reason, "Indique o motivo da reabertura com até 160 caracteres.", 160);
        Require(_closedMonths.Remove(month), "Seleccione um mês fechado.");
    }

    /// <summary>
    /// Running balance is debit minus credit. Sample BAN for month 11: the October entry gives an
    /// opening of 200000, then the receipt takes it to 260000 and the payment to 240000. The
    /// unconfirmed November expense is left out.
    /// </summary>
    public AccountingStatement Statement(string code, int month, string? party = null)
    {
        // Sorted by date and then id, so the running balance follows posting order.
        var selected = _entries.Where(entry => entry.Confirmed && entry.Date.Year == Year && entry.Date.Month <= month
            && (string.IsNullOrWhiteSpace(party) || string.Equals(entry.Party, party.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderBy(entry => entry.Date).ThenBy(entry => entry.Id);
        // Account codes are compared with ordinal equality here, while the party filter ignores
        // case.
        var opening = _opening.Where(row => row.Code == code && (string.IsNullOrWhiteSpace(party)
            || string.Equals(row.Party, party.Trim(), StringComparison.OrdinalIgnoreCase))).Sum(row => row.Amount);
        var running = opening;
        var rows = new List<AccountingStatementLine>();
        foreach (var entry in selected)
        {
            var touched = entry.Lines.Where(line => line.Account == code).ToArray();
            if (touched.Length == 0) continue;
            var debit = touched.Sum(line => line.Debit);
            var credit = touched.Sum(line => line.Credit);
            running += debit - credit;
            // Earlier months fold into the opening balance of the requested month and produce no
            // rows.
            if (entry.Date.Month < month) opening = running;
            else rows.Add(new AccountingStatementLine(entry, debit, credit, running));
        }
        return new AccountingStatement(opening, running, rows.AsReadOnly());
    }
    /// <summary>
    /// Returns one row per account in code order, so accounts without activity appear with zeros.
    /// Closing equals the earlier balance plus the month's debit minus its credit.
    /// </summary>
    public IReadOnlyList<AccountingTrialBalance> TrialBalance(int month)
    {
        var opening = _opening.GroupBy(row => row.Code).ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));
        var movements = new Dictionary<string, (decimal Debit, decimal Credit)>();
        foreach (var entry in _entries.Where(entry => entry.Confirmed && entry.Date.Year == Year && entry.Date.Month <= month))
            foreach (var line in entry.Lines)
            {
                // Confirmed entries of earlier months in the year add to the opening amounts. Only
                // the requested month feeds the movement columns.
                if (entry.Date.Month < month) opening[line.Account] = opening.GetValueOrDefault(line.Account) + line.Debit - line.Credit;
                else
                {
                    var current = movements.GetValueOrDefault(line.Account);
                    movements[line.Account] = (current.Debit + line.Debit, current.Credit + line.Credit);
                }
            }
        return Accounts.Select(account =>
        {
            var before = opening.GetValueOrDefault(account.Code);
            var movement = movements.GetValueOrDefault(account.Code);
            return new AccountingTrialBalance(account, before, movement.Debit, movement.Credit,
                before + movement.Debit - movement.Credit);
        }).ToArray();
    }
    /// <summary>
    /// Uses only the month's movements, not the earlier balance. Income and output VAT are negated
    /// because they sit on the credit side: for sample month 11 this gives income 100000, expenses
    /// 41600, output VAT 14000, input VAT 4000 and one pending proposal.
    /// </summary>
    public AccountingPeriodSummary Summarize(int month)
    {
        var balances = TrialBalance(month).ToLookup(row => row.Account.Type);
        decimal Balance(AccountingAccountType type) => balances[type].Sum(row => row.Debit - row.Credit);
        return new AccountingPeriodSummary(-Balance(AccountingAccountType.Income), Balance(AccountingAccountType.Expense),
            -Balance(AccountingAccountType.OutputVat), Balance(AccountingAccountType.InputVat),
            _entries.Count(entry => entry.Date.Year == Year && entry.Date.Month == month && !entry.Confirmed),
            _closedMonths.Contains(month));
    }


    private AccountingEntry Add(AccountingEntry entry)
    {
        _entries.Add(entry);
        return entry;
    }

    private AccountingEntry Find(int id, out int index)
    {
        // The index is returned so callers can replace or remove the entry without searching
        // again.
        index = _entries.FindIndex(entry => entry.Id == id);
        Require(index >= 0, "O lançamento já não está disponível.");
        return _entries[index];
    }

    private void CheckOpen(DateOnly date)
    {
        Require(date.Year == Year, $"Use uma data do exercício {Year}.");
        Require(!_closedMonths.Contains(date.Month), "Este mês está fechado. Escolha um mês aberto.");
    }

    /// <summary>
    /// Accepts 0 to 999,999,999,999 with at most Decimals fractional digits. With 2 decimals,
    /// 10.005 rounds to a different value and is rejected.
    /// </summary>
    private bool Money(decimal value) => value >= 0 && value <= 999_999_999_999m && decimal.Round(value, Decimals) == value;

    private static string Required(string value, string message, int length)
    {
        // Trims before measuring, so surrounding spaces neither count toward the limit nor pass as
        // content.
        value = value.Trim();
        Require(value.Length > 0 && value.Length <= length, message);
        return value;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new AccountingException(message);
    }

    /// <summary>
    /// Builds a demo book in AOA with two decimals, mapping every role and adding four journals and
    /// two centres. It then posts an opening entry and four November operations.
    /// </summary>
    public static AccountingBook CreateSample()
    {
        var book = new AccountingBook(SampleYear, "AOA", 2);
        book.AddAccount("BAN", "Banco", AccountingAccountType.Asset);
        book.AddAccount("CAI", "Caixa", AccountingAccountType.Asset);
        book.AddAccount("CLI", "Clientes a receber", AccountingAccountType.Asset);
        book.AddAccount("FOR", "Fornecedores a pagar", AccountingAccountType.Liability);
        book.AddAccount("CAP", "Capital", AccountingAccountType.Equity);
        book.AddAccount("VEN", "Vendas e serviços", AccountingAccountType.Income);
        book.AddAccount("DES", "Despesas da actividade", AccountingAccountType.Expense);
        book.AddAccount("IVAD", "IVA dedutível", AccountingAccountType.InputVat);
        book.AddAccount("IVAL", "IVA liquidado", AccountingAccountType.OutputVat);
        book.MapAccount(AccountingAccountRole.Bank, "BAN");
        book.MapAccount(AccountingAccountRole.Cash, "CAI");
        book.MapAccount(AccountingAccountRole.Customers, "CLI");
        book.MapAccount(AccountingAccountRole.Suppliers, "FOR");
        book.MapAccount(AccountingAccountRole.Sales, "VEN");
        book.MapAccount(AccountingAccountRole.Expenses, "DES");
        book.MapAccount(AccountingAccountRole.InputVat, "IVAD");
        book.MapAccount(AccountingAccountRole.OutputVat, "IVAL");
        book.AddJournal("GER", "Operações diversas");
        book.AddJournal("VEN", "Vendas");
        book.AddJournal("COM", "Compras e despesas");
        book.AddJournal("TES", "Tesouraria");
        book.AddCostCenter("Loja");
        book.AddCostCenter("Administração");
        // PrepareManual leaves entries unconfirmed, so each sample entry is confirmed by the id it
        // returns.
        book.Confirm(book.PrepareManual(new DateOnly(SampleYear, 10, 31), "GER", "AB-001", "Saldos iniciais", "", "", [
            new AccountingLine("BAN", 200_000, 0), new AccountingLine("CAI", 10_000, 0), new AccountingLine("CAP", 0, 210_000)]).Id);
        book.Confirm(book.Prepare(new AccountingOperationInput(AccountingOperation.Sale, new DateOnly(SampleYear, InitialMonth, 3),
            "VEN", "FT DEMO/001", "Venda de serviços a prazo", "Cliente Exemplo", "Loja", 100_000, 14_000, 0, false, true)).Id);
        book.Confirm(book.Prepare(new AccountingOperationInput(AccountingOperation.Expense, new DateOnly(SampleYear, InitialMonth, 5),
            "COM", "FC DEMO/002", "Serviços contratados", "Fornecedor Exemplo", "Loja", 40_000, 5_600, 4_000, false, true)).Id);
        book.Confirm(book.Prepare(new AccountingOperationInput(AccountingOperation.Receipt, new DateOnly(SampleYear, InitialMonth, 12),
            "TES", "RC DEMO/003", "Recebimento parcial", "Cliente Exemplo", "Loja", 60_000, 0, 0, false, true)).Id);
        book.Confirm(book.Prepare(new AccountingOperationInput(AccountingOperation.Payment, new DateOnly(SampleYear, InitialMonth, 16),
            "TES", "PG DEMO/004", "Pagamento parcial", "Fornecedor Exemplo", "Loja", 20_000, 0, 0, false, true)).Id);
        // Left unconfirmed, so November shows one pending proposal and cannot be closed until it
        // is confirmed or discarded.
        book.Prepare(new AccountingOperationInput(AccountingOperation.Expense, new DateOnly(SampleYear, InitialMonth, 23),
            "COM", "DES DEMO/005", "Material de escritório", "Papelaria Exemplo", "Administração", 12_000, 0, 0, true, true));
        return book;
    }
}
