/*
 * Declares a private nested record holding three long values inside the partial human resources
 * service class.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// Positional record, so its three values are set through the constructor and compared by
    /// value.
    /// </summary>
    private sealed record BenefitHistoryRow(long Vacation, long Thirteenth, long Fourteenth);
}
