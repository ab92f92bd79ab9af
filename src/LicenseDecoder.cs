/*
 * Declares two sequential-layout structs for the same record of two integers and nine string
 * fields. LicenseInfo keeps the strings as raw pointers that the caller must read itself, for
 * example with Marshal.PtrToStringAnsi. LicenseInfo1 lets the marshaller copy them as ANSI
 * strings.
 */
using System.Runtime.InteropServices;
public struct LicenseInfo
{
    public int error;
    public IntPtr errorMessage;
    public IntPtr product;
    public IntPtr serialId;
    public IntPtr issueDay;
    public IntPtr edition;
    public IntPtr type;
    public IntPtr accountsStr;
    public int accounts;
    public IntPtr identifiedHost;
    public IntPtr signature;
}

/// <summary>
/// Field order must stay identical to LicenseInfo, because sequential layout matches fields by
/// position.
/// </summary>
public struct LicenseInfo1
{
    [MarshalAs(UnmanagedType.I4)]
    public int error;
    [MarshalAs(UnmanagedType.LPStr)]
    public string errorMessage;
    [MarshalAs(UnmanagedType.LPStr)]
    public string product;
    [MarshalAs(UnmanagedType.LPStr)]
    public string serialId;
    [MarshalAs(UnmanagedType.LPStr)]
    public string issueDay;
    [MarshalAs(UnmanagedType.LPStr)]
    public string edition;
    [MarshalAs(UnmanagedType.LPStr)]
    public string type;
    [MarshalAs(UnmanagedType.LPStr)]
    public string accountsStr;
    [MarshalAs(UnmanagedType.I4)]
    public int accounts;
    [MarshalAs(UnmanagedType.LPStr)]
    public string identifiedHost;
    [MarshalAs(UnmanagedType.LPStr)]
    public string signature;
}
