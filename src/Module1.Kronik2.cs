internal partial class Module1
{
    internal static unsafe void ReleaseScan(sScan* scan)
    {
        // Deletes the record array at offset 12 before the vector that holds it. The scan's
        // pointer is not cleared, so a released scan must have it set to null before another
        // release.
        StandardLibrary.PepRecordVector* peptides = *(StandardLibrary.PepRecordVector**)scan;
        if (peptides != null)
        {
            delete(*(void**)((byte*)peptides + 12));
            delete(peptides);
        }
    }

    internal static unsafe sScan* AssignScan(sScan* target, sScan* source)
    {
        // This guards self-assignment, where the release would free the peptides about to be
        // copied.
        if (target != source)
        {
            ReleaseScan(target);
            CopyScan(target, source);
        }
        return target;
    }

    internal static unsafe sPepProfile* CopyPepProfile(sPepProfile* target, sPepProfile* source)
    {
        *target = *source;
        // The bytes to copy are count × 64, so 3 records give 192.
        uint size = (uint)(*(int*)((byte*)source + 204) * 64);
        void* peptides = AllocateMemory(size);
        System.Buffer.MemoryCopy(*(void**)((byte*)source + 200), peptides, size, size);
        *(void**)((byte*)target + 200) = peptides;
        return target;
    }

    internal static unsafe sPepProfile* AssignPepProfile(sPepProfile* target, sPepProfile* source)
    {
        if (target != source)
        {
            ReleasePepProfile(target);
            CopyPepProfile(target, source);
        }
        return target;
    }
}
