/*
 * Tests of the utilities library: one per job, each through the library's public call.
 */
using System.Security.Cryptography;
using System.Text;
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.Utilities;
using Xunit;

namespace Security.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void LuhnComputesAndChecksTheCheckDigit()
        {
            // 7992739871 is the usual Luhn example, whose check digit is 3.
            Assert.Equal(3, Luhn.Calculate("7992739871"));
            // Changing the last digit of a valid number must make the check fail.
            Assert.True(Luhn.Check("4111111111111111"));
            Assert.False(Luhn.Check("4111111111111112"));
        }

        [Fact]
        public void DukptKsnParsesTerminalAndCounterAndStepsTheCounter()
        {
            var ksn = new DukptKsn();
            // Trace: bytes 3 and 4 give BdkId 0x1234. The last three bytes, 0x2500FF, keep their
            // low 21 bits as the counter, 0x0500FF; the bit above them gives TerminalId 1.
            ksn.SetKsn(new byte[] { 0, 0, 0, 0x12, 0x34, 0x00, 0x00, 0x25, 0x00, 0xFF });
            Assert.Equal((ulong)0x1234, ksn.BdkId);
            Assert.Equal(1u, ksn.TerminalId);
            Assert.Equal(0x50000u + 0xFF, ksn.TransactionCounter);

            var next = new DukptKsn(ksn.BdkId, ksn.TerminalId, ksn.TransactionCounter + 1);
            // Counter 0x50100 plus the terminal bit repacks to 0x25 0x01 0x00, showing the counter
            // carried into the higher byte.
            Assert.Equal(new byte[] { 0, 0, 0, 0x12, 0x34, 0x00, 0x00, 0x25, 0x01, 0x00 }, next.KeySerialNumber);
        }

        [Fact]
        public void BcdPacksTwoDigitsPerByteAndReadsBack()
        {
            // Five digits are padded with a leading zero nibble to 01 23 45.
            byte[] bcd = BCDEncoding.FromInteger(12345);
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45 }, bcd);
            Assert.Equal(12345, BCDEncoding.ToInteger(bcd));
            // ToBcdInteger reads 01 02 as the binary 0x0102, which is 258 rather than 102.
            Assert.Equal(258, BCDEncoding.ToBcdInteger(new byte[] { 0x01, 0x02 }));
        }

        [Fact]
        public void ByteArraysConvertHexXorAndAlign()
        {
            // Spaces between hex pairs are skipped on input; output is upper case with no
            // separators.
            byte[] a = ByteArray.StringToByteArray("0F F0 AA");
            // 0F F0 AA XOR FF FF 00 gives F0 0F AA.
            Assert.Equal("F00FAA", ByteArray.ByteArrayToString(ByteArray.XOR(a, new byte[] { 0xFF, 0xFF, 0x00 })));
            // A non-hex digit yields an empty array rather than an exception.
            Assert.Empty(ByteArray.StringToByteArray("0G"));
            // Ten bytes round up to the next multiple of 8.
            Assert.Equal(16, ByteArray.AlignBytes(new byte[10], 8).Length);
        }

        [Fact]
        public void BitmapSetsFieldsAndExtendsPast64()
        {
            var bitmap = new AsBitmap();
            // Field 2 is the second bit from the top of byte 0, so 0x40.
            bitmap.SetBit(2);
            // Field 70 needs the extended bitmap, which sets field 1 (0x80) in the primary, making
            // 0xC0. 70 - 64 = 6 puts it at 0x04 in Extended[0].
            bitmap.SetBit(70);
            Assert.True(bitmap.IsExtended);
            Assert.Equal(0xC0, bitmap.Primary[0]);
            Assert.Equal(0x04, bitmap.Extended[0]);

            var loaded = new AsBitmap();
            // Load returns the 16 bytes it consumed. The listed fields are 2 and 70, with the
            // extension bit 1 left out.
            Assert.Equal(16, loaded.Load(ByteArray.Join(bitmap.Primary, bitmap.Extended), 0));
            Assert.Equal(new[] { 2, 70 }, loaded.BitsThatAreSet());

            // A bitmap built with false rejects field 70.
            Assert.Throws<ArgumentOutOfRangeException>(() => new AsBitmap(false).SetBit(70));
        }

        [Fact]
        public void RsaKeyRebuiltFromPrimesDecrypts()
        {
            using RSA original = RSA.Create(2048);
            RSAParameters full = original.ExportParameters(true);
            // Rebuilt from only P, Q, modulus and exponent; decrypting the original key's
            // ciphertext shows the derived private fields are correct.
            RSAParameters rebuilt = RsaHelper.GetRSAParametersFromPrivateKey(ByteArray.Join(full.P, full.Q), full.Modulus, full.Exponent);

            using RSA rsa = RSA.Create(rebuilt);
            byte[] cipher = original.Encrypt(Encoding.UTF8.GetBytes("secret"), RSAEncryptionPadding.OaepSHA256);
            Assert.Equal("secret", Encoding.UTF8.GetString(rsa.Decrypt(cipher, RSAEncryptionPadding.OaepSHA256)));

            // Primes whose InverseQ has a leading zero byte: the rebuilt key keeps every field at
            // its full length.
            byte[] pq = ByteArray.StringToByteArray("EF1296BDAFBA8029307D5EB6F249793F5E4085AC5BCBF7C2868B58DC1AC0D51DD933F2B5934B386B0D4B8F92C44A502AAC5CDF43DD0941B35066F50C87D80E93C0C6EA2D6C8FC6662770AB829514EE39035ED2E3D1F3691E2C334BCA6568F246A6179BE5F3F121E20EC82ADD4757AE2EDDFCC411846FBCA61E4D30BC4E1C6499");
            // The first 64 bytes are taken as P and the rest as Q; their product is the modulus.
            byte[] modulus = RsaHelper.MakeByteArray(RsaHelper.MakeBigInteger(pq[..64]) * RsaHelper.MakeBigInteger(pq[64..]));
            RSAParameters zeroLedParameters = RsaHelper.GetRSAParametersFromPrivateKey(pq, modulus, new byte[] { 1, 0, 1 });
            // .NET requires the CRT fields to be exactly half the modulus length, here 64 of 128
            // bytes.
            Assert.Equal(64, zeroLedParameters.InverseQ.Length);
            using RSA zeroLed = RSA.Create(zeroLedParameters);
            // A round trip through the rebuilt 1024-bit key only.
            Assert.Equal("secret", Encoding.UTF8.GetString(zeroLed.Decrypt(zeroLed.Encrypt(Encoding.UTF8.GetBytes("secret"), RSAEncryptionPadding.OaepSHA1), RSAEncryptionPadding.OaepSHA1)));
        }

        [Fact]
        public async Task HttpTimeoutTakesOnlyPositiveSecondsAndStillAppliesAfterASend()
        {
            var logger = new Logger();
            logger.Configure();
            // A listener that never answers, so each request ends at the timeout.
            using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            string uri = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/";

            var http = new HttpUtils(logger);
            // Zero is ignored, so the one-second setting holds for the first request.
            http.SetTimeout(0);
            http.SetTimeout(1);
            // A timed-out request returns null.
            Assert.Null(await http.HttpGet(uri));
            // Changed after a send has already gone out; taking at least 1.5 seconds shows the
            // two-second value applied rather than the old one.
            http.SetTimeout(2);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Null(await http.HttpGet(uri));
            Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 10);
        }

        [Fact]
        public void ShaHashesMatchKnownDigests()
        {
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            // The SHA-256 digest of "abc" is the standard test vector; SHA-384 and SHA-512 are
            // checked by length only.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", ByteArray.ByteArrayToString(SHAHelper.GetSHA256Hash(abc)));
            Assert.Equal(48, SHAHelper.GetSHA384Hash(abc).Length);
            Assert.Equal(64, SHAHelper.GetSHA512Hash(abc).Length);
        }

        [Fact]
        public void AesKeysHaveTheAskedSizeAndDiffer()
        {
            byte[] key = AesHelper.GenerateSymmetricKey(32);
            Assert.Equal(32, key.Length);
            // Two generated keys must not be equal.
            Assert.NotEqual(key, AesHelper.GenerateSymmetricKey(32));
        }

        [Fact]
        public void LogonTimelineSummarisesPhasesOnceThroughTheLogger()
        {
            var lines = new List<string>();
            var logger = new Logger();
            logger.Configure(line => lines.Add(line.ToString()));

            var timeline = LogonTimeline.Start(logger, "t");
            // Records under one name add up, giving 150 ms over two records.
            timeline.Record("net", 100);
            timeline.Record("net", 50);
            timeline.Begin("ui");
            // Ending a phase never begun returns null.
            Assert.Null(timeline.End("pin"));
            timeline.Complete("ok");
            // A second Complete must not write a second summary, which Assert.Single checks.
            timeline.Complete("again");
            logger.CleanUp();

            string summary = Assert.Single(lines, l => l.Contains("TOTAL"));
            Assert.Contains($"TIMING {timeline.RunId} TOTAL", summary);
            Assert.Contains("outcome=ok | net 150ms x2 | ui ", summary);
            // "ui" was begun but never ended, so the summary marks it open.
            Assert.EndsWith("(open)", summary);
        }

        [Fact]
        public void StringAndDateHelpersFormat()
        {
            // Underscore and '!' are removed; letters, digits, hyphen and space are kept.
            Assert.Equal("ab-c 1", StringHelper.GetCleanString("a_b-c! 1"));
            // The formatted time starts with today's date in the current culture's short date
            // pattern.
            Assert.StartsWith(DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern), DateTimeHelper.GetCurrentLocalTimeFormatted());
        }

        [Fact]
        public void CredentialModelRedactsItsSecretsWhenPrinted()
        {
            var credential = new WindowsCredential(CredentialType.Generic, CredentialPersistence.LocalMachine, "app", "alice", "pa55");
            // ToString hides the user name and password, while the Password property still returns
            // the value.
            Assert.Equal("CredentialType: Generic, ApplicationName: app, UserName: [REDACTED], Password: [REDACTED]", credential.ToString());
            Assert.Equal("pa55", credential.Password);
        }
    }
}
