namespace Zenvitor.Erp.Application.TaxIdentity;

public interface ITaxIdentityLookupService
{
    Task<TaxIdentityLookupResult> LookupAsync(string countryCode, string nif, CancellationToken cancellationToken = default);
}

/// <summary>
/// Found is 0, so a default status reads as Found.
/// </summary>
public enum TaxIdentityLookupStatus { Found,NotFound,NotRegisteredForEuVat,UnsupportedCountry,InvalidInput,Unavailable }
