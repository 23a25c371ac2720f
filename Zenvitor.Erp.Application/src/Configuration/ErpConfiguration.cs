namespace Zenvitor.Erp.Application.Configuration;

/// <summary>
/// The configuration that IErpConfigurationStore (003) loads and saves. No code reads or sets any
/// of its values yet, so it declares none.
/// </summary>
public sealed record ErpConfiguration;
