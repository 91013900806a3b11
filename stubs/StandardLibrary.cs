// Stand-in for the parts of the 32-bit MSVC C++ standard library that Module1 names: its types, laid out
// where Module1 reads them, and the std::vector<PepRecord> and destroy-range members it calls. Not Kronik2's code.
using System;
using System.Runtime.InteropServices;

namespace StandardLibrary
{
    // std::string: one char pointer at 0.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct basic_string
    {
    }

    internal struct basic_ostream
    {
    }

    internal struct basic_ios
    {
    }

    internal struct basic_streambuf
    {
    }

    internal struct exception
    {
    }

    // std::logic_error: its message string at 12.
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct logic_error
    {
    }

    internal struct ios_base
    {
    }

    // The vectors: allocator at 8, first, last and end pointers at 12, 16 and 20.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct PepRecordVector
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct ScanVector
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PepRecordIterator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct PepProfileVector
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct TwoVector
    {
    }

    internal struct bf
    {
    }

    internal struct bh
    {
    }

    internal struct bj
    {
    }

    internal struct bl
    {
    }

    internal struct PepRecordAllocator
    {
    }

    internal struct PepProfileAllocator
    {
    }

    internal struct ScanAllocator
    {
    }

    internal struct TwoAllocator
    {
    }

    internal struct _Nonscalar_ptr_iterator_tag
    {
    }
}

internal partial class Module1
{
    /// <summary>
    /// Here the C string is always the pointer stored at offset 0. MSVC's std::string keeps strings
    /// shorter than 16 characters in an inline buffer and returns that buffer instead.
    /// </summary>
    public static unsafe partial sbyte* StringCStr(StandardLibrary.basic_string* text)
    {
        return *(sbyte**)text;
    }

    internal static unsafe StandardLibrary.PepRecordVector* ConstructPepRecordVector(StandardLibrary.PepRecordVector* vector)
    {
        *vector = default;
        return vector;
    }

    internal static unsafe PepRecord* GetPepRecordAt(StandardLibrary.PepRecordVector* vector, uint _Pos)
    {
        if (_Pos >= (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) >> 6))
        {
            _invalid_parameter_noinfo();
        }
        return (PepRecord*)(*(byte**)((byte*)vector + 12) + _Pos * 64);
    }

    internal static unsafe void PushPepRecord(StandardLibrary.PepRecordVector* vector, PepRecord* _Val)
    {
        PepRecord record = *_Val;
        byte* first = *(byte**)((byte*)vector + 12);
        int size = *(int*)((byte*)vector + 16) - (int)first;
        // When full, this stub grows to twice the used bytes plus one record. MSVC's std::vector
        // grows its capacity by half.
        if (*(int*)((byte*)vector + 16) == *(int*)((byte*)vector + 20))
        {
            byte* buffer = (byte*)@new((uint)(size * 2 + 64));
            Buffer.MemoryCopy(first, buffer, size, size);
            delete(first);
            *(byte**)((byte*)vector + 12) = buffer;
            *(byte**)((byte*)vector + 20) = buffer + size * 2 + 64;
            first = buffer;
        }
        *(PepRecord*)(first + size) = record;
        *(byte**)((byte*)vector + 16) = first + size + 64;
    }

    internal static unsafe void DestroyScans(sScan* _First, sScan* _Last, StandardLibrary.ScanAllocator* allocator, StandardLibrary._Nonscalar_ptr_iterator_tag tag)
    {
        sScan* current = _First;
        if (_First != _Last)
        {
            do
            {
                ReleaseScan(current);
                current = (sScan*)((byte*)current + 268);
            }
            while (current != _Last);
        }
    }
}
