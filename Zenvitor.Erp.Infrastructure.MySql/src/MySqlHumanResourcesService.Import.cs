/*
 * Imports a batch of VB6 employee records one at a time, giving each its own WriteAsync call and
 * collecting a success or failure item per record instead of stopping the batch. For each record a
 * seller entity is resolved according to the chosen policy: reuse the linked entity, reuse a match
 * on tax id and name, or create a new row in clientes after checking the EntidadeNovo permission.
 * The helpers receive the caller's connection and transaction, so lookups, inserts and the audit
 * entry all run in that same transaction.
 */
using System.Data.Common;
using System.Globalization;
using Zenvitor.Erp.Application.Operations;
using MySqlConnector;
using static Zenvitor.Erp.Infrastructure.MySql.MySqlHumanResourcesService;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService
{
    /// <summary>
    /// The list must be non-null, hold 1 to 1000 positive ids, and contain no duplicates; for
    /// example [5,5] fails because Distinct().Count() is 1 against Count 2.
    /// </summary>
    public async Task<HrLegacyEmployeeImportResult> ImportLegacyEmployeesAsync(IReadOnlyList<int> employeeIds, HrLegacySellerPolicy sellerPolicy, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(employeeIds);
        Require(Enum.IsDefined(sellerPolicy), "Seleccione uma política de associação ao vendedor válida.");
        Require(employeeIds.Count is > 0 and <= 1000 && employeeIds.All(id => id > 0) && employeeIds.Distinct().Count() == employeeIds.Count, "Seleccione entre 1 e 1.000 funcionários VB6 distintos e com identificadores válidos.");
        var result = new List<HrLegacyEmployeeImportItem>();
        foreach (var id in employeeIds)
        {
            // Cancellation is checked before each record, and OperationCanceledException is
            // rethrown below, so cancelling aborts the whole batch rather than becoming a Failed
            // item.
            token.ThrowIfCancellationRequested();
            // source is not assigned in this method, so the ?? fallbacks put empty code and name
            // into every failure item built here.
            EmployeeImportSource? source = null;
            try
            {
                result.Add(await WriteAsync((db, tx, actor, access) => ImportVb6EmployeeAsync(db, tx, actor, access, id, sellerPolicy, token), token));
            }
            catch (OperationCanceledException) { throw; }
            catch (SellerAssociationFailure ex)
            {
                // Association and HR failures carry their own user-facing message into the item;
                // the other exception types below get fixed messages.
                result.Add(new HrLegacyEmployeeImportItem(id, source?.Code ?? "", source?.Name ?? "", HrLegacyEmployeeImportStatus.Failed, null, null, ex.Message));
            }
            catch (HrException ex)
            {
                result.Add(new HrLegacyEmployeeImportItem(id, source?.Code ?? "", source?.Name ?? "", HrLegacyEmployeeImportStatus.Failed, null, null, ex.Message));
            }
            catch (ArgumentException)
            {
                result.Add(new HrLegacyEmployeeImportItem(id, source?.Code ?? "", source?.Name ?? "", HrLegacyEmployeeImportStatus.Failed, null, null, "Os dados da ficha VB6 não são válidos para importar. Confira a identificação e os limites dos campos."));
            }
            catch (OverflowException)
            {
                result.Add(new HrLegacyEmployeeImportItem(id, source?.Code ?? "", source?.Name ?? "", HrLegacyEmployeeImportStatus.Failed, null, null, "Um valor da ficha VB6 excede os limites suportados."));
            }
            catch (DbException)
            {
                result.Add(new HrLegacyEmployeeImportItem(id, source?.Code ?? "", source?.Name ?? "", HrLegacyEmployeeImportStatus.Failed, null, null, "Não foi possível confirmar esta importação. Confira a ligação e os acessos MySQL; repita a ficha para verificar o resultado sem duplicar."));
            }
            catch (InvalidOperationException)
            {
                result.Add(new HrLegacyEmployeeImportItem(id, source?.Code ?? "", source?.Name ?? "", HrLegacyEmployeeImportStatus.Failed, null, null, "Não foi possível confirmar a sessão ou a operação de importação. Actualize a ligação e tente novamente."));
            }
        }
        return new HrLegacyEmployeeImportResult(result);
    }

    /// <summary>
    /// Returns null when no row matches; SingleOrDefault throws InvalidOperationException if more
    /// than one does, and the r.id&gt;0 filter excludes zero or negative ids.
    /// </summary>
    private static async Task<EmployeeImportSource?> EmployeeImportSourceAsync(DbConnection db, DbTransaction? tx, int id, CancellationToken token)
        => (await Rows<EmployeeImportSource>(db, tx, EmployeeImportSelect + " WHERE r.id=@id AND r.id>0", new { id }, token)).SingleOrDefault();

    /// <summary>
    /// Stores the legacy-to-new mapping with source_kind fixed to "Funcionário"; the result is the
    /// value returned by Execute.
    /// </summary>
    private static Task<int> MapImportedEmployee(DbConnection db, DbTransaction tx, int id, long target, CancellationToken token)
        => Execute(db, tx, "INSERT INTO zenvitor_hr_legacy_map(source_kind,source_id,record_id) VALUES(@kind,@id,@target)", new { kind = "Funcionário", id, target }, token);

    /// <summary>
    /// Access is re-read inside the transaction, and the extra seller-creation check runs only when
    /// sellerCreated is true.
    /// </summary>
    private async Task RequireImportAccess(DbConnection db, DbTransaction? tx, OperatorProfile actor, bool sellerCreated, CancellationToken token)
    {
        Require((await Access(db, tx, actor, true, token)).EditEmployees, "O perfil deixou de autorizar a importação de funcionários. A ficha não foi confirmada.");
        if (sellerCreated) await RequireSellerCreationAccess(db, tx, actor, token);
    }

    /// <summary>
    /// Null text yields null with no warning. Text that fails invariant parsing, has a year outside
    /// 1900–2199, or falls after PayrollCalculation.Today yields null plus a warning; for example
    /// "2150-01-01" parses and is in range but is future, so it is rejected.
    /// </summary>
    private static DateOnly? ImportBirthDate(string? text, List<string> warnings)
    {
        if (text is null) return null;
        if (text is not null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) && value.Year is >= 1900 and <= 2199 && DateOnly.FromDateTime(value) <= PayrollCalculation.Today) return DateOnly.FromDateTime(value);
        warnings.Add("A data de nascimento VB6 é inválida ou futura e ficou por preencher para revisão.");
        return null;
    }

    private async Task<ImportSeller> ResolveImportSeller(DbConnection db, DbTransaction tx, EmployeeImportSource source, IReadOnlyList<HrEmployee> employees, HrLegacySellerPolicy policy, OperatorProfile actor, CancellationToken token)
    {
        try
        {
            // Only a positive linked id is tried; if that entity row is missing, resolution falls
            // through to the policy check.
            if (source.LegacyEntityId is { } legacyId && legacyId > 0)
            {
                var linked = (await ImportSellers(db, tx, "ID=@id", new { id = source.LegacyEntityId }, token)).SingleOrDefault();
                if (linked is not null) { CheckImportSeller(linked, employees); return new ImportSeller(linked.Id, false, ""); }
            }
            // Any policy other than CreateIfMissing stops here, so
            // IgnoreAssociationErrors never reaches seller creation.
            if (policy != HrLegacySellerPolicy.CreateIfMissing) throw new SellerAssociationFailure("A ficha VB6 não tem uma associação disponível a um vendedor activo.");
            // With a non-empty tax id, zero matches goes on to creation, one match must also share
            // the name, and several matches fail. With an empty tax id, any entity of the same
            // trimmed name blocks creation.
            var taxId = source.TaxId.Trim();
            if (taxId.Length > 0)
            {
                var matches = await ImportSellers(db, tx, "TRIM(NIF)=@nif", new { nif = taxId }, token);
                if (matches.Count > 1) throw new SellerAssociationFailure("O NIF identifica várias entidades. Reveja a associação; não foi criado outro vendedor.");
                if (matches.Count == 1)
                {
                    var existing = matches[0];
                    // The names are compared after trimming and ignoring case, so "Ana " and "ana"
                    // count as the same person.
                    if (!existing.Name.Trim().Equals(source.Name.Trim(), StringComparison.OrdinalIgnoreCase)) throw new SellerAssociationFailure("Existe uma entidade com este NIF e outro nome. Confirme a identidade antes de importar.");
                    CheckImportSeller(existing, employees); return new ImportSeller(existing.Id, false, "Foi reutilizado o vendedor activo com a mesma identificação e nome.");
                }
            }
            else if ((await ImportSellers(db, tx, "TRIM(NOME)=@name", new { name = source.Name.Trim() }, token)).Count > 0)
                throw new SellerAssociationFailure("Já existe uma entidade com este nome e falta o NIF para identificar inequivocamente o vendedor. Não foi criada uma cópia.");
            return await CreateImportSeller(db, tx, source, actor, token);
        }
        catch (SellerAssociationFailure ex) when (policy == HrLegacySellerPolicy.IgnoreAssociationErrors)
        {
            // This filter catches association failures only under IgnoreAssociationErrors and
            // returns no seller id. Under other policies the exception propagates to the batch
            // loop, which records a Failed item.
            return new ImportSeller(null, false, "Associação ao vendedor ignorada: " + ex.Message + " A referência à entidade VB6 foi preservada.");
        }
    }

    private static void CheckImportSeller(ImportSellerRow seller, IReadOnlyList<HrEmployee> employees)
    {
        // The entity must have Inactive equal to 0 and at least one of the employee or third-party
        // flags non-null and non-zero. It must also not already be the SellerId of any employee in
        // the list.
        if (seller.Inactive != 0 || ((seller.EmployeeFlag is null or 0) && (seller.ThirdPartyFlag is null or 0))) throw new SellerAssociationFailure("A entidade associada não é um vendedor activo de funcionários/terceiros.");
        if (employees.Any(employee => employee.SellerId == seller.Id)) throw new SellerAssociationFailure("A ficha de vendedor já está vinculada a outro funcionário. Não foi criada uma ficha duplicada.");
    }

    /// <summary>
    /// condition is concatenated into the SQL, and the callers here pass fixed text with
    /// parameters. LIMIT 3 is enough to tell zero, one and many apart, with rows ordered by ID.
    /// </summary>
    private static Task<IReadOnlyList<ImportSellerRow>> ImportSellers(DbConnection db, DbTransaction? tx, string condition, object args, CancellationToken token)
        => Rows<ImportSellerRow>(db, tx, "SELECT ID Id,COALESCE(CODIGO,'') Code,COALESCE(NOME,'') Name,COALESCE(NIF,'') TaxId,ClienteAnulado Inactive,TIPO_FUNCIONARIO EmployeeFlag,TIPO_TERCEIRO ThirdPartyFlag FROM clientes WHERE ID>0 AND (" + condition + ") ORDER BY ID LIMIT 3", args, token);

    private static async Task RequireSellerCreationAccess(DbConnection db, DbTransaction? tx, OperatorProfile actor, CancellationToken token)
    {
        var additionalProfiles = await LegacyProfileAssignments.ReadAdditionalAsync(db, tx, actor.Id, true, token);
        // Counts EntidadeNovo permission rows on the user's primary profile or any additional
        // profile. The user must match the actor's id and trimmed login, with LOGIN_TIPO 0,
        // OPTACESSO between 0 and 2, and a non-zero primary profile.
        Require(await Scalar<int>(db, tx, @"SELECT COUNT(*) FROM utilizador u JOIN utilizador_perfil primary_profile ON primary_profile.ID=u.PERFIL
JOIN utilizador_perfil p ON (p.ID=primary_profile.ID OR p.ID IN @additionalProfiles)
JOIN navegador_permissoes np ON np.UTILIZADOR_PERFIL=p.ID AND np.CHAVE='EntidadeNovo'
WHERE u.ID=@Id AND TRIM(u.LOGIN_NOME)=@login AND u.LOGIN_TIPO=0 AND u.OPTACESSO IN(0,1,2) AND primary_profile.ID<>0",
            new { actor.Id, login = actor.Login.Trim(), additionalProfiles }, token) > 0,
            "O perfil actual não tem permissão de Novo em Entidades para criar a ficha de vendedor. Importe sem associação ou solicite essa permissão no Administrador.");
    }

    private async Task<ImportSeller> CreateImportSeller(DbConnection db, DbTransaction tx, EmployeeImportSource source, OperatorProfile actor, CancellationToken token)
    {
        await RequireSellerCreationAccess(db, tx, actor, token);
        var name = source.Name.Trim();
        var taxId = source.TaxId.Trim();
        // Identification fields are validated instead of truncated, and the address is limited to
        // 255 characters.
        Require(name.Length > 0 && name.Length <= 100 && taxId.Length <= 25 && source.Address.Length <= 255, "Para criar o vendedor, o nome deve ter até 100 caracteres e o NIF até 25. Não foram truncados dados de identificação.");
        // The code is derived from the VB6 id, for example 42 gives "RH-VB6-42", and it must not
        // already exist.
        var code = "RH-VB6-" + source.Id.ToString(CultureInfo.InvariantCulture);
        Require((await ImportSellers(db, tx, "CODIGO=@code", new { code }, token)).Count == 0, "O código reservado ao vendedor VB6 já está utilizado. Reveja a associação.");
        // The new ID is MAX(ID)+1. An empty table gives NULL, so 0 is used and the first ID
        // becomes 1; the range check and the checked cast prevent overflow past int.MaxValue.
        var lastId = await Scalar<long?>(db, tx, "SELECT MAX(ID) FROM clientes", null, token) ?? 0;
        Require(lastId >= 0 && lastId < int.MaxValue, "A sequência de entidades não permite criar este vendedor.");
        var id = checked((int)lastId + 1);
        // TIPO_FUNCIONARIO and TIPO_TERCEIRO are set to -1, a non-zero value that satisfies
        // CheckImportSeller's flag test.
        await Execute(db, tx, @"INSERT INTO clientes(ID,CODIGO,NOME,NIF,M_Morada,TIPO_ID,TIPO_FUNCIONARIO,TIPO_TERCEIRO,
    RH_MOSTRANALISTAVENDEDORES,AvisosVenc,ClienteAnulado,LimitarCredito,DataCriacao,DATA_ultima_alteracao)
VALUES(@id,@code,@name,@nif,@address,NULL,-1,-1,-1,0,0,0,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)", new { id, code, name, nif = taxId, address = source.Address }, token);
        // The audit row is written in the same transaction as the insert.
        await Audit(db, tx, actor, "Criar vendedor VB6", id, $"Entidade={id}; funcionário VB6={source.Id}; código={code}", token);
        return new ImportSeller(id, true, "Foi criada uma ficha de vendedor própria para este funcionário; a origem VB6 não foi alterada.");
    }
}
