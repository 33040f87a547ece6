/*
 * Encodes bytes to unpadded URL-safe Base64 and decodes it back, as strings, char spans or ASCII
 * byte spans. Encoding runs Convert.ToBase64String, then strips the '=' padding and maps '+' and
 * '/' to '-' and '_'. Decoding reverses that mapping, re-pads to a multiple of four and calls
 * Convert.FromBase64String. The span and OperationStatus overloads build a complete string or byte
 * array first, then copy it into the caller's buffer. The UTF-8 decode paths widen each byte to a
 * char and reuse the char code. The class holds no state.
 */
namespace System.Buffers.Text;

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// The alphabet used is A–Z, a–z, 0–9, '-' and '_', with no padding. Text containing '=' is
/// rejected on decode.
/// </summary>
[ExcludeFromCodeCoverage]
[DebuggerNonUserCode]
internal static class Base64Url
{
    /// <summary>
    /// Returns the unpadded length, which is ceil(4n/3). For 1, 2 and 3 bytes, (4+2)/3=2, 10/3=3
    /// and 14/3=4. The checked multiply throws OverflowException once bytesLength*4 exceeds int
    /// range.
    /// </summary>
    public static int GetEncodedLength(int bytesLength)
    {
        if (bytesLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bytesLength));
        }
        return checked((bytesLength * 4 + 2) / 3);
    }

    /// <summary>
    /// Returns floor(3n/4). For 2, 3 and 4 chars this gives 1, 2 and 3 bytes, which is exact for
    /// every length whose remainder mod 4 is not 1.
    /// </summary>
    public static int GetMaxDecodedLength(int base64Length)
    {
        if (base64Length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(base64Length));
        }
        return checked((base64Length * 3) / 4);
    }

    public static string EncodeToString(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
        {
            return string.Empty;
        }
        // The span is copied to an array because Convert.ToBase64String is called with a byte
        // array here.
        string base64 = Convert.ToBase64String(source.ToArray());
        return ToBase64UrlString(base64);
    }

    public static int EncodeToChars(ReadOnlySpan<byte> source, Span<char> destination)
    {
        string encoded = EncodeToString(source);
        if (encoded.Length > destination.Length)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }
        encoded.AsSpan().CopyTo(destination);
        return encoded.Length;
    }

    /// <summary>
    /// When isFinalBlock is false, only whole 3-byte groups are encoded, since each maps to exactly
    /// 4 chars with no padding. Output from successive calls therefore concatenates correctly. With
    /// 7 bytes and 8 free chars, 6 bytes are consumed, 8 chars are written and NeedMoreData is
    /// returned for the 1 leftover byte.
    /// </summary>
    public static OperationStatus EncodeToChars(ReadOnlySpan<byte> source, Span<char> destination, out int bytesConsumed, out int charsWritten, bool isFinalBlock = true)
    {
        if (source.IsEmpty)
        {
            charsWritten = 0;
            bytesConsumed = 0;
            return OperationStatus.Done;
        }
        int numCompleteGroups = source.Length / 3;
        int leftover = source.Length % 3;
        if (!isFinalBlock)
        {
            // The group count is capped by both the whole groups in source and the 4-char slots in
            // destination. DestinationTooSmall takes precedence over NeedMoreData.
            int groupsToProcess = Math.Min(numCompleteGroups, destination.Length / 4);
            bytesConsumed = checked(groupsToProcess * 3);
            charsWritten = checked(groupsToProcess * 4);
            if (bytesConsumed > 0)
            {
                EncodeToString(source.Slice(0, bytesConsumed)).AsSpan().CopyTo(destination);
            }
            if (groupsToProcess < numCompleteGroups)
            {
                return OperationStatus.DestinationTooSmall;
            }
            if (leftover > 0)
            {
                return OperationStatus.NeedMoreData;
            }
            return OperationStatus.Done;
        }
        else
        {
            // A final block may end in 1 or 2 bytes, which encode to 2 or 3 chars. It is written
            // only if the whole output fits.
            int expectedLength = GetEncodedLength(source.Length);
            if (expectedLength <= destination.Length)
            {
                EncodeToString(source).AsSpan().CopyTo(destination);
                charsWritten = expectedLength;
                bytesConsumed = source.Length;
                return OperationStatus.Done;
            }
            // Here destination is shorter than 4k+r+1 chars, where source is 3k+r bytes and r is 0
            // to 2, so destination/4 never exceeds k. The slice therefore stays inside source.
            int groupsToProcess = destination.Length / 4;
            bytesConsumed = checked(groupsToProcess * 3);
            charsWritten = checked(groupsToProcess * 4);
            if (bytesConsumed > 0)
            {
                EncodeToString(source.Slice(0, bytesConsumed)).AsSpan().CopyTo(destination);
            }
            return OperationStatus.DestinationTooSmall;
        }
    }

    /// <summary>
    /// Nothing is written to destination on failure, and charsWritten is 0.
    /// </summary>
    public static bool TryEncodeToChars(ReadOnlySpan<byte> source, Span<char> destination, out int charsWritten)
    {
        string encoded = EncodeToString(source);
        if (encoded.Length > destination.Length)
        {
            charsWritten = 0;
            return false;
        }
        encoded.AsSpan().CopyTo(destination);
        charsWritten = encoded.Length;
        return true;
    }

    public static byte[] EncodeToUtf8(ReadOnlySpan<byte> source)
    {
        string encoded = EncodeToString(source);
        byte[] result = new byte[encoded.Length];
        for (int i = 0; i < encoded.Length; i++)
        {
            // Every output char is ASCII, so the checked narrowing cast fits in a byte.
            result[i] = checked((byte)encoded[i]);
        }
        return result;
    }

    public static int EncodeToUtf8(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        string encoded = EncodeToString(source);
        if (encoded.Length > destination.Length)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }
        WriteStringToBytes(encoded, destination);
        return encoded.Length;
    }

    /// <summary>
    /// Mirrors the char OperationStatus overload step for step, writing one ASCII byte per char.
    /// </summary>
    public static OperationStatus EncodeToUtf8(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesConsumed, out int bytesWritten, bool isFinalBlock = true)
    {
        if (source.IsEmpty)
        {
            bytesWritten = 0;
            bytesConsumed = 0;
            return OperationStatus.Done;
        }
        int numCompleteGroups = source.Length / 3;
        int leftover = source.Length % 3;
        if (!isFinalBlock)
        {
            int groupsToProcess = Math.Min(numCompleteGroups, destination.Length / 4);
            bytesConsumed = checked(groupsToProcess * 3);
            bytesWritten = checked(groupsToProcess * 4);
            if (bytesConsumed > 0)
            {
                WriteStringToBytes(EncodeToString(source.Slice(0, bytesConsumed)), destination);
            }
            if (groupsToProcess < numCompleteGroups)
            {
                return OperationStatus.DestinationTooSmall;
            }
            if (leftover > 0)
            {
                return OperationStatus.NeedMoreData;
            }
            return OperationStatus.Done;
        }
        else
        {
            int expectedLength = GetEncodedLength(source.Length);
            if (expectedLength <= destination.Length)
            {
                WriteStringToBytes(EncodeToString(source), destination);
                bytesWritten = expectedLength;
                bytesConsumed = source.Length;
                return OperationStatus.Done;
            }
            int groupsToProcess = destination.Length / 4;
            bytesConsumed = checked(groupsToProcess * 3);
            bytesWritten = checked(groupsToProcess * 4);
            if (bytesConsumed > 0)
            {
                WriteStringToBytes(EncodeToString(source.Slice(0, bytesConsumed)), destination);
            }
            return OperationStatus.DestinationTooSmall;
        }
    }

    public static bool TryEncodeToUtf8(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        string encoded = EncodeToString(source);
        if (encoded.Length > destination.Length)
        {
            bytesWritten = 0;
            return false;
        }
        WriteStringToBytes(encoded, destination);
        bytesWritten = encoded.Length;
        return true;
    }

    /// <summary>
    /// Encodes the first dataLength bytes of buffer and writes the longer encoded form from offset
    /// 0 of the same buffer. It returns false without touching buffer when ceil(4n/3) exceeds the
    /// buffer length.
    /// </summary>
    public static bool TryEncodeToUtf8InPlace(Span<byte> buffer, int dataLength, out int bytesWritten)
    {
        if (dataLength < 0 || dataLength > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(dataLength));
        }
        int expectedLength = GetEncodedLength(dataLength);
        if (expectedLength > buffer.Length)
        {
            bytesWritten = 0;
            return false;
        }
        // The input bytes are copied out first because the write below overwrites them from the
        // start of buffer.
        ReadOnlySpan<byte> source = buffer.Slice(0, dataLength).ToArray();
        string encoded = EncodeToString(source);
        WriteStringToBytes(encoded, buffer);
        bytesWritten = encoded.Length;
        return true;
    }

    public static byte[] DecodeFromChars(ReadOnlySpan<char> source)
    {
        if (source.IsEmpty)
        {
            return Array.Empty<byte>();
        }
        // Validate throws FormatException for a char outside the alphabet or a length with
        // remainder 1 mod 4, before any decoding.
        Validate(source);
        return DecodeCore(source);
    }

    public static int DecodeFromChars(ReadOnlySpan<char> source, Span<byte> destination)
    {
        byte[] decoded = DecodeFromChars(source);
        if (decoded.Length > destination.Length)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }
        decoded.CopyTo(destination);
        return decoded.Length;
    }

    /// <summary>
    /// The whole source is scanned up front. On the first invalid char, charsConsumed is that
    /// char's index and nothing is written.
    /// </summary>
    public static OperationStatus DecodeFromChars(ReadOnlySpan<char> source, Span<byte> destination, out int charsConsumed, out int bytesWritten, bool isFinalBlock = true)
    {
        if (source.IsEmpty)
        {
            bytesWritten = 0;
            charsConsumed = 0;
            return OperationStatus.Done;
        }
        for (int i = 0; i < source.Length; i++)
        {
            if (!IsValidBase64UrlChar(source[i]))
            {
                bytesWritten = 0;
                charsConsumed = i;
                return OperationStatus.InvalidData;
            }
        }
        int numCompleteQuartet = source.Length / 4;
        int leftover = source.Length % 4;
        if (!isFinalBlock)
        {
            int maxBytesFromSource = checked(numCompleteQuartet * 3);
            // Each quartet yields 3 bytes. With 10 chars and 4 free bytes, 6 > 4, so 4/3=1 quartet
            // is decoded: 4 chars consumed, 3 bytes written, DestinationTooSmall.
            int maxGroupsDestCanProcess = maxBytesFromSource <= destination.Length ? numCompleteQuartet : destination.Length / 3;
            int groupsToProcess = Math.Min(numCompleteQuartet, maxGroupsDestCanProcess);
            charsConsumed = checked(groupsToProcess * 4);
            if (charsConsumed > 0)
            {
                byte[] decoded = DecodeCore(source.Slice(0, charsConsumed));
                decoded.CopyTo(destination);
                bytesWritten = decoded.Length;
            }
            else
            {
                bytesWritten = 0;
            }
            if (groupsToProcess < numCompleteQuartet)
            {
                return OperationStatus.DestinationTooSmall;
            }
            if (leftover > 0)
            {
                return OperationStatus.NeedMoreData;
            }
            return OperationStatus.Done;
        }
        else
        {
            // floor(3n/4) is the exact decoded size for remainders 0, 2 and 3. For example, 6
            // chars give 4 bytes.
            int expectedLength = GetMaxDecodedLength(source.Length);
            if (expectedLength <= destination.Length)
            {
                // A lone trailing char cannot hold a whole byte. charsConsumed points at that last
                // char, and the whole quartets before it are decoded and written.
                if (source.Length % 4 == 1)
                {
                    charsConsumed = checked(source.Length - 1);
                    byte[] head = DecodeCore(source.Slice(0, charsConsumed));
                    head.CopyTo(destination);
                    bytesWritten = head.Length;
                    return OperationStatus.InvalidData;
                }
                byte[] decoded = DecodeCore(source);
                decoded.CopyTo(destination);
                bytesWritten = decoded.Length;
                charsConsumed = source.Length;
                return OperationStatus.Done;
            }
            // Only whole quartets are decoded here, so a 2- or 3-char tail stays unconsumed for
            // the caller.
            int groupsToProcess = Math.Min(numCompleteQuartet, destination.Length / 3);
            charsConsumed = checked(groupsToProcess * 4);
            if (charsConsumed > 0)
            {
                byte[] decoded = DecodeCore(source.Slice(0, charsConsumed));
                decoded.CopyTo(destination);
                bytesWritten = decoded.Length;
            }
            else
            {
                bytesWritten = 0;
            }
            return OperationStatus.DestinationTooSmall;
        }
    }

    /// <summary>
    /// Invalid text throws FormatException from Validate instead of returning false. False with
    /// bytesWritten 0 means only that the decoded bytes do not fit.
    /// </summary>
    public static bool TryDecodeFromChars(ReadOnlySpan<char> source, Span<byte> destination, out int bytesWritten)
    {
        if (source.IsEmpty)
        {
            bytesWritten = 0;
            return true;
        }
        Validate(source);
        byte[] decoded = DecodeCore(source);
        if (decoded.Length > destination.Length)
        {
            bytesWritten = 0;
            return false;
        }
        decoded.CopyTo(destination);
        bytesWritten = decoded.Length;
        return true;
    }

    public static byte[] DecodeFromUtf8(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
        {
            return Array.Empty<byte>();
        }
        // Each byte becomes one char, so a non-ASCII byte turns into a char outside the alphabet
        // and fails validation.
        return DecodeFromChars(BytesToChars(source));
    }

    public static int DecodeFromUtf8(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        byte[] decoded = DecodeFromUtf8(source);
        if (decoded.Length > destination.Length)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }
        decoded.CopyTo(destination);
        return decoded.Length;
    }

    public static OperationStatus DecodeFromUtf8(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesConsumed, out int bytesWritten, bool isFinalBlock = true)
    {
        // Since one byte maps to one char, the reported charsConsumed equals the count of source
        // bytes consumed.
        return DecodeFromChars(BytesToChars(source), destination, out bytesConsumed, out bytesWritten, isFinalBlock);
    }

    public static bool TryDecodeFromUtf8(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        return TryDecodeFromChars(BytesToChars(source), destination, out bytesWritten);
    }

    /// <summary>
    /// Decoded output is at most 3 bytes per 4 input bytes, so it always fits in buffer from offset
    /// 0. The input is converted to chars before the overwrite. Invalid text throws FormatException
    /// and leaves buffer unchanged.
    /// </summary>
    public static int DecodeFromUtf8InPlace(Span<byte> buffer)
    {
        byte[] decoded = DecodeFromChars(BytesToChars(buffer));
        decoded.CopyTo(buffer);
        return decoded.Length;
    }

    public static bool IsValid(ReadOnlySpan<char> base64UrlText)
    {
        return IsValid(base64UrlText, out _);
    }

    /// <summary>
    /// The length test runs before the char scan; a lone trailing char cannot form a byte.
    /// decodedLength is the exact size, for example 3 chars give 2 bytes, and it is 0 whenever the
    /// result is false.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<char> base64UrlText, out int decodedLength)
    {
        if (base64UrlText.IsEmpty)
        {
            decodedLength = 0;
            return true;
        }
        if (base64UrlText.Length % 4 == 1)
        {
            decodedLength = 0;
            return false;
        }
        for (int i = 0; i < base64UrlText.Length; i++)
        {
            if (!IsValidBase64UrlChar(base64UrlText[i]))
            {
                decodedLength = 0;
                return false;
            }
        }
        decodedLength = GetMaxDecodedLength(base64UrlText.Length);
        return true;
    }

    public static bool IsValid(ReadOnlySpan<byte> utf8Base64UrlText)
    {
        return IsValid(utf8Base64UrlText, out _);
    }

    /// <summary>
    /// Same checks as the char overload, testing raw byte values so no widening is needed.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> utf8Base64UrlText, out int decodedLength)
    {
        if (utf8Base64UrlText.IsEmpty)
        {
            decodedLength = 0;
            return true;
        }
        if (utf8Base64UrlText.Length % 4 == 1)
        {
            decodedLength = 0;
            return false;
        }
        for (int i = 0; i < utf8Base64UrlText.Length; i++)
        {
            if (!IsValidBase64UrlByte(utf8Base64UrlText[i]))
            {
                decodedLength = 0;
                return false;
            }
        }
        decodedLength = GetMaxDecodedLength(utf8Base64UrlText.Length);
        return true;
    }

    /// <summary>
    /// Base64 output carries at most two '=' pads, and this loop trims them from the end. For
    /// example, "+/8=" becomes "-_8".
    /// </summary>
    private static string ToBase64UrlString(string base64)
    {
        int end = base64.Length;
        while (end > 0 && base64[end - 1] == '=')
        {
            end--;
        }
        char[] chars = new char[end];
        for (int i = 0; i < end; i++)
        {
            chars[i] = base64[i] switch
            {
                '+' => '-',
                '/' => '_',
                _ => base64[i],
            };
        }
        return new string(chars);
    }

    /// <summary>
    /// Restores standard Base64 so Convert.FromBase64String can parse it. (4 - len % 4) % 4 adds 2
    /// pads for length 6 and none for length 8. Every caller rejects or trims a remainder of 1
    /// before calling this.
    /// </summary>
    private static byte[] DecodeCore(ReadOnlySpan<char> source)
    {
        int padded = checked(source.Length + (4 - source.Length % 4) % 4);
        char[] chars = new char[padded];
        for (int i = 0; i < source.Length; i++)
        {
            chars[i] = source[i] switch
            {
                '-' => '+',
                '_' => '/',
                _ => source[i],
            };
        }
        for (int i = source.Length; i < padded; i++)
        {
            chars[i] = '=';
        }
        return Convert.FromBase64String(new string(chars));
    }

    /// <summary>
    /// Shares its rules with IsValid but throws FormatException instead of returning false.
    /// </summary>
    private static void Validate(ReadOnlySpan<char> source)
    {
        if (source.Length % 4 == 1)
        {
            throw new FormatException("The input is not a valid Base64Url string.");
        }
        for (int i = 0; i < source.Length; i++)
        {
            if (!IsValidBase64UrlChar(source[i]))
            {
                throw new FormatException("The input is not a valid Base64Url string.");
            }
        }
    }

    /// <summary>
    /// Only ASCII letters, digits, '-' and '_' are accepted, so '=', '+', '/' and whitespace all
    /// count as invalid.
    /// </summary>
    private static bool IsValidBase64UrlChar(char c) => c switch
    {
        >= 'A' and <= 'Z' => true,
        >= 'a' and <= 'z' => true,
        >= '0' and <= '9' => true,
        '-' or '_' => true,
        _ => false,
    };

    private static bool IsValidBase64UrlByte(byte b) => b switch
    {
        >= (byte)'A' and <= (byte)'Z' => true,
        >= (byte)'a' and <= (byte)'z' => true,
        >= (byte)'0' and <= (byte)'9' => true,
        (byte)'-' or (byte)'_' => true,
        _ => false,
    };

    /// <summary>
    /// Assumes destination is at least source.Length long; each caller checks this or sizes the
    /// data first. The checked cast throws OverflowException for any char above 255.
    /// </summary>
    private static void WriteStringToBytes(string source, Span<byte> destination)
    {
        for (int i = 0; i < source.Length; i++)
        {
            destination[i] = checked((byte)source[i]);
        }
    }

    /// <summary>
    /// Widens each byte value to the char with the same code, so byte 0x41 becomes 'A'.
    /// </summary>
    private static char[] BytesToChars(ReadOnlySpan<byte> source)
    {
        char[] chars = new char[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            chars[i] = (char)source[i];
        }
        return chars;
    }
}
