/*
 * Checks Module1's scan, profile and vector helpers by laying out each structure byte by byte at
 * the offsets those helpers read, calling them, and comparing raw memory. SetVector points a
 * vector at an existing block. The AssertCopy overloads require a deep copy: equal bytes, but a
 * separate peptide array. Vector pointers are read and written as ints at 12, 16 and 20, so the
 * tests assume 4-byte pointers, as in a 32-bit process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using StandardLibrary;
using Xunit;

public unsafe class ContainerTests
{
    /// <summary>
    /// Writes 16 ints, the 64 bytes of a record, as id × 100 + i. Peptide 2 holds 200 to 215, so
    /// any two records differ.
    /// </summary>
    static void FillPeptide(PepRecord* peptide, int id)
    {
        for (int i = 0; i < 16; i++)
        {
            ((int*)peptide)[i] = id * 100 + i;
        }
    }

    // A scan as Kronik2 builds one: its peptide vector from @new, peptides pushed one by one.
    static sScan* FillScan(sScan* scan, int number, string file, float retentionTime, params int[] peptides)
    {
        PepRecordVector* vector = Module1.ConstructPepRecordVector((PepRecordVector*)Module1.@new(24u));
        PepRecord peptide;
        foreach (int id in peptides)
        {
            FillPeptide(&peptide, id);
            Module1.PushPepRecord(vector, &peptide);
        }
        *(PepRecordVector**)scan = vector;
        *(int*)((byte*)scan + 4) = number;
        byte[] name = Encoding.ASCII.GetBytes(file + "\0");
        Marshal.Copy(name, 0, (IntPtr)((byte*)scan + 8), name.Length);
        *(float*)((byte*)scan + 264) = retentionTime;
        return scan;
    }

    static sScan* NewScans(int count)
    {
        return (sScan*)Module1.@new((uint)(count * 268));
    }

    // A profile: its own bytes, and an array of `peptides` records at 200 with their count at 204.
    static void FillProfile(sPepProfile* profile, int id, int peptides)
    {
        // The 200 bytes before the array pointer get (id + i) cut to a byte. Profiles 1 and 50
        // therefore differ in every byte.
        for (int i = 0; i < 200; i++)
        {
            ((byte*)profile)[i] = (byte)(id + i);
        }
        // The array is allocated with AllocateMemory, like the arrays CopyPepProfile makes; a
        // count of 0 asks for 0 bytes.
        PepRecord* array = (PepRecord*)Module1.AllocateMemory((uint)(peptides * 64));
        for (int i = 0; i < peptides; i++)
        {
            FillPeptide(array + i, id + i);
        }
        *(PepRecord**)((byte*)profile + 200) = array;
        *(int*)((byte*)profile + 204) = peptides;
    }

    // A vector whose first, last and end are `count` elements of `size` bytes at `first`.
    static void SetVector(void* vector, void* first, int count, int size)
    {
        *(int*)((byte*)vector + 12) = (int)first;
        *(int*)((byte*)vector + 16) = (int)first + count * size;
        *(int*)((byte*)vector + 20) = (int)first + count * size;
    }

    static byte[] Bytes(void* pointer, int count)
    {
        byte[] bytes = new byte[count];
        Marshal.Copy((IntPtr)pointer, bytes, 0, count);
        return bytes;
    }

    static byte[] Peptides(PepRecordVector* vector)
    {
        int first = *(int*)((byte*)vector + 12);
        return Bytes((void*)first, *(int*)((byte*)vector + 16) - first);
    }

    static void AssertCopy(sScan* expected, sScan* actual)
    {
        PepRecordVector* expectedPeptides = *(PepRecordVector**)expected;
        PepRecordVector* actualPeptides = *(PepRecordVector**)actual;
        // Different first pointers show that the copy owns its own record array rather than
        // sharing the source's.
        Assert.NotEqual(*(int*)((byte*)expectedPeptides + 12), *(int*)((byte*)actualPeptides + 12));
        Assert.Equal(Peptides(expectedPeptides), Peptides(actualPeptides));
        Assert.Equal(*(int*)((byte*)expected + 4), *(int*)((byte*)actual + 4));
        Assert.Equal(Marshal.PtrToStringAnsi((IntPtr)((byte*)expected + 8)), Marshal.PtrToStringAnsi((IntPtr)((byte*)actual + 8)));
        Assert.Equal(*(float*)((byte*)expected + 264), *(float*)((byte*)actual + 264));
    }

    static void AssertCopy(sPepProfile* expected, sPepProfile* actual)
    {
        void* expectedPeptides = *(void**)((byte*)expected + 200);
        void* actualPeptides = *(void**)((byte*)actual + 200);
        Assert.NotEqual((IntPtr)expectedPeptides, (IntPtr)actualPeptides);
        Assert.Equal(Bytes(expected, 200), Bytes(actual, 200));
        Assert.Equal(*(int*)((byte*)expected + 204), *(int*)((byte*)actual + 204));
        // Both arrays are compared over count × 64 bytes, so a profile with no peptides compares
        // two empty arrays.
        Assert.Equal(Bytes(expectedPeptides, *(int*)((byte*)expected + 204) * 64), Bytes(actualPeptides, *(int*)((byte*)actual + 204) * 64));
    }

    [Fact]
    public void ScanIsCopiedWithItsOwnPeptides()
    {
        sScan* source = FillScan(NewScans(1), 1207, "run1.ms2", 12.5f, 1, 2, 3);
        sScan* copy = NewScans(1);
        Module1.ConstructScanAt(null, copy, source);
        AssertCopy(source, copy);
        Assert.Equal(3 * 64, Peptides(*(PepRecordVector**)copy).Length);
    }

    [Fact]
    public void ScansCopiedBackwardReplaceThePeptidesTheyHeld()
    {
        sScan* sources = NewScans(2);
        FillScan(sources, 1, "a.ms2", 1f, 1, 2);
        FillScan(sources + 1, 2, "b.ms2", 2f, 3);
        sScan* targets = NewScans(2);
        FillScan(targets, 3, "c.ms2", 3f, 4, 5, 6);
        FillScan(targets + 1, 4, "d.ms2", 4f);
        // CopyScanBackward takes the source range [sources, sources + 2) and the end of the
        // destination. It returns the start of what it wrote, here targets. The targets held 3 and
        // 0 peptides before and must now match the sources' 2 and 1.
        Assert.True(Module1.CopyScanBackward(sources, sources + 2, targets + 2) == targets);
        AssertCopy(sources, targets);
        AssertCopy(sources + 1, targets + 1);

        // A scan assigned to itself keeps its peptides.
        Module1.AssignScan(sources, sources);
        Assert.Equal(2 * 64, Peptides(*(PepRecordVector**)sources).Length);
    }

    [Fact]
    public void ScansAreDestroyedAndTheirVectorEmptied()
    {
        sScan* scans = NewScans(3);
        FillScan(scans, 1, "a.ms2", 1f, 1);
        FillScan(scans + 1, 2, "b.ms2", 2f, 2, 3);
        FillScan(scans + 2, 3, "c.ms2", 3f);
        // The third scan's vector is released and its pointer then set to null. A later
        // ReleaseScan of that scan takes the null branch instead of deleting the vector again.
        Module1.ReleaseScan(scans + 2);
        *(PepRecordVector**)(scans + 2) = null;
        ScanVector vector;
        SetVector(&vector, scans, 3, 268);
        Module1.ClearScanVector(&vector);
        // A cleared vector has first, last and end all zero: 12 zero bytes from offset 12.
        Assert.Equal(new byte[12], Bytes((byte*)&vector + 12, 12));
    }

    [Fact]
    public void ProfilesAreCopiedAssignedAndReleasedWithTheirOwnPeptides()
    {
        sPepProfile* sources = (sPepProfile*)Module1.@new(2 * 208u);
        FillProfile(sources, 1, 2);
        FillProfile(sources + 1, 50, 3);
        sPepProfile* copies = (sPepProfile*)Module1.@new(2 * 208u);
        Module1.ConstructPepAt(null, copies, sources);
        Module1.ConstructPepAt(null, copies + 1, sources + 1);
        AssertCopy(sources, copies);
        AssertCopy(sources + 1, copies + 1);

        // Refilling gives the sources new contents and counts (1 and 0 peptides). The next copy
        // has to replace the copies' arrays rather than keep them.
        FillProfile(sources, 100, 1);
        FillProfile(sources + 1, 150, 0);
        Assert.True(Module1.CopyPepForward(sources, sources + 2, copies) == copies + 2);
        AssertCopy(sources, copies);
        AssertCopy(sources + 1, copies + 1);

        FillProfile(sources, 200, 4);
        FillProfile(sources + 1, 10, 2);
        Assert.True(Module1.CopyPepBackward(sources, sources + 2, copies + 2) == copies);
        AssertCopy(sources, copies);
        AssertCopy(sources + 1, copies + 1);

        PepProfileVector vector;
        SetVector(&vector, copies, 2, 208);
        // Two profiles set over 416 bytes give 416 / 208 = 2 elements.
        Assert.Equal(2u, Module1.GetElementCount(&vector));
        Module1.ClearPepVector(&vector);
        Assert.Equal(new byte[12], Bytes((byte*)&vector + 12, 12));
        Module1.DestroyPepRange(null, sources, sources + 2);
        Module1.FreePepProfileBlock(null, sources, 2u);
    }

    [Fact]
    public void ElementsAreReachedCountedAndPopped()
    {
        sScan* scans = NewScans(2);
        ScanVector scanVector;
        SetVector(&scanVector, scans, 2, 268);
        // Element 1 is 268 bytes past the first. These scans are only addressed here, never
        // filled.
        Assert.True(Module1.GetScanAt(&scanVector, 1u) == scans + 1);
        Module1.FreeScanBlock(null, scans, 2u);

        PepRecordVector* peptides = *(PepRecordVector**)FillScan(NewScans(1), 1, "a.ms2", 1f, 7, 8);
        PepRecordIterator iterator;
        Module1.GetPepRecordBegin(peptides, &iterator);
        // The iterator keeps its element pointer at offset 4 of its 8 bytes, and begin points at
        // the first record.
        Assert.Equal(*(int*)((byte*)peptides + 12), *(int*)((byte*)&iterator + 4));

        iTwo* pairs = (iTwo*)Module1.@new(3 * 8u);
        TwoVector pairVector;
        SetVector(&pairVector, pairs, 3, 8);
        Assert.True(Module1.GetTwoAt(&pairVector, 2u) == pairs + 2);
        // Each ShrinkEnd moves last back one 8-byte pair, so pairs + 3 becomes pairs + 2.
        Module1.ShrinkEnd(&pairVector);
        Assert.Equal((int)(pairs + 2), *(int*)((byte*)&pairVector + 16));
        Module1.ShrinkEnd(&pairVector);
        Module1.ShrinkEnd(&pairVector);
        // The two calls above have brought last down to pairs, an empty vector. This fourth call
        // must leave it there rather than move it below first.
        Module1.ShrinkEnd(&pairVector);
        Assert.Equal((int)pairs, *(int*)((byte*)&pairVector + 16));
        Module1.FreeTwoBlock(null, pairs, 3u);
    }

    [Fact]
    public void ValueIsInterpolatedOnTheLineThroughTwoPoints()
    {
        // On the line through (10, 1.0) and (20, 4.0), x = 15 is halfway, so the value is 1.0 +
        // 0.5 × 3.0 = 2.5.
        Assert.Equal(2.5, Module1.InterpolateLinear(null, 10, 20, 1.0, 4.0, 15));
    }

    [Fact]
    public void LogicErrorMessageIsRead()
    {
        IntPtr message = Marshal.StringToHGlobalAnsi("invalid vector<T> subscript");
        logic_error error;
        *(IntPtr*)((byte*)&error + 12) = message;
        // logic_error keeps its message pointer at offset 12; GetLogicErrorMessage must return the
        // string written there.
        Assert.Equal("invalid vector<T> subscript", Marshal.PtrToStringAnsi((IntPtr)Module1.GetLogicErrorMessage(&error)));
        Marshal.FreeHGlobal(message);
    }
}
