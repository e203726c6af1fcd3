/*
 * Declares COM interfaces for reaching a firewall's globally open ports: INetFwMgr.LocalPolicy
 * yields an INetFwPolicy, its CurrentProfile yields an INetFwProfile, and that profile's
 * GloballyOpenPorts collection accepts, removes and enumerates INetFwOpenPort entries. None of the
 * members has a managed body; each is marked InternalCall with a DispId, so the runtime forwards
 * every property access or method call to the underlying COM object. The two enums supply the
 * protocol and scope values that the port entries and the Remove call take.
 */
namespace NetFwTypeLib
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), TypeLibType((short) 0x10c0)]
    public interface INetFwMgr
    {
        /// <summary>
        /// Read-only, and it is the only entry point from the manager to the policy chain.
        /// </summary>
        [DispId(1)]
        INetFwPolicy LocalPolicy
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), TypeLibType((short) 0x10c0)]
    public interface INetFwOpenPort
    {
        [DispId(1)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // The name crosses to COM as a BSTR in both directions.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        [DispId(3)]
        NET_FW_IP_PROTOCOL_ Protocol
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
            [param: In]
            set;
        }
        /// <summary>
        /// Declared as a plain int, so the type itself does not limit the value to the 0 to 65535
        /// port range.
        /// </summary>
        [DispId(4)]
        int Port
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
            [param: In]
            set;
        }
        [DispId(5)]
        NET_FW_SCOPE_ Scope
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
            [param: In]
            set;
        }
        [DispId(7)]
        bool Enabled
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(7)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(7)]
            [param: In]
            set;
        }
    }

    [ComImport, Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2"), TypeLibType((short) 0x10c0)]
    public interface INetFwOpenPorts : IEnumerable
    {
        /// <summary>
        /// Takes a port object whose Name, Protocol, Port, Scope and Enabled have already been set.
        /// </summary>
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwOpenPort Port);
        /// <summary>
        /// An entry is found by its port number and protocol pair, not by its Name.
        /// </summary>
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Remove([In] int portNumber, [In] NET_FW_IP_PROTOCOL_ ipProtocol);
        /// <summary>
        /// DispId -4 is the COM new-enumerator slot; the custom marshaler wraps the returned COM
        /// enumerator as a .NET IEnumerator, so foreach works over the collection.
        /// </summary>
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), TypeLibType((short) 0x10c0)]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), TypeLibType((short) 0x10c0)]
    public interface INetFwProfile
    {
        [DispId(8)]
        INetFwOpenPorts GloballyOpenPorts
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(8)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// TypeIdentifier makes this a type-equivalent embedded interop enum, matched by the given
    /// scope and name rather than by its assembly.
    /// </summary>
    [TypeLibType((short) 0x1008), TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
    public enum NET_FW_IP_PROTOCOL_
    {
        /// <summary>
        /// 0x100 is 256, just outside the 0 to 255 range of IP protocol numbers, so it cannot clash
        /// with a real protocol; TCP 6 and UDP 0x11 (17) are the standard IP protocol numbers.
        /// </summary>
        NET_FW_IP_PROTOCOL_ANY = 0x100,
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 0x11
    }

    [TypeLibType((short) 0x1008), TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_SCOPE_")]
    public enum NET_FW_SCOPE_
    {
        /// <summary>
        /// Members are listed out of numeric order; in value order they run ALL 0, LOCAL_SUBNET 1,
        /// CUSTOM 2, with MAX 3 one past the highest scope.
        /// </summary>
        NET_FW_SCOPE_ALL = 0,
        NET_FW_SCOPE_CUSTOM = 2,
        NET_FW_SCOPE_LOCAL_SUBNET = 1,
        NET_FW_SCOPE_MAX = 3
    }
}
