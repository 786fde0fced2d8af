/*
 * A break inline whose kind is fixed at construction.
 */
namespace WelveTra.Core.Model;

public sealed class Break(BreakKind kind) : Inline
{
    public BreakKind Kind { get; } = kind;
}
