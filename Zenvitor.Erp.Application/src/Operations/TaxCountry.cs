/*
 * Holds a tax country and derives its display label from the trimmed code and name.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record TaxCountry(
	int? Id,
	string Code,
	string Name,
	string Nationality)
{
	public string DisplayName
	{
		get
		{
			var iso = Code.Trim();
			var country = Name.Trim();
			if (iso.Length > 0 && country.Length > 0)
				return $"{iso} — {country}";
			if (country.Length > 0)
				return country;
			if (iso.Length > 0)
				return iso;
			// When code and name are both blank, the label falls back to the id.
			return Id is null ? "Origem não definida" : $"País #{Id}";
		}
	}
}
