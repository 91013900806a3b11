using System.Runtime.InteropServices;

// One scan: peptide vector pointer at 0, scan number at 4, file name char[256] at 8, retention time float at 264.
[StructLayout(LayoutKind.Sequential, Size = 268)]
internal struct sScan
{
}

// One peptide profile: its peptide array pointer at 200, that array's count at 204.
[StructLayout(LayoutKind.Sequential, Size = 208)]
internal struct sPepProfile
{
}

// One peptide.
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct PepRecord
{
}

/// <summary>
/// Eight bytes. GetTwoAt and ShrinkEnd count and step through a TwoVector by this stride.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct iTwo
{
}

/// <summary>
/// InterpolateLinear takes a pointer to this type but never reads it, so callers pass null.
/// </summary>
internal struct CKronik2
{
}
