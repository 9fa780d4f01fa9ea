using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Norvatec.Crypto;
using Xunit;

namespace Security.Tests
{
    public class TimestampTests
    {
        public TimestampTests()
        {
            StandIns.Start();
        }

        [Fact]
        public void TimestampsDataAndParsesTheToken()
        {
            // the default constructor reads Norvatec.Crypto.TspService.Url from the app settings
            byte[] token = new TspRequest().GetDigitalTimestamp("Data k orazítkování");
            TspRequest.TSInfo info = TspRequest.ParseTimestamp(token);
            // The string overload stamps the SHA-512 of the text's UTF-8 bytes, so that is the
            // hash the token must carry.
            Assert.Equal(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes("Data k orazítkování")), info.Hash);
            Assert.Equal("Stub Timestamp Authority", info.SignerIdIssuer.CN);
            Assert.True(Math.Abs((DateTime.UtcNow - info.GenTime).TotalMinutes) < 5);

            // The digest overload takes a ready hash plus the OID of its algorithm, here SHA-256,
            // matching the digest; ParseTimestamp also accepts the token as Base64.
            byte[] digest = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            Assert.Equal(digest, TspRequest.ParseTimestamp(Convert.ToBase64String(
                new TspRequest(null, StandIns.TsaUrl).GetDigitalTimestamp(digest, "2.16.840.1.101.3.4.2.1"))).Hash);

            // a token that names no TSA
            TspRequest.TSInfo noTsa = TspRequest.ParseTimestamp(TestCerts.Timestamp(digest).GetEncoded());
            Assert.Null(noTsa.TsaInfo);
            Assert.Equal("Test TSA", noTsa.SignerIdIssuer.CN);
        }

        [Fact]
        public void RejectedRequestAndWrongReplyThrow()
        {
            Exception rejected = Assert.Throws<Exception>(() => new TspRequest(null, StandIns.TsaUrl).GetDigitalTimestamp(MD5.Create().ComputeHash(new byte[1]), "1.2.840.113549.2.5"));
            Assert.Contains("Status = 2 (rejection)", rejected.Message);

            // The Telretia server is not a TSA, so its reply fails the content-type check.
            Exception wrongType = Assert.Throws<Exception>(() => new TspRequest(null, StandIns.TelretiaUrl).GetDigitalTimestamp("data"));
            Assert.Contains("Expected Content-Type application/timestamp-reply", wrongType.Message);

            Assert.Throws<Exception>(() => new TspRequest(null, "http://127.0.0.1:1/").GetDigitalTimestamp("data"));
        }

        [Fact]
        public void FindsFirstAnsweringServer()
        {
            HttpServerAvailabilityTester tester = new HttpServerAvailabilityTester();
            // Profile 0 is a closed port, so profile 1 must be the first to answer with an
            // accepted code; Finish waits up to 30000 ms.
            tester.AddTSServerProfile("http://127.0.0.1:1/", null, null, null);
            tester.AddTSServerProfile(StandIns.TsaUrl, "login", "heslo", null);
            tester.AddAcceptedHttpCode(HttpStatusCode.MethodNotAllowed);
            tester.Start();
            int profile;
            Assert.True(tester.Finish(30000, out profile));
            Assert.Equal(1, profile);

            HttpServerAvailabilityTester none = new HttpServerAvailabilityTester();
            // When only 200 is accepted, Finish still returns true but reports -1 for the profile
            // index.
            none.AddTSServerProfile(StandIns.TsaUrl, null, null, null);
            none.AddAcceptedHttpCode(HttpStatusCode.OK);
            none.Start();
            Assert.True(none.Finish(30000, out profile));
            Assert.Equal(-1, profile);
        }
    }
}
