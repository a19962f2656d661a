/*
 * Each struct overlays one value with its single bytes at the same memory offsets, so writing x
 * and then reading y0 upward yields that value's raw bytes, and writing the bytes rebuilds x.
 */
using System.Runtime.InteropServices;

namespace pvector_csharp{
	[StructLayout(LayoutKind.Explicit)]
	struct LongStringyfi{
		[FieldOffset(0)]public long x;
		[FieldOffset(0)]public byte y0;
		[FieldOffset(1)]public byte y1;
		[FieldOffset(2)]public byte y2;
		[FieldOffset(3)]public byte y3;
		[FieldOffset(4)]public byte y4;
		[FieldOffset(5)]public byte y5;
		[FieldOffset(6)]public byte y6;
		[FieldOffset(7)]public byte y7;
	}
	[StructLayout(LayoutKind.Explicit)]
	struct IntStringyfi{
		/// <summary>
		/// Byte order follows the machine, e.g. on little-endian hardware x = 1 gives y0 = 1 and y1
		/// to y3 = 0.
		/// </summary>
		[FieldOffset(0)]public int x;
		[FieldOffset(0)]public byte y0;
		[FieldOffset(1)]public byte y1;
		[FieldOffset(2)]public byte y2;
		[FieldOffset(3)]public byte y3;
	}
	[StructLayout(LayoutKind.Explicit)]
	struct DoubleStringyfi{
		[FieldOffset(0)]public double x;
		[FieldOffset(0)]public byte y0;
		[FieldOffset(1)]public byte y1;
		[FieldOffset(2)]public byte y2;
		[FieldOffset(3)]public byte y3;
		[FieldOffset(4)]public byte y4;
		[FieldOffset(5)]public byte y5;
		[FieldOffset(6)]public byte y6;
		[FieldOffset(7)]public byte y7;
	}
	[StructLayout(LayoutKind.Explicit)]
	struct CharStringyfi{
		[FieldOffset(0)]public char x;
		[FieldOffset(0)]public byte y0;
		[FieldOffset(1)]public byte y1;
	}
}
