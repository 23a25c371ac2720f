/*
 * Units for article movements; Stock is the zero member and the default value.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum ArticleMovementUnit { Stock, Purchase, Sale, RecordedBase }
