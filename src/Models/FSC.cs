/*
 * Feature codes stored in the connectivity fsc column; the search treats BREAKER as the top of a
 * feeder and reads reported states for SWITCH.
 */
namespace FeederAnalysis.Models
{
    public enum FSC
    {
        BUS_BAR = 101,
        CAPACITOR = 102,
        FAULT_INDICATOR = 103,
        HIGH_LINE = 104,
        HIGH_CUSTOMER = 107,
        BREAKER = 108,
        HIGH_BOOSTER = 109,
        DIST_ENERGY = 110,
        SWITCH = 114,
        S_TRANSFORMER = 115,
        TERMINAL = 116,
        M_TRANSFORMER = 118,
        RELAY = 119,
        HIGH_NODE = 120,
        CONNECT = 121,
        BRANCH_NODE = 122,
        LINE_FEATURE_ATTACH = 123,
        SUBSTATION = 402,
        ELEC_POLE = 407,
        POWER_ROOM = 411
    }
}
