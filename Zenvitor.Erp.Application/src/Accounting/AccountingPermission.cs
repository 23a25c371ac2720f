/*
 * Accounting permission levels; View is the zero member and the default value.
 */
namespace Zenvitor.Erp.Application.Accounting;

public enum AccountingPermission { View, Prepare, Post, Reverse, Configure, Close, Reopen }
