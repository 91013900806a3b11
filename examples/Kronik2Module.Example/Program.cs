/*
 * Builds one scan in raw memory, pushes two peptides into its vector, copies the scan with
 * ConstructScanAt, and prints the copy's fields and peptides. It then interpolates a retention
 * time and releases both scans' peptides before freeing the scan blocks.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using StandardLibrary;

// The caller's part of Kronik2: one scan with its peptides, copied, and a retention time between two scans.
// The example's peptide record holds its charge at 0 and its monoisotopic mass at 8.
internal static unsafe class Program
{
    private static void Main()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        sScan* scan = (sScan*)Module1.@new(268u);
        *(PepRecordVector**)scan = Module1.ConstructPepRecordVector((PepRecordVector*)Module1.@new(24u));
        PepRecord peptide;
        *(int*)&peptide = 2;
        *(double*)((byte*)&peptide + 8) = 1044.5627;
        // PushPepRecord copies the record, so the same local can be refilled for the next peptide.
        Module1.PushPepRecord(*(PepRecordVector**)scan, &peptide);
        *(int*)&peptide = 3;
        *(double*)((byte*)&peptide + 8) = 2211.1042;
        Module1.PushPepRecord(*(PepRecordVector**)scan, &peptide);
        *(int*)((byte*)scan + 4) = 1207;
        // Nine bytes: the eight name characters and the NUL that PtrToStringAnsi stops at.
        Marshal.Copy(Encoding.ASCII.GetBytes("run1.ms2\0"), 0, (IntPtr)((byte*)scan + 8), 9);
        *(float*)((byte*)scan + 264) = 35.42f;

        sScan* copy = (sScan*)Module1.@new(268u);
        Module1.ConstructScanAt(null, copy, scan);
        PepRecordVector* peptides = *(PepRecordVector**)copy;
        // The count is (last − first) / 64, the record size: two pushed records give 128 / 64 = 2.
        uint count = (uint)((*(int*)((byte*)peptides + 16) - *(int*)((byte*)peptides + 12)) / 64);
        Console.WriteLine("copy of scan {0} of {1} at {2} min: {3} peptides", *(int*)((byte*)copy + 4), Marshal.PtrToStringAnsi((IntPtr)((byte*)copy + 8)), *(float*)((byte*)copy + 264), count);
        for (uint i = 0; i < count; i++)
        {
            PepRecord* record = Module1.GetPepRecordAt(peptides, i);
            Console.WriteLine("  charge {0}, mass {1}", *(int*)record, *(double*)((byte*)record + 8));
        }
        Console.WriteLine("retention time of scan 1210 between scans 1207 and 1215: {0:F3} min", Module1.InterpolateLinear(null, 1207, 1215, 35.42, 36.02, 1210));
        // Each scan's peptides are released before its block is deleted, since ReleaseScan reads
        // the vector pointer stored in that block.
        Module1.ReleaseScan(scan);
        Module1.ReleaseScan(copy);
        Module1.delete(scan);
        Module1.delete(copy);
    }
}
