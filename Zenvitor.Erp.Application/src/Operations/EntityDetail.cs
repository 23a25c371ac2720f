using System;
using System.Data;
using System.Globalization;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Ficha de leitura de uma entidade no operacional.
///
/// Projecta a linha (DataRow) da entidade directamente em campos tipados.
/// </summary>
public sealed record EntityDetail
{
    /// <summary>ID, chave da Lista.</summary>
    public int Id { get; init; }

    /// <summary>Código de leitura exibido na ficha.</summary>
    public string Code { get; init; } = "";

    /// <summary>Nome.</summary>
    public string Name { get; init; } = "";

    /// <summary>FSC / NIF.</summary>
    public string Nif { get; init; } = "";

    /// <summary>País fiscal, por identidade.</summary>
    public int? TaxCountryId { get; init; }

    /// <summary>Sigla do país fiscal, resolvida para exibição.</summary>
    public string TaxCountryCode { get; init; } = "";

    /// <summary>Nome do país fiscal, resolvido para exibição.</summary>
    public string TaxCountryName { get; init; } = "";

    /// <summary>Nacionalidade.</summary>
    public string Nationality { get; init; } = "";

    /// <summary>Telefone.</summary>
    public string Phone { get; init; } = "";

    /// <summary>E-mail.</summary>
    public string Email { get; init; } = "";

    /// <summary>Endereço.</summary>
    public string Address { get; init; } = "";

    /// <summary>Localidade.</summary>
    public string Locality { get; init; } = "";

    /// <summary>Distrito.</summary>
    public string Province { get; init; } = "";

    /// <summary>País (texto).</summary>
    public string Country { get; init; } = "";

    /// <summary>Referência.</summary>
    public string Reference { get; init; } = "";

    /// <summary>Moeda.</summary>
    public string Currency { get; init; } = "";

    /// <summary>Prazo do pagamento.</summary>
    public string PaymentTerms { get; init; } = "";

    /// <summary>Forma do pagamento.</summary>
    public string PaymentMethod { get; init; } = "";

    /// <summary>Desconto.</summary>
    public string Discount { get; init; } = "";

    /// <summary>Tabela de preços.</summary>
    public string PriceTier { get; init; } = "";

    /// <summary>Mostrar saldo, como booleano.</summary>
    public bool? ShowBalance { get; init; }

    /// <summary>Limitar crédito, como booleano.</summary>
    public bool? LimitCredit { get; init; }

    /// <summary>Cartão de consumo, como booleano.</summary>
    public bool? ConsumptionCard { get; init; }

    /// <summary>É cliente, a partir do campo tipo.</summary>
    public bool IsCustomer { get; init; }

    /// <summary>É fornecedor, a partir do campo tipo.</summary>
    public bool IsSupplier { get; init; }

    /// <summary>É terceiro, a partir do campo tipo.</summary>
    public bool IsThirdParty { get; init; }

    /// <summary>Estado, derivado de Estado ('Anulado' = inactivo).</summary>
    public bool? IsActive { get; init; }

    /// <summary>POS activo, como booleano.</summary>
    public bool? PosEnabled { get; init; }

    /// <summary>Crédito activo, como booleano.</summary>
    public bool? CreditEnabled { get; init; }

    /// <summary>Saldo.</summary>
    public decimal? Balance { get; init; }

    /// <summary>Plafond de crédito.</summary>
    public decimal? CreditLimit { get; init; }

    /// <summary>Pontos.</summary>
    public decimal? Points { get; init; }

    /// <summary>Estado pré-preenchível do editor.</summary>
    public EntityEditValues EditValues { get; init; }

    /// <summary>Constrói a ficha a partir de uma linha operacional; colunas ausentes caem em "".</summary>
    public static EntityDetail FromOperationalRow(DataRow row)
    {
        // A null row throws here. The ID column gets no fallback: if it is missing, row["ID"]
        // throws, and if it holds DBNull the Int32 conversion throws. Only the other fields fall
        // back to "".
        ArgumentNullException.ThrowIfNull(row);

        // A leitura traz a forma por omissão (colunas presentes); ausentes caem em "".
        static string Cell(DataRow r, string name) =>
            r.Table.Columns.Contains(name) && !r.IsNull(name)
                ? Convert.ToString(r[name], CultureInfo.CurrentCulture) ?? ""
                : "";

        // Type is read once and tested by ordinal substring, so one row can hold several roles.
        // For example, "Cliente/Fornecedor" sets both IsCustomer and IsSupplier. The test is
        // case-sensitive, so "cliente" sets none. A missing or null Tipo leaves all three flags
        // false.
        var tipo = Cell(row, "Tipo");
        // Status has three outcomes. A missing column, a null or empty text gives IsActive null,
        // not true. Only the exact text "Anulado" gives false. Any other non-empty text, such as
        // "Activo" or "anulado", gives true. Cell converts with the current culture, so non-text
        // columns render by the thread's culture, while ID uses the invariant culture.
        var status = Cell(row, "Estado");

        // O TaxCountryId fica nulo sem país; o ID é chave de leitura obrigatória.
        return new EntityDetail
        {
            Id = Convert.ToInt32(row["ID"], CultureInfo.InvariantCulture),
            Code = Cell(row, "Código"),
            Name = Cell(row, "Nome"),
            Nif = Cell(row, "NIF"),
            Phone = Cell(row, "Telefone"),
            Email = Cell(row, "Email"),
            Address = Cell(row, "Morada"),
            Currency = Cell(row, "Moeda"),
            IsCustomer = tipo.Contains("Cliente", StringComparison.Ordinal),
            IsSupplier = tipo.Contains("Fornecedor", StringComparison.Ordinal),
            IsThirdParty = tipo.Contains("Terceiro", StringComparison.Ordinal),   // Terceiro ≠ Terminal
            IsActive = status.Length != 0
                ? !status.Equals("Anulado", StringComparison.Ordinal)
                : null
        };
    }
}
