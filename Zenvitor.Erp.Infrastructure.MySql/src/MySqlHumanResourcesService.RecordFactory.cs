/*
 * Stores one delegate per HrRecord subtype that builds that record from a RecordRow.
 */
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    static class RecordFactory<T> where T : HrRecord
    {
        /// <summary>
        /// Null until assigned, and each T has its own separate field.
        /// </summary>
        public static Func<RecordRow, T>? Create;
    }
}
