namespace Hi.Geom.Topo;

// 单个面 <-> 刀具B 之间的若干种可能交互
public enum CarveBooleanKind
{
    // 面 与 B 的 边界环相交，B左右两边都有体可砍/合并，可以继续对面剖分，把面分裂为 A1 和 A2
    //  - 不常见，不符合“ B 的尺寸大于当前切削尺寸，非冲即差”的规约
    Crossed = 0,

    // 面 完全在B内，且 B 的一部分体 <Inner(被砍去) 或 Merged(被合并过去)>，B剩余的部分体作为新体
    // 此时 面作为边界体的外边界，需要根据 面 与 新体 的位置关系确定朝向（New_Body_In_Shell_Faces）
    //  - 常见情形，Inner 和 Merged 情形操作方向相反
    AddedShell = 1,

    // 面 与 B 无关，做原样保留
    Kept = 2,

    // 面 完全在B之外，且 只砍去或合并了B的一部分
    // (1) 剩余部分体与 面 处于相同空间位置关系
    // (2) 面 原封不动保留通常是伪情形（被边Crossed）；即使存在原封不动保留（不伪情形），也要排除掉
    Replaced = 3,
}
