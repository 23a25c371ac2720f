/*
 * Private records that the hotel service uses to carry reception data: articles, draft links, and
 * a bundle that pairs a reception preview with its document draft, calculation and link.
 */
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    private sealed partial record ReceptionArticle(int Id, string Code, int VatId, decimal? Rate)
    {
        /// <summary>
        /// The parameterless constructor gives zero ids, an empty code and no rate.
        /// </summary>
        public ReceptionArticle() : this(0, "", 0, null)
        {
        }
    }

    private sealed record ReceptionLink(long DraftId, string Snapshot, int? EntityId)
    {
        /// <summary>
        /// The default has a zero draft id, an empty snapshot and no entity.
        /// </summary>
        public ReceptionLink() : this(0L, "", null)
        {
        }
    }

    private sealed record ReceptionDraft(
        HotelReceptionPreview Preview,
        DocumentDraft Draft,
        DocumentPreview Calculation,
        ReceptionLink Link);
}
