/*
 * Recipient roles and save outcomes for document delivery; in each, the first member is the zero
 * default.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum DeliveryRecipientRole { BillingEntity, CommercialEntity, Other }
public enum DocumentDeliveryStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable }
