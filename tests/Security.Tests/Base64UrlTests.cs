/*
 * Tests the Base64Url encode, decode and validation calls from System.Buffers.Text against fixed
 * inputs whose expected text is written beside them. Sizing, whole-buffer, Try, block-wise and
 * in-place forms are each checked. Most checks cover both char and UTF-8 byte output, so changing
 * one form's expectation usually needs the matching change in the other. The shared fields hold
 * the inputs, and Text is the first five bytes of Six, so decode tests can compare any decoded
 * prefix against Six.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text;

namespace Security.Tests;

public class Base64UrlTests
{
    // 0xFB 0xFF is "+/8=" in padded Base64, so it shows both swapped chars and the dropped '='.
    private static readonly byte[] Swapped = { 0xFB, 0xFF };
    /// <summary>
    /// Five bytes leave a two-byte tail after one whole group, so the encoding ends in a three-char
    /// partial group with no padding.
    /// </summary>
    private static readonly byte[] Text = Encoding.UTF8.GetBytes("a?b>c"); // "YT9iPmM"
    /// <summary>
    /// Six bytes form exactly two 3-byte groups and encode to eight chars, which lets block-wise
    /// tests stop cleanly between groups.
    /// </summary>
    private static readonly byte[] Six = Encoding.UTF8.GetBytes("a?b>cd"); // "YT9iPmNk"

    /// <summary>
    /// ASCII is enough to build expected UTF-8 output, since the Base64Url alphabet is all ASCII.
    /// </summary>
    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    [Fact]
    public void SizesBuffers()
    {
        // Five bytes are 40 bits, and at 6 bits per char that rounds up to 7 chars, with no
        // padding added.
        Assert.Equal(7, Base64Url.GetEncodedLength(5));
        // Seven chars are one 4-char block giving 3 bytes plus a 3-char tail giving 2, so at most
        // 5 bytes.
        Assert.Equal(5, Base64Url.GetMaxDecodedLength(7));
        Assert.Throws<ArgumentOutOfRangeException>(() => Base64Url.GetEncodedLength(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Base64Url.GetMaxDecodedLength(-1));
        Assert.Throws<OverflowException>(() => Base64Url.GetEncodedLength(int.MaxValue / 4 + 1));
        Assert.Throws<OverflowException>(() => Base64Url.GetMaxDecodedLength(int.MaxValue / 3 + 1));
    }

    [Fact]
    public void EncodesToText()
    {
        Assert.Equal("-_8", Base64Url.EncodeToString(Swapped));
        Assert.Equal("", Base64Url.EncodeToString(ReadOnlySpan<byte>.Empty));

        var chars = new char[8];
        // The buffer has one spare char, and only the 7 chars the call reports are read back.
        Assert.Equal(7, Base64Url.EncodeToChars(Text, chars));
        Assert.Equal("YT9iPmM", new string(chars, 0, 7));
        // A short destination throws in this form, while the Try form below returns false and sets
        // written to 0.
        Assert.Throws<ArgumentException>(() => Base64Url.EncodeToChars(Text, new char[6]));

        Assert.True(Base64Url.TryEncodeToChars(Text, chars, out int written));
        Assert.Equal(7, written);
        Assert.False(Base64Url.TryEncodeToChars(Text, new char[6], out written));
        Assert.Equal(0, written);
    }

    [Fact]
    public void EncodesToUtf8()
    {
        Assert.Equal(Ascii("YT9iPmM"), Base64Url.EncodeToUtf8(Text));

        var bytes = new byte[7];
        Assert.Equal(7, Base64Url.EncodeToUtf8(Text, bytes));
        Assert.Equal(Ascii("YT9iPmM"), bytes);
        Assert.Throws<ArgumentException>(() => Base64Url.EncodeToUtf8(Text, new byte[6]));

        // The buffer still holds the previous output, so only the first written bytes are
        // compared.
        Assert.True(Base64Url.TryEncodeToUtf8(Swapped, bytes, out int written));
        Assert.Equal(Ascii("-_8"), bytes[..written]);
        Assert.False(Base64Url.TryEncodeToUtf8(Text, new byte[6], out written));
        Assert.Equal(0, written);
    }

    // Source length, destination length, final block; then status, bytes consumed, text written.
    [Theory]
    [InlineData(5, 7, true, OperationStatus.Done, 5, "YT9iPmM")]
    [InlineData(0, 0, false, OperationStatus.Done, 0, "")]
    [InlineData(6, 8, false, OperationStatus.Done, 6, "YT9iPmNk")]
    [InlineData(5, 8, false, OperationStatus.NeedMoreData, 3, "YT9i")]
    [InlineData(6, 7, false, OperationStatus.DestinationTooSmall, 3, "YT9i")]
    [InlineData(5, 6, true, OperationStatus.DestinationTooSmall, 3, "YT9i")]
    public void EncodesBlockWise(int sourceLength, int destinationLength, bool isFinalBlock, OperationStatus status, int consumed, string expected)
    {
        // With isFinalBlock false, only whole 3-byte groups are encoded, so 5 bytes stop after one
        // group with NeedMoreData and 3 consumed. With a short destination, encoding stops at the
        // last group that fits: 6 bytes into 7 chars write "YT9i", and the 3 chars left are too
        // few for the next group's 4.
        ReadOnlySpan<byte> source = Six.AsSpan(0, sourceLength);

        var chars = new char[destinationLength];
        // Each row runs through both the char form and the UTF-8 form, so both must agree on
        // status, consumed count and output.
        Assert.Equal(status, Base64Url.EncodeToChars(source, chars, out int bytesConsumed, out int charsWritten, isFinalBlock));
        Assert.Equal(consumed, bytesConsumed);
        Assert.Equal(expected, new string(chars, 0, charsWritten));

        var bytes = new byte[destinationLength];
        Assert.Equal(status, Base64Url.EncodeToUtf8(source, bytes, out bytesConsumed, out int bytesWritten, isFinalBlock));
        Assert.Equal(consumed, bytesConsumed);
        Assert.Equal(Ascii(expected), bytes[..bytesWritten]);
    }

    [Fact]
    public void EncodesInPlace()
    {
        var buffer = new byte[8];
        Text.CopyTo(buffer, 0);
        // The input sits at the start of the buffer, and dataLength 5 marks where it ends; the
        // 7-byte result needs the 8-byte buffer's extra room.
        Assert.True(Base64Url.TryEncodeToUtf8InPlace(buffer, Text.Length, out int written));
        Assert.Equal(Ascii("YT9iPmM"), buffer[..written]);

        var small = (byte[])Text.Clone();
        // A buffer exactly as long as the input can't hold the longer encoding, so the call
        // returns false with written 0 and leaves the bytes unchanged.
        Assert.False(Base64Url.TryEncodeToUtf8InPlace(small, small.Length, out written));
        Assert.Equal(0, written);
        Assert.Equal(Text, small);

        // A dataLength outside the range from 0 to the buffer length throws rather than returning
        // false.
        Assert.Throws<ArgumentOutOfRangeException>(() => Base64Url.TryEncodeToUtf8InPlace(small, small.Length + 1, out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => Base64Url.TryEncodeToUtf8InPlace(small, -1, out _));
    }

    [Fact]
    public void DecodesText()
    {
        Assert.Equal(Swapped, Base64Url.DecodeFromChars("-_8"));
        Assert.Empty(Base64Url.DecodeFromChars(""));

        var bytes = new byte[5];
        Assert.Equal(5, Base64Url.DecodeFromChars("YT9iPmM", bytes));
        Assert.Equal(Text, bytes);
        // Seven chars decode to 5 bytes, so a 4-byte destination throws here and makes the Try
        // form below return false.
        Assert.Throws<ArgumentException>(() => Base64Url.DecodeFromChars("YT9iPmM", new byte[4]));

        Assert.True(Base64Url.TryDecodeFromChars("-_8", bytes, out int written));
        Assert.Equal(Swapped, bytes[..written]);
        Assert.False(Base64Url.TryDecodeFromChars("YT9iPmM", new byte[4], out written));
        Assert.Equal(0, written);
    }

    [Theory]
    [InlineData("+_8")]
    [InlineData("-_8=")]
    [InlineData("YT9 PmM")]
    [InlineData("YT9iP")]
    public void RejectsBadTextWithFormatException(string text)
    {
        // In "YT9iP" the fifth char stands alone after a full block and cannot carry a whole byte.
        Assert.Throws<FormatException>(() => Base64Url.DecodeFromChars(text));
        // Unlike the destination check, bad input is not turned into false.
        Assert.Throws<FormatException>(() => Base64Url.TryDecodeFromChars(text, new byte[8], out _));
    }

    [Fact]
    public void DecodesUtf8()
    {
        Assert.Equal(Text, Base64Url.DecodeFromUtf8(Ascii("YT9iPmM")));

        var bytes = new byte[5];
        Assert.Equal(5, Base64Url.DecodeFromUtf8(Ascii("YT9iPmM"), bytes));
        Assert.Equal(Text, bytes);

        Assert.True(Base64Url.TryDecodeFromUtf8(Ascii("-_8"), bytes, out int written));
        Assert.Equal(Swapped, bytes[..written]);

        // 'é' in UTF-8 is 0xC3 0xA9: each byte widens to a char outside the alphabet.
        Assert.Throws<FormatException>(() => Base64Url.DecodeFromUtf8(Encoding.UTF8.GetBytes("YT9é")));
    }

    // Text, destination length, final block; then status, chars consumed, bytes written.
    [Theory]
    [InlineData("YT9iPmM", 5, true, OperationStatus.Done, 7, 5)]
    [InlineData("YT9iPmNk", 6, false, OperationStatus.Done, 8, 6)]
    [InlineData("YT+iPmM", 5, true, OperationStatus.InvalidData, 2, 0)]
    [InlineData("YT9iPmM", 5, false, OperationStatus.NeedMoreData, 4, 3)]
    [InlineData("YT9iP", 8, true, OperationStatus.InvalidData, 4, 3)]
    [InlineData("YT9iPmM", 4, true, OperationStatus.DestinationTooSmall, 4, 3)]
    [InlineData("YT9iPmNk", 5, false, OperationStatus.DestinationTooSmall, 4, 3)]
    public void DecodesBlockWise(string text, int destinationLength, bool isFinalBlock, OperationStatus status, int consumed, int written)
    {
        var bytes = new byte[destinationLength];
        // When the block is not final, only whole 4-char blocks are decoded, so "YT9iPmM" stops at
        // 4 chars and 3 bytes with NeedMoreData. A short destination stops before the block that
        // would overflow it: with 4 bytes, the "PmM" tail needs 2 more after the first 3.
        Assert.Equal(status, Base64Url.DecodeFromChars(text, bytes, out int charsConsumed, out int bytesWritten, isFinalBlock));
        Assert.Equal((consumed, written), (charsConsumed, bytesWritten));
        // Every decoded prefix matches the same prefix of Six, because Text is Six's first five
        // bytes.
        Assert.Equal(Six[..written], bytes[..written]);

        bytes = new byte[destinationLength];
        Assert.Equal(status, Base64Url.DecodeFromUtf8(Ascii(text), bytes, out int bytesConsumed, out bytesWritten, isFinalBlock));
        Assert.Equal((consumed, written), (bytesConsumed, bytesWritten));
        Assert.Equal(Six[..written], bytes[..written]);
    }

    [Fact]
    public void DecodesInPlace()
    {
        byte[] buffer = Ascii("YT9iPmM");
        // Decoding overwrites the start of the same buffer and returns the byte count, so 7 chars
        // shrink to 5 bytes.
        Assert.Equal(5, Base64Url.DecodeFromUtf8InPlace(buffer));
        Assert.Equal(Text, buffer[..5]);
        // Bytes past the decoded length keep their old content.
        Assert.Equal(Ascii("mM"), buffer[5..]);
    }

    // Text; then validity and decoded length.
    [Theory]
    [InlineData("YT9iPmM", true, 5)]
    [InlineData("", true, 0)]
    [InlineData("YT9iP", false, 0)]
    [InlineData("YT9iPm=", false, 0)]
    public void Validates(string text, bool valid, int decodedLength)
    {
        Assert.Equal(valid, Base64Url.IsValid(text));
        // The out length is the decoded byte count for valid text and 0 otherwise; for example,
        // "YT9iPmM" gives 5.
        Assert.Equal(valid, Base64Url.IsValid(text, out int length));
        Assert.Equal(decodedLength, length);

        // The same rows go through the UTF-8 overloads, so the char and byte validators must
        // agree.
        Assert.Equal(valid, Base64Url.IsValid(Ascii(text)));
        Assert.Equal(valid, Base64Url.IsValid(Ascii(text), out length));
        Assert.Equal(decodedLength, length);
    }
}
