/*
 * Declares two contracts with no implementation here: a provider with a test flag that submits an
 * immutable payload under a key and finds receipts by key, and a signature adapter that signs
 * unsigned XML with an X.509 certificate and verifies signed XML, both chosen per document kind.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SysaNix
{
    public interface IEInvoiceTestProvider
    {
        bool IsTest { get; }
        EInvoiceReceipt Submit(string key, string immutablePayload);
        EInvoiceReceipt Find(string key);
    }

    public interface IEInvoiceSignatureAdapter
    {
        string Id { get; }
        bool Supports(string documentKind);
        string Sign(string documentKind, string immutableUnsignedXml, X509Certificate2 certificate);
        bool Verify(string documentKind, string signedXml);
    }
}
