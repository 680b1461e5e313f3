/*
 * Tests of the models: the VGS host catalog and the device pipe's framing.
 */
using System.IO;
using SerenityCompanion.Models;
using SerenityCompanion.Models.Pipe;
using Xunit;

namespace Security.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void HostCatalogParsesPairsSkipsMalformedOnesAndFinds()
        {
            // Entries split on '|', each at its first '='. Entries with an empty or blank name or
            // host are skipped ("=x", "AS=", " =y", ""), and so is one with no '=' ("US"). "A=b=c"
            // keeps "b=c" as its host, spaces are trimmed, and a repeated name in another case is
            // kept.
            var entries = VgsHostCatalog.Parse("EU=eu.example|=x|US|AS=| =y||A=b=c| UK = uk.example |eu=second.example");

            Assert.Equal(new[] { "EU", "A", "UK", "eu" }, entries.Select(e => e.Name));
            Assert.Equal("b=c", entries[1].Host);
            Assert.Equal("uk.example", entries[2].Host);
            // FindByName ignores case and returns the first match, so "Eu" finds "EU" before "eu".
            Assert.Equal("eu.example", VgsHostCatalog.FindByName(entries, "Eu").Host);
            // FindByHost also ignores case.
            Assert.Equal("UK", VgsHostCatalog.FindByHost(entries, "UK.EXAMPLE").Name);
            // "US" was skipped as malformed, so it is not found.
            Assert.Null(VgsHostCatalog.FindByName(entries, "US"));
            // Input made only of spaces gives no entries.
            Assert.Empty(VgsHostCatalog.Parse("  "));
        }

        [Fact]
        public async Task PipeFramesRoundTripAndEndCleanly()
        {
            var stream = new MemoryStream();
            byte[] request = DevicePipeProtocol.ToBytes("{\"action\":\"ping\",\"body\":\"{}\"}");
            await DevicePipeProtocol.WriteFrameAsync(stream, request, CancellationToken.None);
            // ToBytes(null) gives an empty payload, which is written as a zero-length frame.
            await DevicePipeProtocol.WriteFrameAsync(stream, DevicePipeProtocol.ToBytes(null), CancellationToken.None);

            // Each frame begins with its length in 4 little-endian bytes. The request is under 256
            // bytes, so only the first byte is non-zero.
            Assert.Equal(new byte[] { (byte)request.Length, 0, 0, 0 }, stream.ToArray().Take(4));
            stream.Position = 0;
            Assert.Equal("{\"action\":\"ping\",\"body\":\"{}\"}", DevicePipeProtocol.FromBytes(await DevicePipeProtocol.ReadFrameAsync(stream, CancellationToken.None)));
            // The zero-length frame reads back as an empty array. At the end of the stream the
            // read returns null, which tells a clean end apart from an empty message.
            Assert.Empty(await DevicePipeProtocol.ReadFrameAsync(stream, CancellationToken.None));
            Assert.Null(await DevicePipeProtocol.ReadFrameAsync(stream, CancellationToken.None));
        }

        [Fact]
        public async Task PipeFramesPastTheLimitOrCutShortAreRefused()
        {
            var stream = new MemoryStream();
            // A payload over the limit throws before anything is written, so the stream stays
            // empty.
            await Assert.ThrowsAsync<InvalidOperationException>(() => DevicePipeProtocol.WriteFrameAsync(stream, new byte[DevicePipeProtocol.MaxFrameBytes + 1], CancellationToken.None));
            Assert.Equal(0, stream.Length);

            // A length prefix past MaxFrameBytes, or an all-ones prefix, is refused as bad data
            // with no body.
            byte[] tooLong = BitConverter.GetBytes(DevicePipeProtocol.MaxFrameBytes + 1);
            await Assert.ThrowsAsync<InvalidDataException>(() => DevicePipeProtocol.ReadFrameAsync(new MemoryStream(tooLong), CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => DevicePipeProtocol.ReadFrameAsync(new MemoryStream(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }), CancellationToken.None));
            // A body shorter than its prefix, or a cut-off prefix, throws EndOfStreamException,
            // unlike the null returned at a frame boundary.
            await Assert.ThrowsAsync<EndOfStreamException>(() => DevicePipeProtocol.ReadFrameAsync(new MemoryStream(new byte[] { 5, 0, 0, 0, 1, 2 }), CancellationToken.None));
            await Assert.ThrowsAsync<EndOfStreamException>(() => DevicePipeProtocol.ReadFrameAsync(new MemoryStream(new byte[] { 5, 0 }), CancellationToken.None));
        }
    }
}
