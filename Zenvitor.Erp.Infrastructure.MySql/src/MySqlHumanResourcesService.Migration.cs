/*
 * Migrates the current VB6 employment contracts of already-migrated employees into the C# HR
 * records, together with the contract types, rubrics and fiscal tables those contracts need. It
 * selects employees, then picks one operational contract each, then resolves types and rubrics and
 * converts contracts. It closes the rubric set over formula dependencies and adds missing fiscal
 * tables. A LegacyMigrationScope carries the shared lookups, issue list and staged records between
 * these steps. With no actor the method only plans and returns counts plus a SHA-256 fingerprint
 * of the plan. With an actor it saves the staged records in dependency order, records each in
 * zenvitor_hr_legacy_map, and applies the labor history.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService
{
    private async Task<HrLegacyMigrationResult> MigrateOperationalLegacy(DbConnection db, DbTransaction tx, HrAccess access,
        OperatorProfile? actor, CancellationToken token)
    {
        // Both permissions are needed because the migration writes employees' contracts and also
        // configuration records such as types, rubrics and fiscal tables.
        Require(access.EditEmployees && access.EditSettings,
            "A migração exige permissão para gerir funcionários, contratos e parâmetros.");
        var issues = new List<HrLegacyMigrationIssue>();
        var today = PayrollCalculation.Today;
        // Every C# employee is loaded, not only migrated ones, and the full list is later handed
        // to the scope.
        var employees = await Load<HrEmployee>(db, tx, null, token: token);
        // The VB6 employee rows only supply the current-contract pointer, keyed by VB6 id for the
        // lookups below.
        var rawEmployees = await LegacyRows(db, tx, "SELECT id,idContratoActual FROM rhfuncionarios WHERE id>0 ORDER BY id", token);
        var legacyRaw = rawEmployees.ToDictionary(row => row.Int("id"));
        // Existing map entries, keyed by (kind, VB6 id) and giving the C# record id. ToDictionary
        // throws if the table holds the same pair twice.
        var links = (await Rows<LegacyLink>(db, tx, """
            SELECT CASE WHEN source_kind='Funcionário' THEN 'Funcionário' WHEN source_kind='Contrato' THEN 'Contrato'
                WHEN source_kind='Rubrica' THEN 'Rubrica' WHEN source_kind='Tipo de contrato' THEN 'Tipo de contrato' ELSE source_kind END Kind,
                source_id SourceId,record_id RecordId FROM zenvitor_hr_legacy_map
            """, null, token)).ToDictionary(row => (row.Kind, row.SourceId), row => row.RecordId);
        var selected = new Dictionary<int, HrEmployee>();
        // Only employees carrying a positive LegacyId take part; each VB6 id is checked on its
        // own.
        foreach (var group in employees.Where(row => row.LegacyId is > 0).GroupBy(row => row.LegacyId!.Value))
        {
            int legacyId = group.Key;
            // Duplicated origins are reported and left untouched rather than guessing which record
            // is the real one.
            if (group.Count() != 1)
            {
                issues.Add(new("Funcionário", legacyId, "Várias fichas C# têm a mesma origem VB6. Nenhuma foi alterada."));
            }
            else
            {
                var employee = group.Single();
                if (!legacyRaw.ContainsKey(legacyId))
                {
                    issues.Add(new("Funcionário", legacyId, "A ficha VB6 de origem não está disponível."));
                }
                else if (links.TryGetValue(("Funcionário", legacyId), out var recordedEmployeeId) && recordedEmployeeId != employee.Id)
                {
                    issues.Add(new("Funcionário", legacyId, "O mapa VB6 diverge da ficha C#. O funcionário foi excluído desta migração."));
                }
                else
                {
                    selected.Add(legacyId, employee);
                }
            }
        }

        // Counts VB6 rows left out for any reason. For example, 10 VB6 employees with 7 selected
        // gives 3.
        int unselectedEmployees = rawEmployees.Count - selected.Count;
        if (selected.Count == 0)
        {
            // With nobody selected, the labor history is not even prepared, so every count is zero
            // apart from the ignored employees.
            return new(0, 0, 0, 0, 0, 0, issues)
            {
                UnselectedEmployeesIgnored = unselectedEmployees
            };
        }

        // The labor-history plan is built for the selected employees whether or not they end up
        // with an operational contract, and its issues join the shared list.
        var laborPlan = await PrepareLaborHistoryAsync(db, tx, selected, token);
        issues.AddRange(laborPlan.Issues);
        // Date columns are cast to text so they can be read through Day. The joins bring in
        // descriptive names for the function, category, workplace, payment mode and end reason.
        // Only contracts of selected employees are read.
        var contracts = await LegacyRows(db, tx, """
            SELECT c.*,CAST(c.DataInicio AS CHAR) DataInicio,CAST(c.DataContratacao AS CHAR) DataContratacao,
                CAST(c.DataFim AS CHAR) DataFim,CAST(c.DataDemissao AS CHAR) DataDemissao,
                CAST(c.DataAvisoPrevio AS CHAR) DataAvisoPrevio,CAST(c.DataAlteracao AS CHAR) DataAlteracao,
                COALESCE(f.Funcao,'') Funcao,COALESCE(g.Profissao,g.Grupo,'') Categoria,l.Local LocalTrabalho,
                p.TIPO Modo,COALESCE(m.DESCRICAO,m.TIPO) MotivoFim
            FROM rhcontratosfuncionario c LEFT JOIN rhfuncoes f ON f.id=c.idFuncao
            LEFT JOIN rhcategoriasgrupos g ON g.id=c.idCategoriaGrupo LEFT JOIN rhlocaistrabalho l ON l.id=c.idLocalTrabalho
            LEFT JOIN pagamentos_modo p ON p.ID=c.idPagamentoModo LEFT JOIN rh_motivosfimcontrato m ON m.id=c.idMotivoFimContrato
            WHERE c.idFuncionario IN @ids ORDER BY c.id
            """, token, new
            {
                ids = selected.Keys.ToArray()
            });
        var operationalSources = new List<OperationalSource>();
        foreach (var item in selected)
        {
            int id = item.Key;
            var employee = item.Value;
            // idContratoActual decides the case. A positive value names the contract, zero asks
            // for inference, and a negative value is invalid.
            int pointer = legacyRaw[id].Int("idContratoActual");
            var ownContracts = contracts.Where(row => row.Int("idFuncionario") == id).ToArray();
            LegacyRow? source = null;
            if (pointer > 0)
            {
                // The pointer only counts if it matches one of this employee's own contracts. A
                // pointer to another employee's contract yields null.
                source = ownContracts.SingleOrDefault(row => row.Int("id") == pointer);
                if (source is null || !OperationalPeriod(source, today))
                {
                    // No fallback is tried: a stale or foreign pointer leaves the employee without
                    // an operational contract for this run.
                    issues.Add(new("Contrato", pointer, "O contrato actual indicado no VB6 não pertence ao funcionário ou não está vigente. Não foi escolhido outro contrato."));
                    continue;
                }
            }
            else if (pointer == 0)
            {
                // Without a pointer, a contract is inferred only when exactly one is operational
                // today. Zero or several are reported and the employee is skipped.
                var vigent = ownContracts.Where(row => OperationalPeriod(row, today)).ToArray();
                if (vigent.Length != 1)
                {
                    issues.Add(new("Funcionário", id, vigent.Length == 0
                        ? "Sem contrato vigente para migrar; o histórico laboral foi preservado."
                        : "Existem vários contratos vigentes e falta o vínculo actual. Confirme-o no VB6."));
                    continue;
                }

                source = vigent[0];
                issues.Add(new("Contrato", source.Int("id"), "O VB6 não indicava contrato actual; foi considerado o único vínculo vigente."));
            }
            else
            {
                issues.Add(new("Funcionário", id, "O identificador do contrato actual é inválido."));
                continue;
            }

            // This is only a note. OperationalPeriod already uses DataContratacao when DataInicio
            // is empty, so the contract is still taken.
            if (source.Day("DataInicio") is null)
            {
                issues.Add(new("Contrato", source.Int("id"), "DataInicio ausente; foi utilizada a DataContratacao explicitamente registada."));
            }

            operationalSources.Add(new(employee, source));
        }

        // Every loaded contract that was not chosen counts as historical. For example, 12
        // contracts for the selected employees with 5 chosen gives 7.
        int excludedContracts = contracts.Count - operationalSources.Count;
        if (operationalSources.Count == 0)
        {
            int historyCreated = laborPlan.ContractsToCreate;
            int absencesCreated = laborPlan.AbsencesToCreate;
            int absencesUpdated = laborPlan.AbsencesToUpdate;
            // A null actor means a plan-only run, so the planned labor-history counts are reported
            // instead of applied ones.
            if (actor is not null)
            {
                var applied = await ApplyLaborHistoryAsync(db, tx, actor, laborPlan, token);
                historyCreated = applied.ContractsCreated;
                absencesCreated = applied.AbsencesCreated;
                absencesUpdated = applied.AbsencesUpdated;
            }

            return new(selected.Count, 0, 0, 0, 0, 0, issues)
            {
                UnselectedEmployeesIgnored = unselectedEmployees,
                HistoricalContractsExcluded = excludedContracts,
                EmploymentHistoryRecords = laborPlan.Contracts.Count,
                EmploymentHistoryCreated = historyCreated,
                UnjustifiedAbsenceEvidenceRecords = laborPlan.Absences.Count,
                UnjustifiedAbsenceEvidenceCreated = absencesCreated,
                UnjustifiedAbsenceEvidenceUpdated = absencesUpdated
            };
        }

        // Existing C# types, rubrics and contracts are keyed by id so that map entries can be
        // checked against real records.
        var targetTypes = (await Load<HrContractType>(db, tx, null, token: token)).ToDictionary(row => row.Id);
        var targetRubrics = (await Load<HrRubric>(db, tx, null, token: token)).ToDictionary(row => row.Id);
        var targetContracts = (await Load<HrContract>(db, tx, null, token: token)).ToDictionary(row => row.Id);
        var rawTypeRows = await LegacyRows(db, tx, "SELECT * FROM rhcontratos ORDER BY id", token, null,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "HorarioAlmocoFim", "HorarioAlmocoInicio", "HorarioInicio", "HorarioSaida"
            });
        // VB6 contract types and rubrics are keyed by their VB6 ids. ToDictionary throws on a
        // repeated id.
        var rawTypes = rawTypeRows.ToDictionary(row => row.Int("id"));
        var rowsByTable = await LegacyRows(db, tx, "SELECT * FROM rh_rubricas ORDER BY ID", token);
        var rawRubrics = rowsByTable.ToDictionary(row => row.Int("ID"));
        var rawFormulas = await LegacyRows(db, tx, """
            SELECT id,idRubrica,Operacao1,Operacao2,Valor1,Valor2,CAST(DataIni AS CHAR) DataIni,CAST(DataFim AS CHAR) DataFim
            FROM rhrubricasformulas ORDER BY id
            """, token);
        var scope = new LegacyMigrationScope { today = today, links = links, issues = issues, targetTypes = targetTypes, targetRubrics = targetRubrics,
            targetContracts = targetContracts, employees = employees, rawRubrics = rawRubrics, db = db, tx = tx, token = token };
        // Formula rows whose rubric no longer exists are dropped before grouping by rubric id.
        scope.formulas = rawFormulas.Where(row => rawRubrics.ContainsKey(row.Int("idRubrica"))).ToLookup(row => row.Int("idRubrica"));
        // Rubric codes are looked up case-insensitively, and rows with an empty code cannot be
        // found by code.
        scope.codeLookup = rawRubrics.Values.Where(row => row.Str("RUBRICA").Length > 0)
            .ToLookup(row => row.Str("RUBRICA"), StringComparer.OrdinalIgnoreCase);
        scope.stages = [];
        scope.virtualId = long.MaxValue / 2;
        var alreadyImported = new List<HrContract>();
        var pending = new List<OperationalSource>();
        // Contracts that already have a map entry are never converted again. They are reused when
        // the entry still matches, and only reported otherwise.
        foreach (var key in operationalSources)
        {
            int sourceId = key.Contract.Int("id");
            if (links.TryGetValue(("Contrato", sourceId), out long linkedId))
            {
                // A mapped contract is reused only if the target record exists, belongs to the
                // same employee and carries the same VB6 id.
                if (targetContracts.TryGetValue(linkedId, out var existing) &&
                    existing.EmployeeId == key.Employee.Id && existing.LegacyId == sourceId)
                {
                    alreadyImported.Add(existing);
                }
                else
                {
                    issues.Add(new("Contrato", sourceId, "O mapa do contrato diverge da ficha C#. Foi preservado e não foi criada outra versão."));
                }
            }
            else
            {
                pending.Add(key);
            }
        }

        // Types are collected only from pending contracts, since already-imported contracts keep
        // the type they were saved with.
        var neededTypeSourceIds = pending.Select(row => row.Contract.Int("idTipoContrato")).ToHashSet();
        var neededRubricSources = new HashSet<int>();
        scope.badTypeIds = [];
        foreach (int typeId in neededTypeSourceIds)
        {
            // A zero, negative or unknown type id marks the type as bad, and pending contracts
            // that use it are skipped later.
            if (typeId <= 0 || !rawTypes.TryGetValue(typeId, out var rawType))
            {
                scope.badTypeIds.Add(typeId);
                issues.Add(new("Tipo de contrato", typeId, "O tipo do contrato actual não está disponível."));
                continue;
            }

            foreach (string field in ContractRubricFields)
            {
                // An HrException from LegacyRubricId on one field marks the type as bad but does
                // not stop the remaining fields or types.
                try
                {
                    if (scope.LegacyRubricId(rawType.Str(field)) is int rubricId)
                    {
                        neededRubricSources.Add(rubricId);
                    }
                }
                catch (HrException ex)
                {
                    scope.badTypeIds.Add(typeId);
                    issues.Add(new("Tipo de contrato", typeId, ex.Message));
                }
            }
        }

        // Rubrics flagged OBRIGATORIO that apply to at least one run kind are required for every
        // new contract.
        var stageableRubrics = rawRubrics.Values.Where(row => row.Flag("OBRIGATORIO") && RunKinds(row).Length > 0);
        int[] requiredRubrics = stageableRubrics.Select(row => row.Int("ID")).ToArray();
        if (operationalSources.Count > 0)
        {
            neededRubricSources.UnionWith(requiredRubrics);
        }

        scope.rubricOrder = [];
        scope.visited = [];
        scope.visiting = [];
        scope.blocked = [];
        // Needed rubrics are visited in ascending VB6 id. The order left in scope.rubricOrder then
        // drives the import loop below.
        foreach (int rubricSource in neededRubricSources.Order())
        {
            scope.Visit(rubricSource);
        }

        scope.importedRubrics = [];
        foreach (int rubricSource in scope.rubricOrder)
        {
            // A rubric already linked through the map is reused and never rebuilt.
            var imported = scope.LinkedRubric(rubricSource);
            if (imported is not null)
            {
                scope.importedRubrics.Add(rubricSource, imported);
                continue;
            }

            var raw = rawRubrics[rubricSource];
            string code = raw.Str("RUBRICA");
            // An empty code or the reserved VENCIMENTO code is replaced by the VB6 id. For
            // example, rubric 17 becomes VB6-R17.
            if (code.Length == 0 || code.Equals("VENCIMENTO", StringComparison.OrdinalIgnoreCase))
            {
                code = "VB6-R" + rubricSource.ToString(CultureInfo.InvariantCulture);
            }

            string cd = raw.Str("CD").ToUpperInvariant();
            // CD is compared in upper case: C is an earning, D or A a deduction, X an exemption,
            // and anything else, including empty, is informational.
            var kind = cd switch { "C" => HrRubricKind.Earning, "D" or "A" => HrRubricKind.Deduction, "X" => HrRubricKind.Exemption, _ => HrRubricKind.Information };
            // Only earnings and exemptions can be subject to IRT or social security. Deductions
            // and informational rubrics always get false for both.
            bool discounted = kind is HrRubricKind.Earning or HrRubricKind.Exemption;
            var rubric = new HrRubric(
                code,
                First(raw.Str("NOME"), raw.Str("DESCRICAO"), code),
                kind,
                discounted && raw.Flag("DescontosIRT"),
                discounted && raw.Flag("DescontosSS"),
                0,
                "",
                true)
            {
                // The formula steps come from the lookup, which yields an empty sequence for a
                // rubric with no formula rows.
                LegacyId = rubricSource,
                LegacyFormula = scope.formulas[rubricSource].Select(row =>
                    new HrLegacyFormulaStep(row.Int("id"), row.Str("Operacao1"), row.Int("Valor1"),
                        row.Str("Operacao2"), row.Int("Valor2"), row.Day("DataIni"), row.Day("DataFim"))).ToArray(),
                RunKinds = RunKinds(raw),
                UsesRunKinds = true,
                Required = raw.Flag("OBRIGATORIO"),
                ExemptsSalary = raw.Flag("Salario") && kind == HrRubricKind.Exemption,
                FixedValue = raw.Flag("Fixo") ? raw.OptionalValue("ValorFixo") : null
            };
            // A null result leaves the rubric out of importedRubrics. As a result, the
            // required-rubric check below then rejects every new contract that depends on it.
            var resolved = await scope.ResolveOrStageAsync("Rubrica", rubricSource, rubric, targetRubrics);
            if (resolved is not null)
            {
                scope.importedRubrics.Add(rubricSource, resolved);
            }
        }

        var targetTypeIdsBySource = new Dictionary<int, HrContractType>();
        // Types are built in ascending VB6 id. A type is fixed-term when Termo starts with "Termo
        // Certo"; for example, type 4 gets the code VB6-T4.
        foreach (int typeId in neededTypeSourceIds.Where(id => !scope.badTypeIds.Contains(id)).Order())
        {
            var row = rawTypes[typeId];
            var type = new HrContractType(
                "VB6-T" + typeId.ToString(CultureInfo.InvariantCulture),
                First(row.Str("Descricao"), row.Str("Tipo")),
                row.Str("Termo").StartsWith("Termo Certo", StringComparison.OrdinalIgnoreCase))
            {
                ExpiryAlertDays = row.Int("DiasAlertaFim"),
                TrialDays = row.Int("PeriodoExperiencia")
            };
            var resolved = await scope.ResolveOrStageAsync("Tipo de contrato", typeId, type, targetTypes);
            if (resolved is not null)
            {
                targetTypeIdsBySource.Add(typeId, resolved);
            }
        }

        var convertedNew = new List<(HrContract Contract, int TypeSourceId)>();
        foreach (var pendingContract in pending)
        {
            int sourceId = pendingContract.Contract.Int("id");
            int typeId = pendingContract.Contract.Int("idTipoContrato");
            // A contract whose type was rejected or not resolved is skipped without adding a new
            // issue.
            if (!targetTypeIdsBySource.TryGetValue(typeId, out var targetType))
            {
                continue;
            }

            try
            {
                // Every required rubric must have been imported before any contract is created, so
                // one missing rubric blocks all new contracts.
                Require(requiredRubrics.All(scope.importedRubrics.ContainsKey), "Uma rubrica obrigatória ou uma dependência está incompleta. O contrato não foi criado.");
                var contract = BuildOperationalContract(pendingContract.Contract, pendingContract.Employee, targetType,
                    rawTypes[typeId], scope.ImportedRubricId);
                var resolved = await scope.ResolveOrStageAsync("Contrato", sourceId, contract, targetContracts);
                if (resolved is not null)
                {
                    convertedNew.Add((resolved, typeId));
                }
            }
            catch (HrException ex)
            {
                issues.Add(new("Contrato", sourceId, ex.Message));
            }
        }

        // The reported totals cover reused and newly staged contracts together.
        var converted = alreadyImported.Concat(convertedNew.Select(row => row.Contract)).ToArray();
        var neededTypeIds = converted.Select(row => row.TypeId).ToHashSet();
        var neededRubricIds = converted.SelectMany(ContractRubricIds).ToHashSet();
        // Required rubrics and the rubrics named by each new contract's VB6 type are counted as
        // needed only when at least one contract was converted.
        if (converted.Length > 0)
        {
            foreach (int rubricSource in requiredRubrics)
            {
                if (scope.importedRubrics.TryGetValue(rubricSource, out var required))
                {
                    neededRubricIds.Add(required.Id);
                }
            }

            foreach (var row in convertedNew)
            {
                foreach (string field in ContractRubricFields)
                {
                    if (scope.LegacyRubricId(rawTypes[row.TypeSourceId].Str(field)) is int rubricSource &&
                        scope.importedRubrics.TryGetValue(rubricSource, out var source))
                    {
                        neededRubricIds.Add(source.Id);
                    }
                }
            }
        }

        // Existing and imported rubrics are merged by id. DistinctBy keeps the first occurrence,
        // so the stored version wins over an imported one with the same id.
        var allRubrics = targetRubrics.Values.Concat(scope.importedRubrics.Values).DistinctBy(row => row.Id).ToDictionary(row => row.Id);
        var queue = new Queue<long>(neededRubricIds);
        // Breadth-first closure over formula dependencies, following only steps whose first
        // operation normalizes to + or -. Add returning false stops a rubric from being queued
        // twice, so cycles end.
        while (queue.TryDequeue(out long rubricId))
        {
            if (!allRubrics.TryGetValue(rubricId, out var rubric)) continue;
            foreach (int dependency in rubric.LegacyFormula
                .Where(row => HrLegacyFormula.Normalize(row.FirstOperation) is "+" or "-")
                .SelectMany(FormulaDependencies))
            {
                // A dependency is followed only when exactly one known rubric carries that VB6 id.
                // Ambiguous or unknown ones are dropped.
                var source = allRubrics.Values.Where(row => row.LegacyId == dependency).ToArray();
                if (source.Length == 1 && neededRubricIds.Add(source[0].Id))
                {
                    queue.Enqueue(source[0].Id);
                }
            }
        }

        // Only records the scope marked as new are saved. New fiscal tables are appended using
        // their position as the source id.
        var staged = scope.stages.Values.Where(row => row.IsNew).ToList();
        var fiscal = await PrepareOperationalFiscal(db, tx, access, converted, issues, token);
        staged.AddRange(fiscal.New.Select((row, index) => new MigrationRecord("Tabela IRT", index, row)));
        // The fingerprint hashes the eligible employees, the chosen contracts, each staged
        // record's JSON and the history counts. Any change in the plan therefore changes the hex
        // string.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            Eligible = selected.Keys.Order(),
            Current = operationalSources.Select(row => row.Contract.Int("id")),
            Records = staged.Select(row => new { row.Kind, row.SourceId, Data = JsonSerializer.Serialize(row.Record, row.Record.GetType(), Json) }),
            History = laborPlan.Contracts.Count,
            Absences = laborPlan.Absences.Count
        }, Json))));
        int createdHistory = laborPlan.ContractsToCreate;
        int createdAbsences = laborPlan.AbsencesToCreate;
        int updatedAbsences = laborPlan.AbsencesToUpdate;
        if (actor is not null)
        {
            var localIds = new Dictionary<long, long>();
            // OrderBy is stable: types and rubrics are saved first (0), then fiscal tables (1),
            // then contracts (2). This way, contract references already have real ids in localIds
            // when they are rewritten.
            foreach (var row in staged.OrderBy(row => row.Record is HrContract ? 2 : row.Record is HrFiscalPolicy ? 1 : 0))
            {
                var record = ResolveMigrationIds(row.Record, localIds);
                long created = record switch
                {
                    HrContractType type => await Save(db, tx, actor, access, type, token),
                    HrRubric rubric => await Save(db, tx, actor, access, rubric, token),
                    HrContract contract => await Save(db, tx, actor, access, contract, token),
                    HrFiscalPolicy policy => await Save(db, tx, actor, access, policy, token),
                    _ => throw new HrException("Tipo de configuração não autorizado na migração operacional.")
                };
                // Keyed by the provisional id, so later records that refer to it are rewritten to
                // the saved id.
                localIds[row.Record.Id] = created;
                // Fiscal tables have no VB6 origin, so they are not written to the legacy map.
                if (row.Record is not HrFiscalPolicy)
                {
                    await Execute(db, tx, "INSERT INTO zenvitor_hr_legacy_map(source_kind,source_id,record_id) VALUES(@kind,@source,@id)",
                        new { kind = row.Kind, source = row.SourceId, id = created }, token);
                }
            }

            // The labor history is applied only after the operational records are saved, within
            // the same transaction.
            var applied = await ApplyLaborHistoryAsync(db, tx, actor, laborPlan, token);
            createdHistory = applied.ContractsCreated;
            createdAbsences = applied.AbsencesCreated;
            updatedAbsences = applied.AbsencesUpdated;
        }

        return new(
            selected.Count,
            neededTypeIds.Count,
            converted.Length,
            neededRubricIds.Count,
            neededRubricIds.Where(allRubrics.ContainsKey).Sum(id => allRubrics[id].Required ? 1 : 0),
            fiscal.Total,
            issues)
        {
            ContractsCreated = convertedNew.Count,
            ExistingContracts = alreadyImported.Count,
            ContractTypesCreated = staged.Count(row => row.Record is HrContractType),
            RubricsCreated = staged.Count(row => row.Record is HrRubric),
            FiscalPoliciesCreated = fiscal.New.Count,
            HistoricalContractsExcluded = excludedContracts,
            UnselectedEmployeesIgnored = unselectedEmployees,
            EmploymentHistoryRecords = laborPlan.Contracts.Count,
            EmploymentHistoryCreated = createdHistory,
            UnjustifiedAbsenceEvidenceRecords = laborPlan.Absences.Count,
            UnjustifiedAbsenceEvidenceCreated = createdAbsences,
            UnjustifiedAbsenceEvidenceUpdated = updatedAbsences,
            PlanFingerprint = fingerprint
        };
    }

    /// <summary>
    /// A VB6 contract is operational when it has started by today (the hiring date standing in for
    /// a missing start) and neither its end nor its termination is before today.
    /// </summary>
    private static bool OperationalPeriod(LegacyRow row, DateOnly today)
        => (row.Day("DataInicio") ?? row.Day("DataContratacao")) is { } start && start <= today
            && (row.Day("DataFim") is not { } end || end >= today) && (row.Day("DataDemissao") is not { } left || left >= today);

    /// <summary>
    /// The VB6 rubrics a formula step reads: its positive operands (negative ones are variables).
    /// </summary>
    private static IEnumerable<int> FormulaDependencies(HrLegacyFormulaStep step)
        => new[] { step.FirstOperand, step.SecondOperand }.Where(operand => operand > 0).Distinct();

    /// <summary>
    /// The fiscal tables this year's payroll needs for the groups the migrated contracts withhold
    /// under. A group without one gets the copy of its latest earlier table, as the yearly copy
    /// plans it; a group with no table at all is reported.
    /// </summary>
    private static async Task<MigrationFiscalPlan> PrepareOperationalFiscal(DbConnection db, DbTransaction tx, HrAccess access,
        IReadOnlyList<HrContract> contracts, List<HrLegacyMigrationIssue> issues, CancellationToken token)
    {
        // The year comes from the payroll clock, not from the contracts.
        var year = PayrollCalculation.Today.Year;
        // Only contracts that withhold IRT or INSS add their fiscal group.
        var groups = contracts.Where(item => item.WithholdIrt || item.WithholdInss).Select(item => item.FiscalGroup).ToHashSet();
        // Planned yearly copies are kept only for Angola and only for the groups that are needed.
        var copies = (await PlanFiscalPolicyCopy(db, tx, access, year, token)).Select(item => item.Policy)
            .Where(item => item.Country == HrFiscalPolicy.Angola && groups.Contains(item.Group)).ToArray();
        // A group is covered if an Angola table for this year already exists or if a copy is
        // planned for it.
        var covered = (await Load<HrFiscalPolicy>(db, tx, token: token)).Where(item => item.Country == HrFiscalPolicy.Angola && item.Year == year)
            .Concat(copies).Select(item => item.Group).ToHashSet();
        // Each uncovered group is reported in ascending order with a placeholder source id of
        // zero.
        foreach (var group in groups.Where(group => !covered.Contains(group)).Order())
            issues.Add(new("Tabela IRT", 0, $"Falta a tabela de IRT de {year} do grupo {group}. Importe-a antes de processar."));
        // Total is the number of groups needed, not the number of tables created.
        return new(copies, groups.Count);
    }

    /// <summary>
    /// Staged records carry provisional ids; once saved, their references take the real ids.
    /// </summary>
    private static HrRecord ResolveMigrationIds(HrRecord record, IReadOnlyDictionary<long, long> localIds)
    {
        // Ids absent from the map, such as those of records already stored, are returned
        // unchanged.
        long Map(long id) => localIds.GetValueOrDefault(id, id);
        long? Optional(long? id) => id is { } value ? Map(value) : null;
        // Every record gets Id 0 so that Save inserts it. Only contracts have their type and
        // rubric references rewritten, including the rubrics of each recurring item and benefit.
        return record is HrContract contract
            ? contract with
            {
                Id = 0, TypeId = Map(contract.TypeId), FamilyRubricId = Optional(contract.FamilyRubricId),
                CommissionRubricId = Optional(contract.CommissionRubricId), OvertimeRubricId = Optional(contract.OvertimeRubricId),
                Recurring = contract.Recurring.Select(item => item with { RubricId = Map(item.RubricId) }).ToArray(),
                Benefits = contract.Benefits.Select(item => item with { RubricId = Map(item.RubricId) }).ToArray()
            }
            : record with { Id = 0 };
    }
}
