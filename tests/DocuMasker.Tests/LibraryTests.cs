/*
 * Covers the licence, hash and message helpers on a machine without a valid DocuMasker.Server
 * licence. Forged licence XML must be refused, and LicenseManager must delete an invalid file it
 * finds in the personal licence directory. The runtime checks must answer "not licensed", each
 * hash class must give one digest for a path, a FileInfo, bytes and a stream, and ProcessMessage
 * must flatten an exception chain into lines.
 */
using System.Text;
using SYVAZO.Hash;
using SYVAZO.License;
using SYVAZO.Utilities;

namespace DocuMasker.Tests;

public class LibraryTests
{
    /// <summary>
    /// Builds licence XML for DocuMasker.Server with the given expiry and signature text. The
    /// signature is never valid, so the expiry decides which error message the tests see.
    /// </summary>
    private static string LicenseXml(string expires, string signature) =>
        "<License xmlns=\"http://r2bsoftware.com/ProductLicense\"><Data><Products><Product>DocuMasker.Server</Product></Products>" +
        $"<LicenseType>SingleUser</LicenseType><SerialNumber>1</SerialNumber><LicenseExpires>{expires}</LicenseExpires></Data><Signature>{signature}</Signature></License>";

    [Fact]
    public void RefusesLicensesWithWrongSignatureExpiryOrForm()
    {
        // The reason is carried in the inner exception's message: a future expiry leads to the
        // signature error, and a past expiry leads to the expiry error.
        var wrongSignature = Assert.Throws<LicenseException>(() => new License(Encoding.UTF8.GetBytes(LicenseXml("2099-01-01T00:00:00", "00"))));
        Assert.Contains("incorrect signature", wrongSignature.InnerException!.Message);
        var expired = Assert.Throws<LicenseException>(() => new License(new MemoryStream(Encoding.UTF8.GetBytes(LicenseXml("2001-01-01T00:00:00", "00")))));
        Assert.Contains("expired", expired.InnerException!.Message);
        // A licence root without Data or Signature must also raise LicenseException.
        Assert.Throws<LicenseException>(() => new License(Encoding.UTF8.GetBytes("<License xmlns=\"http://r2bsoftware.com/ProductLicense\"/>")));
    }

    [Fact]
    public void LicenseManagerDeletesAnInvalidLicenseFile()
    {
        // The directory is created in case it does not yet exist, and the GUID name keeps the test
        // file apart from any other file there. Reading the invalid licence in ValidLicenses must
        // remove the file.
        Directory.CreateDirectory(LicenseManager.PersonalLicenseDir);
        var path = Path.Combine(LicenseManager.PersonalLicenseDir, $"test-{Guid.NewGuid():N}.lic");
        File.WriteAllText(path, LicenseXml("2099-01-01T00:00:00", "00"));
        Assert.Empty(new LicenseManager().ValidLicenses("DocuMasker.Server"));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AnswersNotLicensedAndRefusesInvalidLicenseFiles()
    {
        // These answers hold only when no valid licence for the product is installed where the
        // tests run.
        Assert.False(RuntimeLicense.IsLicensed("DocuMasker.Server"));
        Assert.Equal("Licens saknas.", RuntimeLicense.LicenseInfo("DocuMasker.Server"));
        Assert.Throws<LicenseException>(() => RuntimeLicense.AssertHasValidLicense("DocuMasker.Server"));
        var product = new ProductLicense("DocuMasker.Server");
        Assert.False(product.IsValid);
        Assert.Equal("Licens saknas.", product.LicenseInfo());

        var invalid = Path.GetTempFileName();
        File.WriteAllText(invalid, LicenseXml("2099-01-01T00:00:00", "00"));
        var messages = new List<string>();
        // The two static calls and the two instance calls, each given an empty path and then the
        // invalid file, must yield exactly three messages, all the same refusal text.
        RuntimeLicense.AddLicense("DocuMasker.Server", "", messages.Add);
        RuntimeLicense.AddLicense("DocuMasker.Server", invalid, messages.Add);
        product.AddLicense("", messages.Add);
        product.AddLicense(invalid, messages.Add);
        File.Delete(invalid);
        Assert.Equal(Enumerable.Repeat("Detta är inte en giltig DocuMasker.Server-licens", 3), messages);
    }

    [Fact]
    public void HashesFilesBytesAndStreams()
    {
        var bytes = Encoding.ASCII.GetBytes("abc");
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        // Each tuple binds the four CalculateHash overloads of one hash class through method-group
        // conversion, plus the expected uppercase hexadecimal digest of the same three bytes.
        var digests = new (Func<string, string>, Func<FileInfo, string>, Func<byte[], string>, Func<Stream, string>, string)[]
        {
            (MD5.CalculateHash, MD5.CalculateHash, MD5.CalculateHash, MD5.CalculateHash, "900150983CD24FB0D6963F7D28E17F72"),
            (SHA1.CalculateHash, SHA1.CalculateHash, SHA1.CalculateHash, SHA1.CalculateHash, "A9993E364706816ABA3E25717850C26C9CD0D89D"),
            (SHA256.CalculateHash, SHA256.CalculateHash, SHA256.CalculateHash, SHA256.CalculateHash, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"),
            (SHA384.CalculateHash, SHA384.CalculateHash, SHA384.CalculateHash, SHA384.CalculateHash, "CB00753F45A35E8BB5A03D699AC65007272C32AB0EDED1631A8B605A43FF5BED8086072BA1E7CC2358BAECA134C825A7"),
            (SHA512.CalculateHash, SHA512.CalculateHash, SHA512.CalculateHash, SHA512.CalculateHash, "DDAF35A193617ABACC417349AE20413112E6FA4E89A97EA20A9EEEE64B55D39A2192992A274FC1A836BA3C23A3FEEBBD454D4423643CE80E2A9AC94FA54CA49F"),
        };
        foreach (var (ofPath, ofFile, ofBytes, ofStream, digest) in digests)
        {
            Assert.Equal(digest, ofPath(path));
            Assert.Equal(digest, ofFile(new FileInfo(path)));
            Assert.Equal(digest, ofBytes(bytes));
            Assert.Equal(digest, ofStream(new MemoryStream(bytes)));
        }
        File.Delete(path);
    }

    [Fact]
    public void ProcessMessageTellsTextAndExceptionChain()
    {
        Assert.Equal("Klart", new ProcessMessage("Klart").Text);
        // A null text gives an empty Text, not null.
        Assert.Equal("", new ProcessMessage((string)null!).Text);
        // The chain is joined with CRLF: the outer exception comes first, and each line is
        // labelled with its level.
        var chain = new ProcessMessage(new InvalidOperationException("outer", new ArgumentException("inner"))).Text.Split("\r\n");
        Assert.StartsWith("Exception: outer", chain[0]);
        Assert.StartsWith("InnerException: inner", chain[1]);
    }
}
