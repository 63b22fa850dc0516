/*
 * Plain mutable data holders with no logic: an x86 operand with its type, register and integer,
 * float and double values, plus a set of instruction prefix flags.
 */
namespace PelvaZa.Core.CpuModel.x86
{
    public class Operand
    {
        public OperandType OperandType;
        public Register Register;
        public long OperandValue;
        public float FloatValue;
        public double DoubleValue;
    }

    public class Prefix
    {
        public bool OperandSizeOverride;
        public bool AddressSizeOverride;
        public Register SegmentOverride;
        public bool Lock;
        public RepeatPrefix RepeatPrefix;
        public BranchHint BranchHint;
    }
}
