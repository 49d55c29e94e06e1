/// <summary>What the client sends with "edoc-prepare" (as JSON in ApiRequest.Payload): the ready draft, the chosen provider and the draft's unsigned XML.</summary>
public sealed class Payload
{
    public string DeliveryDraftId, DeliveryProvider, DeliveryXml;
}
