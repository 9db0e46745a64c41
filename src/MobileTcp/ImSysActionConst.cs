namespace PigeonChat.MobileTcp;

/// <summary>对齐 cl.action.ActionOfSystem.IMImplic。</summary>
public static class ImSysActionConst
{
    /* IMImplic int type */
    public const int ActionAppend1 = 7,
        ActionAppend2 = 8,
        ActionAppend3 = 9,
        ActionAppend4 = 22,
        ActionAppend5 = 23,
        ActionAppend6 = 24,
        ActionAppend7 = 25,
        ActionAppend8 = 26,
        ActionAppend10 = 28,
        ActionAppend11 = 29;
}
