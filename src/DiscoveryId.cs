using System;
using System.Runtime.InteropServices;

namespace Reader3Managed.Common
{
    /// <summary>
    /// The blittable identifier of one EPD that crosses the native boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DiscoveryIdentifier
    {
        /// <summary>
        /// The serial number the EPD reported when the reader first found it.
        /// </summary>
        public uint SerialNumber;
        public EpdType Type;
    }

    /// <summary>
    /// What callers hold for a discovered EPD; equal by value.
    /// </summary>
    public struct DiscoveryId : IEquatable<DiscoveryId>
    {
        internal readonly DiscoveryIdentifier Identifier;

        internal DiscoveryId(DiscoveryIdentifier identifier)
        {
            Identifier = identifier;
        }

        public uint SerialNumber
        {
            get { return Identifier.SerialNumber; }
        }

        public EpdType EpdType
        {
            get { return Identifier.Type; }
        }

        public bool Equals(DiscoveryId other)
        {
            return SerialNumber == other.SerialNumber && EpdType == other.EpdType;
        }

        public override bool Equals(object obj)
        {
            return obj is DiscoveryId && Equals((DiscoveryId)obj);
        }

        public override int GetHashCode()
        {
            return (int)SerialNumber ^ ((int)EpdType << 24);
        }

        public override string ToString()
        {
            return SerialNumber + ":" + EpdType;
        }
    }

    public class DiscoveryEventArgs : EventArgs
    {
        public DiscoveryEventArgs(DiscoveryId[] discoveredIds)
        {
            DiscoveredIds = discoveredIds;
        }

        public DiscoveryId[] DiscoveredIds { get; private set; }
    }

    /// <summary>
    /// Carried by Connected, Disconnected and IEpdStack.EpdRemoved: the EPD concerned.
    /// </summary>
    public class ConnectEventArgs : EventArgs
    {
        public ConnectEventArgs(DiscoveryId id)
        {
            Id = id;
        }

        public DiscoveryId Id { get; private set; }
    }
}
