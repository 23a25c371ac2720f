using Zenvitor.Erp.Desktop.Controls;
using Microsoft.VisualBasic;

namespace Zenvitor.Erp.Desktop.ViewModels;
/// <summary>
/// IsNumeric is false when not given.
/// </summary>
public sealed record ArticleField(string Label, string Value, bool IsNumeric = false);
public sealed record ArticleComanda(string Destination, string Print, string Monitor);
