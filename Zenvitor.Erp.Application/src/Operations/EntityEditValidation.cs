/*
 * Checks an edited entity against its original values and returns the first failing rule's
 * Portuguese message, or null when every check passes. The name must always be non-blank. The
 * other rules check a field only when its value differs from the original by ordinal comparison,
 * so unchanged legacy values that break a rule are kept as they are. The checks run in a fixed
 * order: lengths, NIF, e-mail, discount, credit limit, then the yes/no options.
 */
namespace Zenvitor.Erp.Application.Operations;

public static class EntityEditValidation
{
    public static string? Validate(EntityEditValues original, EntityEditValues values)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(values);

        if (string.IsNullOrWhiteSpace(values.Name))
            return "Indique o nome da entidade.";

        foreach (var rule in new[]
        {
            (Name: "nome", Original: original.Name, Next: values.Name, Limit: 100),
            (Name: "NIF", Original: original.Nif, Next: values.Nif, Limit: 25),
            (Name: "telefone", Original: original.Phone, Next: values.Phone, Limit: 255),
            (Name: "e-mail", Original: original.Email, Next: values.Email, Limit: 255),
            (Name: "morada", Original: original.Address, Next: values.Address, Limit: 255),
            (Name: "referência", Original: original.Reference, Next: values.Reference, Limit: 255),
            (Name: "moeda", Original: original.CurrencyCode, Next: values.CurrencyCode, Limit: 3)
        })
        {
            // A changed field set to null also fails here with the length message. For example,
            // CurrencyCode changed from "AOA" to "EURO" gives 4 > 3, which returns "O campo moeda
            // admite até 3 caracteres."
            if (!string.Equals(rule.Original, rule.Next, StringComparison.Ordinal) && (rule.Next is null || rule.Next.Length > rule.Limit))
                return $"O campo {rule.Name} admite até {rule.Limit} caracteres.";
        }

        // A null NIF was already caught by the length loop, so this only adds the rejection of a
        // changed NIF that is empty or whitespace.
        if (!string.Equals(values.Nif, original.Nif, StringComparison.Ordinal) && string.IsNullOrWhiteSpace(values.Nif))
            return "Indique o NIF da entidade.";

        if (!string.Equals(values.Email, original.Email, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(values.Email)
            && (values.Email.Contains('\r') || values.Email.Contains('\n')
                || !System.Net.Mail.MailAddress.TryCreate(values.Email, out var mailAddress)
                || !string.Equals(mailAddress.Address, values.Email, StringComparison.Ordinal)))
        {
            return "Indique um endereço de e-mail válido.";
        }

        // Both bounds are inclusive, so 0 and 100 pass.
        if (values.DiscountPercent != original.DiscountPercent
            && (values.DiscountPercent is < 0 or > 100))
        {
            return "O desconto deve estar entre 0 e 100 %.";
        }

        if (values.CreditLimit != original.CreditLimit
            && (values.CreditLimit is < 0 or > 999_999_999_999_999m))
        {
            return "Indique um limite de crédito válido, igual ou superior a zero.";
        }

        // These options have a third, null state: changing an option to null is rejected, while an
        // option that was already null and stays null passes.
        if ((values.ShowBalance != original.ShowBalance && values.ShowBalance is null)
            || (values.LimitCredit != original.LimitCredit && values.LimitCredit is null)
            || (values.ConsumptionCard != original.ConsumptionCard && values.ConsumptionCard is null))
        {
            return "Seleccione Sim ou Não nas opções comerciais alteradas.";
        }

        // Null means the edit is valid.
        return null;
    }
}
