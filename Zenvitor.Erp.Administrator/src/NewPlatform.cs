namespace Zenvitor.Erp.Administrator;

/// <summary>Details entered for a newly created platform.</summary>
internal sealed record NewPlatform(string Name, string TaxNumber, string Warehouse, string Currency, string AdministratorName, string AdministratorLogin);
