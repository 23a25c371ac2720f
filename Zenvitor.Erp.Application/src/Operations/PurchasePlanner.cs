/*
 * Checks a purchase-planning filter and, if it passes, builds per-article purchase suggestions
 * from sales, stock lots and offers, plus an ABC ranking of sales value per currency. Build runs
 * Validate first and throws its message, so every later step can assume valid dates and rule. The
 * set of planned articles then limits which ABC rows, lots and offers are returned.
 * LowestInCurrency is called on its own to pick one offer per article.
 */
namespace Zenvitor.Erp.Application.Operations;

public static class PurchasePlanner
{
	public static string? Validate(PurchasePlanningFilter filter, DateOnly today)
	{
		ArgumentNullException.ThrowIfNull(filter);

		// Returns the first failing message or null. The last test rejects a today so close to
		// DateOnly.MaxValue that adding ExpiryDays (at least 1) could overflow, which keeps
		// today.AddDays in Build in range.
		return filter.From.Year < 1000 ||
			   filter.From > filter.To ||
			   filter.To > today
			? "Indique um período de vendas válido, até hoje."
			: filter.PurchasesFrom.Year < 1000 || filter.PurchasesFrom > today
				? "Indique uma data inicial válida para os preços históricos de compra."
				: filter.WarehouseId is <= 0 ||
				  !Enum.IsDefined(filter.Rule) ||
				  filter.ExpiryDays is < 0 or > 3650 ||
				  DateOnly.MaxValue.DayNumber - today.DayNumber <=
				  Math.Max(filter.ExpiryDays, 1)
					? "Seleccione um armazém, uma regra de reposição e um prazo de validade entre 0 e 3 650 dias."
					: null;
	}

	public static PurchasePlan Build(
		PurchasePlanningFilter filter,
		DateOnly today,
		IReadOnlyList<PurchasePlanningArticle> articles,
		IReadOnlyList<PurchaseSales> sales,
		IReadOnlyList<PurchaseStockLot> lots,
		IReadOnlyList<PurchaseOffer> offers)
	{
		var validationError = Validate(filter, today);
		if (validationError is not null)
			throw new ArgumentException(validationError, nameof(filter));

		var expiryThrough = today.AddDays(filter.ExpiryDays);
		var salesByArticle = sales.ToLookup(row => row.ArticleId);
		var lotsByArticle = lots.ToLookup(row => row.ArticleId);

		var items = new List<PurchasePlanItem>();
		foreach (var article in articles)
		{
			var articleSales = salesByArticle[article.Id];
			// Articles whose rows all lack HasSale, or that have no rows, are skipped unless
			// IncludeWithoutSales is set.
			if (!articleSales.Any(row => row.HasSale) && !filter.IncludeWithoutSales)
				continue;

			// A single null quantity makes the total unknown rather than a partial sum; an article
			// with no sales rows sums to 0.
			var salesQuantity = articleSales.Any(row => row.Quantity is null)
				? (decimal?)null
				: articleSales.Sum(row => row.Quantity!.Value);
			var articleLots = lotsByArticle[article.Id];
			var expired = articleLots
				.Where(lot =>
					lot.ExpiryDate is { } expiry &&
					DateOnly.FromDateTime(expiry) < today &&
					lot.Balance > 0)
				.Sum(lot => lot.Balance);
			// The window runs from today through expiryThrough, both inclusive, so it never
			// overlaps the expired lots above.
			var expiring = articleLots
				.Where(lot =>
					lot.ExpiryDate is { } expiry &&
					DateOnly.FromDateTime(expiry) >= today &&
					DateOnly.FromDateTime(expiry) <= expiryThrough &&
					lot.Balance > 0)
				.Sum(lot => lot.Balance);
			var missingExpiry = article.TracksExpiry
				? articleLots
					.Where(lot => lot.ExpiryDate is null && lot.Balance > 0)
					.Sum(lot => lot.Balance)
				: 0m;
			// A null stock makes effectiveStock, available and suggested null through lifted
			// decimal arithmetic.
			decimal? stock = article.TracksStock
				? articleLots.Sum(lot => lot.Balance)
				: null;
			var effectiveStock = stock - expired;
			var available = effectiveStock - (filter.ExcludeExpiring ? expiring : 0m);
			// SalesCoverage with unknown sales gives no target and so no suggestion.
			var proposed = filter.Rule switch
			{
				ReplenishmentRule.Minimum => article.Minimum,
				ReplenishmentRule.Ideal => article.Ideal,
				ReplenishmentRule.SalesCoverage when salesQuantity is { } coverage =>
					Math.Max(0m, coverage),
				_ => null
			};
			// For example, a target of 50 with 30 available suggests 20; with 60 available it
			// suggests 0.
			var suggested = available is { } value && proposed is { } target
				? Math.Max(0m, target - value)
				: (decimal?)null;

			items.Add(new PurchasePlanItem(
				article.Id,
				article.Code,
				article.Description,
				article.Unit,
				salesQuantity,
				stock,
				expired,
				expiring,
				missingExpiry,
				available,
				article.Minimum,
				article.Ideal,
				suggested));
		}

		var included = items.ToDictionary(item => item.ArticleId);
		var abcItems = new List<PurchaseAbcItem>();
		// Only positive net values of planned articles with a non-blank currency are ranked, and
		// each currency is ranked separately.
		foreach (var currencyGroup in sales
			.Where(row =>
				row.NetValue is > 0 &&
				!string.IsNullOrWhiteSpace(row.Currency) &&
				included.ContainsKey(row.ArticleId))
			.GroupBy(row => row.Currency))
		{
			var currencyTotal = currencyGroup.Sum(row => row.NetValue!.Value);
			decimal cumulative = 0;
			foreach (var equalValueRows in currencyGroup
				.GroupBy(row => row.NetValue!.Value)
				.OrderByDescending(group => group.Key))
			{
				// The class comes from the share accumulated before this value group, so rows with
				// equal value share a class. Totals 70, 20 and 10 give shares 0, 0.70 and 0.90, so
				// A, A and B.
				var share = cumulative / currencyTotal;
				var abcClass = share < 0.80m
					? PurchaseAbcClass.A
					: share < 0.95m
						? PurchaseAbcClass.B
						: PurchaseAbcClass.C;
				// Ties are ordered by case-insensitive code, then by id, for a stable result.
				foreach (var row in equalValueRows
					.OrderBy(row => included[row.ArticleId].Code, StringComparer.OrdinalIgnoreCase)
					.ThenBy(row => row.ArticleId))
				{
					var item = included[row.ArticleId];
					cumulative += equalValueRows.Key;
					abcItems.Add(new PurchaseAbcItem(
						item.ArticleId,
						item.Code,
						item.Description,
						currencyGroup.Key,
						equalValueRows.Key,
						equalValueRows.Key / currencyTotal,
						cumulative / currencyTotal,
						abcClass));
				}
			}
		}

		return new PurchasePlan(
			items,
			abcItems,
			lots.Where(lot => lot.Balance > 0 && included.ContainsKey(lot.ArticleId)).ToArray(),
			offers.Where(offer => included.ContainsKey(offer.ArticleId)).ToArray(),
			today,
			expiryThrough);
	}

	public static IReadOnlyDictionary<int, PurchaseOffer> LowestInCurrency(
		IEnumerable<PurchaseOffer> offers,
		string currency)
	{
		// Offers of zero or negative cost are dropped. Currency matches case-insensitively. Ties
		// on cost go to the latest purchase, then to the lowest supplier id.
		return offers
			.Where(offer =>
				offer.UnitCost > 0 &&
				offer.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase))
			.GroupBy(offer => offer.ArticleId)
			.ToDictionary(
				group => group.Key,
				group => group
					.OrderBy(offer => offer.UnitCost)
					.ThenByDescending(offer => offer.PurchasedOn)
					.ThenBy(offer => offer.SupplierId)
					.First());
	}
}
