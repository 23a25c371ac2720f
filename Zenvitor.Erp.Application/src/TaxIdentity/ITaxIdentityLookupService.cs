/*
 * Declares a lookup of a tax identity by country code and NIF, and the record it returns. The
 * status enum has six outcomes, and only Found brings back identity data.
 */
namespace Zenvitor.Erp.Application.TaxIdentity;

public interface ITaxIdentityLookupService
{
    Task<TaxIdentityLookupResult> LookupAsync(string countryCode, string nif, CancellationToken cancellationToken = default);
}

/// <summary>
/// Found is the first member and so has the value 0.
/// </summary>
public enum TaxIdentityLookupStatus { Found,NotFound,NotRegisteredForEuVat,UnsupportedCountry,InvalidInput,Unavailable }

/// <summary>
/// What one lookup returned. The returned identity fields are filled only when Status is Found.
/// </summary>
public sealed record TaxIdentityLookupResult
{
    /// <summary>
    /// An unset Status defaults to 0, which is Found, so a result built without setting Status
    /// reads as Found.
    /// </summary>
    public TaxIdentityLookupStatus Status { get; init; }
    /// <summary>
    /// Every string property defaults to empty rather than null.
    /// </summary>
    public string CountryCode { get; init; } = "";
    public string Nif { get; init; } = "";
    public string Message { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Scope { get; init; } = "";
    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    public string Locality { get; init; } = "";
    public string Province { get; init; } = "";
    public string Country { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    /// <summary>
    /// If left unset, this holds the default DateTimeOffset.
    /// </summary>
    public DateTimeOffset CheckedAtUtc { get; init; }
}
