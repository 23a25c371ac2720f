/*
 * Describes one catalog item; Status shows "Descontinuado" or "Activo" from Discontinued.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FamilyCatalogItem(int Id, string Code, string Name, string Family, string Subfamily, bool Discontinued)
{
    public string Status => Discontinued ? "Descontinuado" : "Activo";
}
