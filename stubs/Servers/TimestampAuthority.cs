// Stand-in for an RFC 3161 timestamp authority (TspRequest, PdfSigner, HttpServerAvailabilityTester).
// Answers a POST of application/timestamp-query with a real timestamp reply made by BouncyCastle,
// signed by a key and certificate made at start; anything else gets 405.
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Stubs.Servers
{
    public class TimestampAuthority
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly TimeStampResponseGenerator _Generator;
        private long _Serial;

        public TimestampAuthority(int port)
        {
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair kp = keyGen.GenerateKeyPair();

            X509Name name = new X509Name("CN=Stub Timestamp Authority,O=Security stubs");
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(kp.Public);
            certGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            // The key and a self-signed certificate are made anew at each start, unlike a public
            // TSA whose certificate comes from a CA, so chain building finds no trusted root.
            X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", kp.Private));

            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(kp.Private, cert, NistObjectIdentifiers.IdSha256.Id, "1.2.3.4.1");
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            tokenGen.SetTsa(new GeneralName(name));
            _Generator = new TimeStampResponseGenerator(tokenGen, new[] {
                OiwObjectIdentifiers.IdSha1.Id, NistObjectIdentifiers.IdSha256.Id,
                NistObjectIdentifiers.IdSha384.Id, NistObjectIdentifiers.IdSha512.Id });

            _Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _Listener.GetContext(); }
                catch { return; }
                try
                {
                    if (ctx.Request.HttpMethod != "POST" || ctx.Request.ContentType != "application/timestamp-query")
                    {
                        ctx.Response.StatusCode = 405;
                    }
                    else
                    {
                        MemoryStream ms = new MemoryStream();
                        ctx.Request.InputStream.CopyTo(ms);
                        TimeStampRequest request = new TimeStampRequest(ms.ToArray());
                        // Serials restart at 1 with each run, while RFC 3161 requires them to be
                        // unique per TSA.
                        TimeStampResponse response = _Generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _Serial)), DateTime.UtcNow);
                        byte[] reply = response.GetEncoded();
                        ctx.Response.ContentType = "application/timestamp-reply";
                        ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("TSA: " + ex.Message);
                    ctx.Response.StatusCode = 400;
                }
                ctx.Response.Close();
            }
        }
    }
}
