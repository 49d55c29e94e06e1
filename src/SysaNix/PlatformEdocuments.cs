/*
 * Declares the e-delivery contract. A provider builds an XML payload from a document record and
 * validates it by kind. Submission and status queries use an idempotency key, while cancellation
 * and its query use a separate cancellation key. Every remote call takes a credential string.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SysaNix
{
    // Provider-neutral e-delivery contract.
    public interface IEDeliveryProvider
    {
        string Id { get; }
        bool Sandbox { get; }
        string BuildPayload(EDocumentRecord document);
        void ValidatePayload(string kind, string xml);
        EDeliveryResult Submit(string idempotencyKey, string kind, string xml, string credential);
        EDeliveryResult Query(string idempotencyKey, string remoteId, string credential);
        bool CanCancel(string remoteId, string credential);
        EDeliveryResult Cancel(string cancellationKey, string remoteId, string reason, string credential);
        EDeliveryResult QueryCancellation(string cancellationKey, string remoteId, string credential);
        byte[] DownloadOriginal(string remoteId, string credential);
    }

    /// <summary>
    /// Adds a payload builder that takes a caller-supplied reserved number; NeedsLocalNumber is the
    /// flag a caller can read to choose between it and BuildPayload.
    /// </summary>
    public interface IEDeliveryNumberedProvider : IEDeliveryProvider
    {
        bool NeedsLocalNumber { get; }
        string BuildNumberedPayload(EDocumentRecord document, string reservedNumber);
    }
}
