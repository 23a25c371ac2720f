/*
 * Searches legacy employee records for import and marks each hit with its already-imported
 * employee and a verified seller entity. Inside ReadAsync, it checks edit rights, runs a capped
 * LIKE search, loads all employees keyed by legacy id, and filters entity ids with one batched
 * clientes query.
 */
using System.Data;
using System.Data.Common;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    public Task<IReadOnlyList<HrLegacyEmployee>> FindLegacyEmployeesAsync(
        string search, CancellationToken cancellationToken = default)
    {
        async Task<IReadOnlyList<HrLegacyEmployee>> Action(
            DbConnection db, DbTransaction? tx, HrAccess access)
        {
            Require(access.EditEmployees, "Sem permissão para importar fichas VB6.");
            // The pattern uses '!' as its LIKE escape character. Rows come back sorted by name,
            // then id, so ties keep a stable order, and at most 1000 are returned.
            var rows = await Rows<EmployeeImportSource>(
                db, tx, EmployeeImportSelect + """
                  WHERE r.id>0 AND (r.Nome LIKE @pattern ESCAPE '!' OR r.Numero LIKE @pattern ESCAPE '!' OR r.NIF LIKE @pattern ESCAPE '!')
                 ORDER BY r.Nome,r.id LIMIT 1000
                 """, new { pattern = Pattern(search) }, cancellationToken);
            // An employee counts as imported when its legacy id, which always names an
            // rhfuncionarios row, is this record's.
            var linked = (await Load<HrEmployee>(
                    db, tx, token: cancellationToken))
                .Where(e => e.LegacyId is not null)
                    .ToLookup(e => e.LegacyId);
            // Only positive, distinct entity ids are queried. An id survives only if its clientes
            // row is not annulled and is flagged as employee or third party.
            var sellers = (await Rows<int>(db, tx,
                 "SELECT ID FROM clientes WHERE ID IN @ids AND ID>0 AND COALESCE(ClienteAnulado,0)=0 AND (COALESCE(TIPO_FUNCIONARIO,0)<>0 OR COALESCE(TIPO_TERCEIRO,0)<>0)",
                 new { ids = rows.Select(r => r.LegacyEntityId)
                        .Where(v => v is > 0).Distinct().ToArray() }, cancellationToken))
                .ToHashSet();
            return rows.Select(row =>
            {
                var item = new HrLegacyEmployee(
                    row.Id, row.Code, row.Name, row.TaxId, row.IdentityNumber,
                    ImportBirthDate(row.BirthDateText, [])?.ToDateTime(TimeOnly.MinValue),
                    row.SocialSecurityNumber, row.Address,
                    row.LegacyEntityId is { } seller && sellers.Contains(seller) ? seller : null);
                // LegacyEntityId keeps any positive id even when the seller check rejected it.
                // ImportedEmployeeId is set only when exactly one employee links to the record, so
                // zero or several links leave it null.
                return item with
                {
                    LegacyEntityId = row.LegacyEntityId is > 0 ? row.LegacyEntityId : null,
                    ImportedEmployeeId = linked[row.Id].Count() == 1 ? linked[row.Id].Single().Id : null
                };
            }).ToArray();
        }

        return ReadAsync(Action, cancellationToken);
    }
}
