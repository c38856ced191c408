/*
 * There are four gate states in declared order, so Failed is the default value, zero.
 */
namespace ZoneModStudio.Core.Proof {
    public enum GateState {
        Failed,
        Experimental,
        Inferred,
        Proven
    }
}
