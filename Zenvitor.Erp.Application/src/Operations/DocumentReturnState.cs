/*
 * Document return states; Prepared is the zero member, so an unset state reads as Prepared.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum DocumentReturnState { Prepared, DraftCreated, Cancelled }
