/*
 * Runs integration tests of the HR service against a MySQL test database that xUnit shares across
 * the class through a fixture. InitializeAsync seeds the HR navigation keys, two profiles and two
 * operators once, and signs in as RH before each test. The tests then drive the service through
 * employees, attendance, vacations, rubrics, fiscal tables, legacy import and migration, payroll,
 * and access checks. Helpers write seed rows and read single values over a root connection with
 * Dapper. Because every test shares one database, each hires under its own employee code and
 * mostly filters what it reads by id, code or group.
 */
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>
/// The HR service against the test database, built as OperatorConnectionFactory builds it and
/// signed in as "RH", an operator whose profile the Administrator gave every HR key; the VB6 rh*
/// rows are seeded with parameterised SQL.
/// </summary>
public sealed class HumanResourcesTests(TestDatabase db) : IClassFixture<TestDatabase>, IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs on each new test instance before the test, so every
    /// test starts with a fresh service signed in as RH with editing on.
    /// </summary>
    MySqlHumanResourcesService _hr = null!;
    /// <summary>
    /// Used as the payroll month key: the preview, the close, the period lookup and the commission
    /// query all take the first day of the month.
    /// </summary>
    static readonly DateOnly March = new(2026, 3, 1);
    /// <summary>
    /// Eleven permission keys, so the seed assigns them codes RH00 to RH10 by index. The RH profile
    /// receives all of them, and the Vendas profile receives none.
    /// </summary>
    static readonly string[] Keys = ["CSharpRHFuncionarios", "CSharpRHFuncionariosEditar", "CSharpRHPonto", "CSharpRHPontoEditar", "CSharpRHParametros",
        "CSharpRHParametrosEditar", "CSharpRHFolha", "CSharpRHFecho", "CSharpRHPagamentos", "CSharpRHPagamentosEditar", "EntidadeNovo"];

    /// <summary>
    /// Seeds only when no RH navigation rows exist, so the admin setup runs once per database even
    /// though xUnit calls this before every test.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (await Scalar<int>("SELECT COUNT(*) FROM navegador WHERE MODULO='RH'") == 0)
        {
            // Dapper runs the insert once for each element of the projected sequence. Each key
            // serves as both CHAVE and NOME, with a two-digit code such as RH03.
            await Sql("INSERT INTO navegador(CHAVE,CODIGO,NOME,PAI,MODULO) VALUES (@key,@code,@key,'Navegador','RH')", Keys.Select((key, index) => new { key, code = $"RH{index:00}" }));
            // Profile and user changes go through the administrator session rather than raw SQL,
            // so they are stored the way the application stores them.
            var admin = await OperatorAdministration.SignInAsync(db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
            var blank = await admin.ReadPermissionsAsync(null);
            await admin.SaveProfileAsync(blank, "Recursos humanos", "",
                Keys.ToHashSet());
            await admin.SaveProfileAsync(blank, "Vendas", "", new HashSet<string>());
            var profiles = (await admin.ProfilesAsync()).ToDictionary(item => item.Name, item => item.Id);
            foreach (var (login, profile) in new[] { ("RH", "Recursos humanos"), ("VENDAS", "Vendas") })
                await admin.SaveUserAsync(null, new UserRow(0, "Operador " + login, login, "", "", profiles[profile], 1, 0, 0, 1, false, false, 0), "2468", null, []);
        }
        // Both operators get the PIN 2468, which SignInAsync below relies on.
        _hr = await SignInAsync("RH");
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// The editing flag is given to the service separately from the profile, so an operator with
    /// full HR keys can still be held to read-only access, as the last test shows. The signed-in
    /// session's GetProfileAsync is passed as a delegate.
    /// </summary>
    async Task<MySqlHumanResourcesService> SignInAsync(string login, bool editing = true)
        => new(db.Connections, editing, (await db.SignInAsync(login, "2468")).GetProfileAsync);

    /// <summary>
    /// Opens a new root connection for each call and disposes it afterwards. Seeding therefore
    /// bypasses the HR service and its permission checks.
    /// </summary>
    async Task Sql(string sql, object? args = null)
    {
        await using var cn = await db.OpenRootAsync();
        await cn.ExecuteAsync(sql, args);
    }

    async Task<T> Scalar<T>(string sql, object? args = null)
    {
        await using var cn = await db.OpenRootAsync();
        // A NULL or missing scalar comes back as default(T), for example 0 for the COUNT check
        // above.
        return await cn.ExecuteScalarAsync<T>(sql, args) ?? default!;
    }

    /// <summary>An employee under an open-ended AOA contract from January 2026.</summary>
    async Task<(long Employee, long Contract)> HireAsync(string code, decimal salary = 200000m, Func<HrEmployee, HrEmployee>? employee = null,
        Func<HrContract, HrContract>? contract = null)
    {
        // Reuses an existing CTI contract type when an earlier test has created one, and otherwise
        // saves it. Hires can therefore repeat in the shared database without creating duplicate
        // types.
        var type = (await _hr.ListAsync<HrContractType>()).FirstOrDefault(item => item.Code == "CTI")?.Id ?? await _hr.SaveAsync(new HrContractType("CTI", "Sem termo", false));
        // The optional transforms let a test adjust the employee or contract record before it is
        // saved; without one, the identity lambda leaves it unchanged.
        var id = await _hr.SaveAsync((employee ?? (item => item))(new HrEmployee(code, "Funcionário " + code)));
        var hired = new HrContract(id, type, new(2026, 1, 1), null, "Técnico", salary, "AOA");
        return (id, await _hr.SaveAsync((contract ?? (item => item))(hired)));
    }

    /// <summary>
    /// A test tax table for the AO country with two brackets. Income up to 100000 is untaxed, and
    /// above that the payroll test's IRT equals 10% of the excess over 100000.
    /// </summary>
    static HrFiscalPolicy Policy(int year, string group = "A") => new("AO", group, new(year, 1, 1), "Tabela de teste", 3, 8, true,
        [new(0, 100000, 0, 0, 0), new(100001, null, 0, 10, 100000)]);

    [Fact]
    public async Task Employees_dependents_and_contracts_are_kept_renewed_and_terminated()
    {
        var fixedTerm = await _hr.SaveAsync(new HrContractType("CTC", "A termo certo", true) { NoticeDays = 15 });
        var id = await _hr.SaveAsync(new HrEmployee("E01", "Ana Silva") { TaxId = "0001" });
        var ana = (await _hr.ListAsync<HrEmployee>()).Single(item => item.Id == id);
        await _hr.SaveAsync(ana with { Department = "Vendas" });
        // Saving the earlier ana value again, after the department change has been stored, is
        // expected to be refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(ana with { Name = "Outra" }));
        await _hr.SaveAsync(new HrDependent(id, "Rui Silva", "Filho", new(2015, 5, 2), true));
        var first = new HrContract(id, fixedTerm, new(2026, 1, 1), new(2026, 6, 30), "Vendedora", 150000m, "AOA");
        var firstId = await _hr.SaveAsync(first);
        // A contract of the fixed-term type CTC is refused once its end date is cleared.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(first with { End = null }));
        // The contract is read again before renewing, so the renewal starts from the stored record
        // rather than the in-memory value saved above.
        first = (await _hr.ListAsync<HrContract>(id)).Single();
        // The new contract is passed with Id and Version reset to 0, so it is stored as a new row;
        // the assertion below checks that it links back through PreviousContractId.
        await _hr.RenewAsync(first, first with { Id = 0, Version = 0, Start = new(2026, 7, 1), End = new(2026, 12, 31) });
        var renewal = (await _hr.ListAsync<HrContract>(id, from: new(2026, 7, 1))).Single();
        await _hr.SaveAsync(renewal with { TerminationDate = new(2026, 9, 30), TerminationReason = "Denúncia" });

        Assert.Equal("Vendas", (await _hr.ListAsync<HrEmployee>()).Single(item => item.Id == id).Department);
        Assert.Equal("Rui Silva", (await _hr.ListAsync<HrDependent>(id)).Single().Name);
        Assert.Equal(firstId, renewal.PreviousContractId);
        // EffectiveEnd takes the termination date when there is one: the renewal ends on
        // 2026-09-30 rather than its planned 2026-12-31.
        Assert.Equal([new DateOnly(2026, 6, 30), new DateOnly(2026, 9, 30)], (await _hr.ListAsync<HrContract>(id)).Select(item => item.EffectiveEnd!.Value));
        // No contract is still running from October onwards, because the renewal was terminated on
        // 30 September.
        Assert.Empty(await _hr.ListAsync<HrContract>(id, from: new(2026, 10, 1)));
    }

    [Fact]
    public async Task Attendance_is_recorded_cancelled_and_imported_whole_or_not_at_all()
    {
        var (id, _) = await HireAsync("P01");
        var day = new HrAttendance(id, new(2026, 4, 6), HrAttendanceKind.Presence, new(8, 0), new(17, 0), 60, "");
        var saved = await _hr.SaveAsync(day);
        // A point dated 2025-12-31 is refused; HireAsync's contract starts on 2026-01-01.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(day with { Date = new(2025, 12, 31) }));
        var point = (await _hr.ListAsync<HrAttendance>(id)).Single();
        await _hr.SaveAsync(point with { Cancelled = true });
        var rows = new[] { day with { Date = new(2026, 4, 7) }, day with { Date = new(2026, 4, 8), Entry = null } };
        // The second row has no entry time, so the whole import fails and the valid first row is
        // not stored either.
        await Assert.ThrowsAsync<HrException>(() => _hr.ImportAttendanceAsync(rows));
        await _hr.ImportAttendanceAsync(rows[..1]);

        var stored = await _hr.ListAsync<HrAttendance>(id);
        // The cancelled row stays listed together with the one imported row, in that order.
        Assert.Equal([(saved, true), (stored[1].Id, false)], stored.Select(item => (item.Id, item.Cancelled)));
        // 08:00 to 17:00 is 9 hours; after the 60-minute break, 8 hours remain.
        Assert.Equal(8m, PayrollCalculation.AttendanceHours(stored[1]));
    }

    [Fact]
    public async Task A_second_point_for_an_employee_on_one_day_is_refused_until_the_first_is_cancelled()
    {
        var (id, _) = await HireAsync("P02");
        var day = new HrAttendance(id, new(2026, 4, 6), HrAttendanceKind.Presence, new(8, 0), new(12, 0), 0, "");
        await _hr.ImportAttendanceAsync([day]);
        // Importing a second point for the same employee and day is refused, even with different
        // times.
        var twice = await Assert.ThrowsAsync<HrException>(() => _hr.ImportAttendanceAsync([day with { Entry = new(13, 0), Exit = new(17, 0) }]));
        Assert.Equal("Já existe um ponto deste funcionário neste dia.", twice.Message);
        // A paid absence on the same day is refused too, so the rule applies to the day and not to
        // the kind of point.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(day with { Status = HrAttendanceKind.PaidAbsence, Entry = null, Exit = null }));
        // Only after the first point is cancelled can the same day be saved again.
        await _hr.SaveAsync((await _hr.ListAsync<HrAttendance>(id)).Single() with { Cancelled = true });
        await _hr.SaveAsync(day);

        Assert.Equal([true, false], (await _hr.ListAsync<HrAttendance>(id)).Select(item => item.Cancelled));
    }

    [Fact]
    public async Task Vacations_on_the_year_calendar_are_added_moved_and_deleted_without_overlaps()
    {
        // Sets the yearly allowance at 6 days. Aug 3–7 2026 runs Monday to Friday, and with the
        // Aug 4 holiday it counts 4 days; the planned Sep 1–2 adds 2 more, which uses all 6.
        var (id, _) = await HireAsync("V01", contract: contract => contract with { VacationDays = 6 });
        await _hr.SaveAsync(new HrHoliday(new(2026, 8, 4), "Feriado de teste"));
        await _hr.SaveAsync(new HrVacation(id, new(2026, 8, 3), new(2026, 8, 7), HrVacationStatus.Approved, ""));
        // Aug 7 falls inside the approved Aug 3–7 period, so this overlap is refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(new HrVacation(id, new(2026, 8, 7), new(2026, 8, 10), HrVacationStatus.Planned, "")));
        var planned = await _hr.SaveAsync(new HrVacation(id, new(2026, 9, 1), new(2026, 9, 2), HrVacationStatus.Planned, ""));
        var calendar = await _hr.GetYearCalendarAsync(2026, HrCalendarKind.Vacation);
        Assert.Equal(["Aprovadas", "Planeadas"], calendar.Events.Select(item => item.Status));
        Assert.Equal(4, (await _hr.GetVacationMapAsync(new(2026, 8, 1), new(2026, 8, 31))).Single().WorkingDays);

        var moved = calendar.Events[1];
        // Moving keeps the length of the event: the 2-day planned period moves from Sep 14 to Sep
        // 15.
        await _hr.MoveCalendarEventAsync(HrCalendarKind.Vacation, moved.Id, moved.Version, new(2026, 9, 14));
        // Repeats the move with the version read before the first move, and the test expects it to
        // be refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.MoveCalendarEventAsync(HrCalendarKind.Vacation, moved.Id, moved.Version, new(2026, 9, 21)));
        var after = (await _hr.GetYearCalendarAsync(2026, HrCalendarKind.Vacation)).Events[1];
        Assert.Equal((planned, new DateOnly(2026, 9, 14), new DateOnly(2026, 9, 15)), (after.Id, after.Start, after.End));
        await _hr.DeleteCalendarEventAsync(HrCalendarKind.Vacation, after.Id, after.Version);
        var approved = Assert.Single((await _hr.GetYearCalendarAsync(2026, HrCalendarKind.Vacation)).Events);

        // Moving the approved 4 days to a week of 5 counts 5 of the 6 days, not its old days as well.
        await _hr.MoveCalendarEventAsync(HrCalendarKind.Vacation, approved.Id, approved.Version, new(2026, 8, 10));
        Assert.Equal(new DateOnly(2026, 8, 10), (await _hr.GetYearCalendarAsync(2026, HrCalendarKind.Vacation)).Events.Single().Start);
    }

    [Fact]
    public async Task Rubrics_formulas_and_monthly_adjustments()
    {
        var (id, _) = await HireAsync("A01");
        var bonus = await _hr.SaveAsync(new HrRubric("PREMIO", "Prémio", HrRubricKind.Earning, true, true, 0, "") { FixedValue = 1000m });
        var step = new HrFormulaStep(HrFormulaOperation.Multiply, new(HrFormulaOperandKind.Rubric) { RubricId = bonus });
        await _hr.SaveAsync(new HrRubric("DOBRO", "Dobro do prémio", HrRubricKind.Earning, true, true, 0, "") { FormulaSteps = [step] });
        var stored = (await _hr.ListAsync<HrRubric>()).Single(item => item.Id == bonus);
        // The composite rubric that reads PREMIO keeps it from being deactivated.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(stored with { Active = false }));
        // The test expects a rubric with the code VENCIMENTO to be refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(new HrRubric("VENCIMENTO", "Base", HrRubricKind.Earning, true, true, 0, "")));

        await _hr.SaveAsync(new HrAdjustment(id, new(2026, 5, 12), bonus, 1, 5000m, "Objectivos"));
        // The adjustment dated 2025 is refused; the hired contract starts on 2026-01-01.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(new HrAdjustment(id, new(2025, 5, 12), bonus, 1, 5000m, "")));
        var calendar = await _hr.GetYearCalendarAsync(2026, HrCalendarKind.Adjustment);
        Assert.Equal(("Prémio", new DateOnly(2026, 5, 12)), (calendar.Events.Single().Title, calendar.Events.Single().Start));
    }

    [Fact]
    public async Task Fiscal_tables_are_edited_copied_to_the_next_year_and_imported_from_csv()
    {
        await _hr.SaveAsync(Policy(2024, "C"));
        var stored = (await _hr.ListAsync<HrFiscalPolicy>()).Single(item => item.Group == "C");
        await _hr.SaveAsync(stored with { EmployerInssPercent = 9 });
        // Saving the stored table with Version 1 and Group A is refused, and the group C table is
        // left unchanged.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(stored with { Version = 1, Group = "A" }));
        // Without a list, the copy only previews: it proposes the 2024 table for 2025 with the
        // edited 9, dated 2025-01-01.
        var copy = await _hr.CopyFiscalPoliciesAsync(2025);
        Assert.Equal((HrFiscalPolicyImportStatus.New, new DateOnly(2025, 1, 1), 9m), (copy.Single().Status, copy.Single().Policy.EffectiveFrom, copy.Single().Policy.EmployerInssPercent));
        // Passing the previewed list back applies the copy. After that, a new preview for 2025
        // finds nothing to copy.
        await _hr.CopyFiscalPoliciesAsync(2025, copy);
        Assert.Empty(await _hr.CopyFiscalPoliciesAsync(2025));

        // Two CSV rows share country, year, group and date, so Read merges them into one policy
        // with two brackets, and the Single calls below depend on that.
        var csv = string.Join('\n', string.Join(';', HrFiscalPolicyCsv.Headers), "AO;2026;C;2026-01-01;OGE 2026;3;8;Sim;0;150000;0;0;0",
            "AO;2026;C;2026-01-01;OGE 2026;3;8;Sim;150001;;12500;16;150000");
        var policies = HrFiscalPolicyCsv.Read(new StringReader(csv));
        // Passing false only classifies the policies, and true imports them. After the import, the
        // same file is reported as Existing.
        Assert.Equal(HrFiscalPolicyImportStatus.New, (await _hr.ImportFiscalPoliciesAsync(policies, false)).Single().Status);
        await _hr.ImportFiscalPoliciesAsync(policies, true);
        Assert.Equal(HrFiscalPolicyImportStatus.Existing, (await _hr.ImportFiscalPoliciesAsync(policies, false)).Single().Status);
        // Reimporting the 2026 table with a different employer percent is refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.ImportFiscalPoliciesAsync([policies[0] with { EmployerInssPercent = 9 }], true));
        Assert.Equal([2024, 2025, 2026], (await _hr.ListAsync<HrFiscalPolicy>()).Where(item => item.Group == "C").Select(item => item.Year));

        await _hr.SaveAsync(new HrIrpsDraft(new(2027, 1, 1), "Proposta IRPS", [new(0, null, 0, 10, 0)]));
        // A draft with no brackets is refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(new HrIrpsDraft(new(2027, 1, 2), "Proposta", [])));
        Assert.Equal("Proposta IRPS", (await _hr.ListAsync<HrIrpsDraft>()).Single().Reference);
    }

    [Fact]
    public async Task Vb6_employees_are_found_imported_and_migrated_with_their_employment_history()
    {
        await Sql("""
            INSERT INTO rhfuncionarios(id,Numero,Nome,NIF,DataNascimento,idContratoActual) VALUES (7,'VB7','Carlos Neto','5001','1990-02-03',70);
            INSERT INTO rhcontratos(id,Tipo,Descricao,Termo,Moeda,HorasDia,HorasSabado,HorasDomingo,DiasProcessamento,DiasAlertaFim,PeriodoExperiencia,
                ProcessaIRT,ProcessaSSocial,GrupoIRT,RubHorasExtra) VALUES (3,'Indeterminado','Sem termo VB6','Termo Incerto','AOA',8,0,0,30,30,60,0,0,'','HEXTRA');
            INSERT INTO rhcontratosfuncionario(id,idFuncionario,idTipoContrato,DataInicio,DataFim,SalarioBase)
                VALUES (69,7,3,'2018-01-01','2019-12-31',90000),(70,7,3,'2020-01-06',NULL,120000);
            INSERT INTO rh_rubricas(ID,RUBRICA,NOME,CD,FALTA,FERIAS,DescontosIRT,DescontosSS,ProcessaVencimento)
                VALUES (1,'HEXTRA','Horas extra','C',0,0,1,1,1),(2,'FALTA','Falta','D',1,0,0,0,1);
            INSERT INTO rhAlteracoesMensais(ID,idFuncionario,idRubrica,Data,Quant,Un,Justificada) VALUES (5,7,2,'2021-03-04',1,'D',0);
            """);
        // The legacy employee has not been imported yet, so ImportedEmployeeId is null. The name
        // search matches lowercase "carlos".
        Assert.Null((await _hr.FindLegacyEmployeesAsync("carlos")).Single().ImportedEmployeeId);
        Assert.Equal([70, 69], (await _hr.GetLegacyContractsAsync(7)).Select(item => item.Id));
        // Id 99 has no legacy row, so the batch reports one import and one failure instead of
        // stopping. CreateIfMissing creates the seller that the assertion below checks.
        var imported = await _hr.ImportLegacyEmployeesAsync([7, 99], HrLegacySellerPolicy.CreateIfMissing);
        Assert.Equal((1, 1, true), (imported.Imported, imported.Failed, imported.Items[0].SellerCreated));
        Assert.Equal("RH-VB6-7", await Scalar<string>("SELECT CODIGO FROM clientes WHERE ID=@id", new { id = imported.Items[0].SellerId }));
        // A second import of the same legacy id is counted as existing, not imported again.
        Assert.Equal(1, (await _hr.ImportLegacyEmployeesAsync([7], HrLegacySellerPolicy.RequireValid)).Existing);
        var id = imported.Items[0].EmployeeId!.Value;
        Assert.Equal(id, (await _hr.FindLegacyEmployeesAsync("VB7")).Single().ImportedEmployeeId);

        // Preview and apply must produce the same plan fingerprint, which shows the applied plan
        // is the one previewed.
        var preview = await _hr.MigrateLegacyAsync(false);
        var applied = await _hr.MigrateLegacyAsync(true);
        Assert.Equal(preview.PlanFingerprint, applied.PlanFingerprint);
        // Only the current legacy contract 70 becomes a contract; both legacy contracts become
        // history, and the unjustified FALTA adjustment becomes absence evidence.
        Assert.Equal((1, 1, 1, 2, 1), (applied.ContractsCreated, applied.ContractTypesCreated, applied.RubricsCreated, applied.EmploymentHistoryCreated, applied.UnjustifiedAbsenceEvidenceCreated));
        var contract = (await _hr.ListAsync<HrContract>(id)).Single();
        var overtime = (await _hr.ListAsync<HrRubric>()).Single(item => item.Code == "HEXTRA");
        Assert.Equal((new DateOnly(2020, 1, 6), 120000m, 70, overtime.Id, 22), (contract.Start, contract.MonthlySalary, contract.LegacyId, contract.OvertimeRubricId, contract.VacationDays));
        // A repeated migration creates no contracts, and its preview reports the contract already
        // migrated.
        Assert.Equal((0, 1), ((await _hr.MigrateLegacyAsync(true)).ContractsCreated, (await _hr.MigrateLegacyAsync(false)).ExistingContracts));

        var history = await _hr.GetEmploymentHistoryAsync(id, new(2026, 1, 5));
        // Contract 69 covers 2018-01-01 to 2019-12-31, which is 730 days. Contract 70 covers
        // 2020-01-06 to the 2026-01-05 cutoff, which is 2192 days counted inclusively. The one
        // absence day comes from the FALTA adjustment.
        Assert.Equal((730 + 2192m, 1m), (history.GrossEmploymentDays, history.UnjustifiedAbsenceDays));
    }

    [Fact]
    public async Task Payroll_month_is_previewed_closed_paid_reversed_voided_and_reconciled_with_vb6()
    {
        await Sql("""
            INSERT INTO rhfuncionarios(id,Numero,Nome) VALUES (50,'VB50','Paula Reis');
            INSERT INTO clientes(ID,CODIGO,NOME,TIPO_FUNCIONARIO,ClienteAnulado) VALUES (10,'V10','Paula Reis',1,0);
            INSERT INTO contas(ID,CONTA,DESCRICAO,MOEDA,MovCaixa,MovBanco) VALUES (1,'0001','Conta salários','AOA',0,1);
            INSERT INTO facturas_tipo(ID,TIPO,SAFTInvoiceType,SAFTSourceDocuments) VALUES (1,'FT','FT','SalesInvoices'),(2,'NC','NC','SalesInvoices');
            INSERT INTO produtos(ID,CODIGO,NOME,GRUPO_ID) VALUES (1,'P1','Produto',3);
            INSERT INTO clientesobjectivos(ID,EntID,Familia,ComissaoVendas,Activo) VALUES (1,10,3,2.5,1);
            INSERT INTO facturas(ID,TIPO_ID,NUMERO,DATA,MOEDA_CODIGO,ANULADA) VALUES (1,1,1,'2026-03-10','AOA',0),(2,2,1,'2026-03-12','AOA',0);
            INSERT INTO facturas_itens(ID,FACTURA_ID,P_CODIGO,TOTAL_ITEM,Vendedor_ID,FINANCEIRO_TIPO_ID,DocAnulado,linhaRemovida)
                VALUES (1,1,'P1',1000,10,1,0,0),(2,2,'P1',200,10,1,0,0);
            INSERT INTO rhprocessamentos(id,idFuncionario,idTipoProcessamento,Data,Vencimentos,SalarioIliquido,TotalPagamentos,TotalDescontos,IRT,INSS,INSSe,Anulado)
                VALUES (1,50,0,'2026-02-27',200000,200000,200000,15400,9000,6000,16000,0);
            """);
        await _hr.SaveAsync(Policy(2026));
        var commission = await _hr.SaveAsync(new HrRubric("COMISSAO", "Comissão de vendas", HrRubricKind.Earning, true, true, 0, ""));
        // Links the employee to legacy employee 50 and seller 10, so payroll can reconcile against
        // the seeded legacy run and pay commission through the COMISSAO rubric.
        var (id, _) = await HireAsync("F01", employee: item => item with { LegacyId = 50, SellerId = 10 }, contract: item => item with { CommissionRubricId = commission });
        var sales = (await _hr.GetSellerCommissionsAsync(10, March)).Single();
        // The March base is the 1000 invoice less the 200 credit note, which is 800. At the 2.5%
        // objective for product group 3, that gives a commission of 20.
        Assert.Equal((800m, 20m, "V10"), (sales.SalesBase, sales.Amount, (await _hr.FindSellersAsync("paula")).Single().Code));
        Assert.Equal((200000m, 9000m), ((await _hr.GetLegacyPayrollAsync(50)).Single().Gross, (await _hr.GetLegacyPayrollAsync(50)).Single().Irt));

        var draft = await _hr.PreviewAsync(March);
        var slip = draft.Slips.Single(item => item.EmployeeId == id);
        Assert.Empty(draft.Issues);
        // Gross is 200000 + 20 = 200020. Employee INSS is 3% of that, 6000.60. IRT is 10% of
        // (194019.40 − 100000), which is 9401.94. Net is 200020 − 6000.60 − 9401.94 = 184617.46.
        Assert.Equal((200020m, 6000.60m, 9401.94m, 184617.46m), (slip.Gross, slip.EmployeeInss, slip.Irt, slip.Net));
        // Closing requires the fingerprint of the preview, so a close cannot apply figures that
        // differ from the ones previewed.
        await Assert.ThrowsAsync<HrException>(() => _hr.CloseAsync(March, "outra"));
        await _hr.CloseAsync(March, draft.Fingerprint);
        var period = (await _hr.GetPeriodAsync(March))!;
        Assert.Equal((HrPeriodStatus.Closed, draft.Slips.Count), (period.Status, period.Slips.Count));
        // Once March is closed, new adjustments dated in March are refused.
        await Assert.ThrowsAsync<HrException>(() => _hr.SaveAsync(new HrAdjustment(id, new(2026, 3, 20), commission, 1, 10m, "")));
        Assert.Contains((await _hr.PreviewAsync(March.AddMonths(1))).Slips, item => item.EmployeeId == id);

        var account = (await _hr.GetBankAccountsAsync("AOA")).Single().Id;
        await _hr.SetBankPaymentAsync(period.Id, id, new(2026, 3, 31), "TRF-1", account, false);
        // Voiding is refused while the bank payment recorded above still stands.
        await Assert.ThrowsAsync<HrException>(() => _hr.VoidAsync(period.Id, "Erro"));
        // The second call, with no account and the last argument set to true, reverses the
        // payment; the period can then be voided.
        await _hr.SetBankPaymentAsync(period.Id, id, new(2026, 4, 2), "EST-1", null, true);
        await _hr.VoidAsync(period.Id, "Erro na comissão");
        // The payment and its reversal are expected to leave two account movements of equal and
        // opposite net value.
        await using (var cn = await db.OpenRootAsync())
            Assert.Equal([("D", -slip.Net, (int?)null), ("C", slip.Net, 1)], (await cn.QueryAsync<(string, decimal, int?)>("SELECT CREDEB,VALOR,TipoMovID FROM contas_movimentos ORDER BY ID")).ToArray());
        var voided = (await _hr.GetPeriodAsync(March))!;
        Assert.Equal((HrPeriodStatus.Voided, "Erro na comissão", true), (voided.Status, voided.Reason, voided.Payments.Single().Reversed));

        // The February run is compared with legacy run 1. On 200000, INSS is 6000 in both, but IRT
        // is 10% of (194000 − 100000) = 9400 against the legacy 9000, so the only line is an IRT
        // difference of 400.
        var reconciliation = (await _hr.ReconcileAsync(new HrRun(HrRunKind.Monthly, new(2026, 2, 1))))!;
        var line = reconciliation.Lines.Single();
        Assert.Equal((1, "IRT", "Diferença", 400m), (reconciliation.LegacyRecords, line.Metric, line.Status, line.Difference));
    }

    [Fact]
    public async Task An_operator_without_hr_permission_or_editing_is_refused()
    {
        var sales = await SignInAsync("VENDAS");
        // The Vendas profile has none of the HR keys, so every access flag is false and both
        // reading and saving are refused.
        Assert.Equal(new HrAccess(false, false, false, false, false, false, false, false, false, false), await sales.GetAccessAsync());
        await Assert.ThrowsAsync<HrException>(() => sales.ListAsync<HrEmployee>());
        await Assert.ThrowsAsync<HrException>(() => sales.SaveAsync(new HrEmployee("X1", "Sem acesso")));
        // The operator is the same as the fixture's, but with editing off the service refuses
        // saves despite the full profile.
        var readOnly = await SignInAsync("RH", editing: false);
        Assert.False((await readOnly.GetAccessAsync()).EditEmployees);
        await Assert.ThrowsAsync<HrException>(() => readOnly.SaveAsync(new HrEmployee("X2", "Só leitura")));
    }
}
