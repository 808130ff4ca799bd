// Stand-in for Photon Fusion's network value types (Fusion): PlayerRef, NetworkId, NetworkBool,
// NetworkString with its fixed sizes, and the INetworkStruct marker.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Fusion
{
    /// <summary>Marks a struct that may be a networked property's type.</summary>
    public interface INetworkStruct
    {
    }

    /// <summary>A player of the session; the default value is None.</summary>
    public struct PlayerRef : IEquatable<PlayerRef>
    {
        // The id plus one, so that default(PlayerRef) is None.
        readonly int index;

        PlayerRef(int playerId)
        {
            index = playerId < 0 ? 0 : playerId + 1;
        }

        public static PlayerRef None => default;

        public int PlayerId => index - 1;
        public bool IsValid => index > 0;

        public static implicit operator PlayerRef(int playerId) => new PlayerRef(playerId);

        public static bool operator ==(PlayerRef a, PlayerRef b) => a.index == b.index;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.index != b.index;

        public bool Equals(PlayerRef other) => index == other.index;
        public override bool Equals(object obj) => obj is PlayerRef other && Equals(other);
        public override int GetHashCode() => index;
        public override string ToString() => IsValid ? "[Player:" + PlayerId + "]" : "[Player:None]";
    }

    /// <summary>The id of a spawned network object; Raw 0 is no object.</summary>
    [Serializable]
    public struct NetworkId : IEquatable<NetworkId>
    {
        public uint Raw;

        public bool IsValid => Raw != 0;

        public static bool operator ==(NetworkId a, NetworkId b) => a.Raw == b.Raw;
        public static bool operator !=(NetworkId a, NetworkId b) => a.Raw != b.Raw;

        public bool Equals(NetworkId other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is NetworkId other && Equals(other);
        public override int GetHashCode() => (int)Raw;
        public override string ToString() => "[Id:" + Raw + "]";
    }

    /// <summary>A bool that takes 4 bytes in network state.</summary>
    public struct NetworkBool : IEquatable<NetworkBool>
    {
        readonly int value;

        public NetworkBool(bool value)
        {
            this.value = value ? 1 : 0;
        }

        public static implicit operator bool(NetworkBool b) => b.value != 0;
        public static implicit operator NetworkBool(bool b) => new NetworkBool(b);

        public bool Equals(NetworkBool other) => (value != 0) == (other.value != 0);
        public override bool Equals(object obj) => obj is NetworkBool other && Equals(other);
        public override int GetHashCode() => value != 0 ? 1 : 0;
        public override string ToString() => (value != 0).ToString();
    }

    /// <summary>A fixed block of 32-bit words that holds a NetworkString's characters.</summary>
    public interface IFixedStorage
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 16 * 4)]
    public struct _16 : IFixedStorage
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 32 * 4)]
    public struct _32 : IFixedStorage
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 64 * 4)]
    public struct _64 : IFixedStorage
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 128 * 4)]
    public struct _128 : IFixedStorage
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 256 * 4)]
    public struct _256 : IFixedStorage
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 512 * 4)]
    public struct _512 : IFixedStorage
    {
    }

    /// <summary>
    /// A string of at most N characters kept inline as a length and N UTF-32 code points, so that
    /// it is unmanaged and takes 4 + 4N bytes; longer text is cut to N characters.
    /// </summary>
    public struct NetworkString<TSize> : IEquatable<NetworkString<TSize>> where TSize : unmanaged, IFixedStorage
    {
        int length;
        TSize data;

        public NetworkString(string value)
        {
            length = 0;
            data = default;
            Set(value);
        }

        public int Capacity => Unsafe.SizeOf<TSize>() / 4;

        public string Value
        {
            get
            {
                Span<int> chars = Chars();
                var text = new StringBuilder(length);
                for (int i = 0; i < length; i++) text.Append(char.ConvertFromUtf32(chars[i]));
                return text.ToString();
            }
            set => Set(value);
        }

        Span<int> Chars() => MemoryMarshal.CreateSpan(ref Unsafe.As<TSize, int>(ref data), Capacity);

        void Set(string value)
        {
            Span<int> chars = Chars();
            chars.Clear();
            length = 0;
            if (string.IsNullOrEmpty(value)) return;
            foreach (Rune rune in value.EnumerateRunes())
            {
                if (length == chars.Length) break;
                chars[length++] = rune.Value;
            }
        }

        public static implicit operator NetworkString<TSize>(string value) => new NetworkString<TSize>(value);
        public static implicit operator string(NetworkString<TSize> value) => value.Value;

        public static bool operator ==(NetworkString<TSize> a, string b) => a.Value == (b ?? "");
        public static bool operator !=(NetworkString<TSize> a, string b) => !(a == b);

        public bool Equals(NetworkString<TSize> other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkString<TSize> other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }
}
