/*
 * Four named layouts with fixed integer values; Legacy is zero and so the default.
 */
namespace Zenvitor.Erp.Desktop;

public enum ArticleLayout
{
    Legacy = 0,
    Entity = 1,
    Stock = 2,
    Commercial = 3,
}
