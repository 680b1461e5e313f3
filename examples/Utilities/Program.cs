/*
 * Example of the utilities library: runs each of its jobs on the inputs stated here and prints
 * the results.
 */
using System.Security.Cryptography;
using System.Text;
using DorlaDex.Common.Utilities;

// Luhn: body 7992739871 takes check digit 3.
Console.WriteLine($"Luhn digit of 7992739871: {Luhn.Calculate("7992739871")}; 79927398713 valid: {Luhn.Check("79927398713")}");

// DUKPT KSN: BDK id 0x1234, terminal 7, counter 41, packed, then the counter stepped by one.
var ksn = new DukptKsn(0x1234, 7, 41);
byte[] ksnBytes = ksn.KeySerialNumber;
ksnBytes[9]++;
var next = new DukptKsn();
next.SetKsn(ksnBytes);
Console.WriteLine($"KSN {ByteArray.ByteArrayToString(ksn.KeySerialNumber)} -> next {ByteArray.ByteArrayToString(ksnBytes)} ({next.GetString()})");

// BCD: 1234 packs to 12 34 and reads back.
byte[] bcd = BCDEncoding.FromInteger(1234);
Console.WriteLine($"BCD of 1234: {ByteArray.ByteArrayToString(bcd)} -> {BCDEncoding.ToInteger(bcd)}");

// Byte arrays: hex in, XOR, join, ASCII.
byte[] a = ByteArray.StringToByteArray("0F F0 AA");
byte[] b = ByteArray.StringToByteArray("FF FF 00");
Console.WriteLine($"0FF0AA xor FFFF00 = {ByteArray.ByteArrayToString(ByteArray.XOR(a, b))}; joined = {ByteArray.ByteArrayToString(ByteArray.Join(a, b))}; ASCII of 'OK' = {ByteArray.ByteArrayToString(ByteArray.FromAsciiString("OK"))}");

// ISO bitmap: fields 2, 3 and 70 set; bit 70 extends the map.
var bitmap = new AsBitmap();
foreach (int bit in new[] { 2, 3, 70 })
{
    bitmap.SetBit(bit);
}
Console.WriteLine($"Bitmap {ByteArray.ByteArrayToString(bitmap.Primary)} {ByteArray.ByteArrayToString(bitmap.Extended)}: bits {string.Join(",", bitmap.BitsThatAreSet())}");

// RSA: a private key rebuilt from the primes P and Q of a fresh 2048-bit key decrypts what its public key encrypted.
using (RSA original = RSA.Create(2048))
{
    RSAParameters full = original.ExportParameters(true);
    RSAParameters rebuilt = RsaHelper.GetRSAParametersFromPrivateKey(ByteArray.Join(full.P, full.Q), full.Modulus, full.Exponent);
    using RSA rsa = RSA.Create(rebuilt);
    byte[] cipher = original.Encrypt(Encoding.UTF8.GetBytes("secret"), RSAEncryptionPadding.OaepSHA256);
    Console.WriteLine($"RSA key rebuilt from primes decrypts: {Encoding.UTF8.GetString(rsa.Decrypt(cipher, RSAEncryptionPadding.OaepSHA256))}");
}

// SHA: SHA-256 of "abc".
Console.WriteLine($"SHA-256(abc) = {ByteArray.ByteArrayToString(SHAHelper.GetSHA256Hash(Encoding.ASCII.GetBytes("abc")))}");

// AES: a 32-byte (256-bit) key.
Console.WriteLine($"AES key of 32 bytes: {AesHelper.GenerateSymmetricKey(32).Length} bytes");

// Logon timeline: two phases and a milestone, written through a console logger.
var timeline = LogonTimeline.Start(new ConsoleLogger(), "example");
timeline.Record("network", 120);
timeline.Begin("pin");
timeline.Mark("card");
timeline.End("pin");
timeline.Complete("ok");

// String cleaning and date formatting.
Console.WriteLine($"Clean 'a_b-c! 1': '{StringHelper.GetCleanString("a_b-c! 1")}'");
Console.WriteLine($"Now: {DateTimeHelper.GetCurrentLocalTimeFormatted()}");

// The credential model hides its secrets in ToString.
var credential = new WindowsCredential(CredentialType.Generic, CredentialPersistence.LocalMachine, "example-app", "alice", "pa55");
Console.WriteLine(credential);

/// <summary>
/// The library's logger contract on the console, or on a file or function when configured so.
/// </summary>
internal class ConsoleLogger : ILogger
{
    private Action<object> write = Console.WriteLine;

    public void Configure() => write = Console.WriteLine;
    public void Configure(string logFilePath) => write = message => File.AppendAllText(logFilePath, message + Environment.NewLine);
    public void Configure(string logFilePath, string logLevel) => Configure(logFilePath);
    public void Configure(Action<object> customLogFunction) => write = customLogFunction;
    public void Info(object message) => write(message);
    public void Error(object message) => write(message);
    public void Debug(object message) => write(message);
    public void CleanUp() => write = Console.WriteLine;
}
