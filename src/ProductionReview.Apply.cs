/// <summary>Applying a reviewed production change: the data takes the reviewed candidate, only while nothing changed since the review.</summary>
public sealed partial class ProductionReview
{
    public void Apply(BusinessData data)
    {
        if (!Matches(data)) throw new System.InvalidOperationException("Önizleme sonrasında kayıtlar veya hazırlanan işlem değişti. Güncel verilerle özeti yeniden hazırlayın.");
        data.AcceptRemote(WireJson.Clone(Candidate));
    }
}
