/*
 * Eight stamp kinds with implicit values 0 to 7 in declaration order.
 */
namespace Hi.Disp;

public enum Stamp
{
    V,
    NV,
    CV,
    CNV,
    PV,
    PNV,
    PCV,
    PCNV,
}
