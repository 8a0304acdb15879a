using System.Collections.Generic;
using Hi.Geom;

namespace Hi.Disp;

/// <summary>
/// Model matrices pushed while drawing; Current is the last one pushed, or the identity when none
/// is left. Every Push pairs with one Pop, such as PopModelMat's.
/// </summary>
public class MatStack
{
    readonly Stack<mat4d_t> stack = new();

    public mat4d_t Current => stack.Count == 0 ? mat4d_t.Identity : stack.Peek();

    public void Push(mat4d_t mat) => stack.Push(mat);

    public void Pop() => stack.Pop();
}
