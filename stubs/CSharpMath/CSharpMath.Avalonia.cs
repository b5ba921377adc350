// Stand-in for the CSharpMath.Avalonia package, which the package registry does not serve. The
// project only names its namespace in a using line (formulas are drawn by LiveMarkdown.Avalonia.Math),
// so the namespace is all there is.
namespace CSharpMath.Avalonia
{
    internal static class CSharpMathStandIn
    {
    }
}
