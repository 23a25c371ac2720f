/*
 * Finds the document types that a set of source documents can be transformed into, and returns an
 * empty list whenever any check fails. It reads catalogs and access rights inside one
 * repeatable-read transaction, loads every source, then keeps only the creatable types that all
 * sources allow.
 */
using System.Data;
using Dapper;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    public async Task<IReadOnlyList<DocumentTypeOption>> GetTransformationTargetsAsync(
        IReadOnlyList<DocumentKey> sources,
        CancellationToken cancellationToken = default)
    {
        // Zero sources or more than 100 return an empty list before a connection opens.
        if (sources.Count is 0 or > 100)
        {
            return Array.Empty<DocumentTypeOption>();
        }

        await using var connection = await _factory.OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead,
            cancellationToken);
        if (!CanEditDrafts)
        {
            return Array.Empty<DocumentTypeOption>();
        }

        var catalogs = await Catalogs(connection, transaction, cancellationToken);
        var documents = new List<CommercialDocument>();
        var access = await ReadAccess(connection, transaction, false, cancellationToken);
        foreach (var sourceKey in sources)
        {
            var sourceType = await ReadDocumentType(connection, transaction, sourceKey, cancellationToken);
            // One unknown or unviewable source empties the whole result rather than being skipped.
            if (!sourceType.HasValue || !access.CanView(sourceType.Value))
            {
                return Array.Empty<DocumentTypeOption>();
            }

            var document = await FindAsync(sourceKey, connection, transaction, false, cancellationToken);
            // Sources linked to a hotel reception stay are rejected the same way.
            if (document is null || document.Header.HotelReceptionStayId is not null)
            {
                return Array.Empty<DocumentTypeOption>();
            }
            documents.Add(document);
        }

        var targetTypes = await LegacyDocumentAccessPolicy.CreationTypesAsync(
            connection,
            transaction,
            access,
            catalogs,
            AccessToday,
            null,
            cancellationToken);
        // A type survives only if every document accepts it, so the result is the intersection of
        // what the sources allow.
        var options = targetTypes.Where(
            targetType => documents.All(
                document => AllowsTarget(
                    document,
                    targetType,
                    catalogs.Types))).ToArray();
        // Only this success path reaches the commit.
        await transaction.CommitAsync(cancellationToken);
        return options;
    }
}
