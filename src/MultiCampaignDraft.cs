using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>The campaign that a draft proposes for one item.</summary>
public sealed class ItemCampaign { public string Item; public DateTime From, Through; public decimal Price; }

/// <summary>
/// A previewed set of item campaigns with its counts: prices capped at the normal price, campaigns
/// that cancel an existing one, and the item data fingerprint it was made from.
/// </summary>
public sealed class MultiCampaignDraft
{
    public readonly List<ItemCampaign> Campaigns;
    public readonly int Capped, CombinedCancellations;
    public int Praised;
    public readonly string Fingerprint;

    public MultiCampaignDraft(List<ItemCampaign> campaigns, int capped, int combinedCancellations, string fingerprint)
    {
        Campaigns = campaigns ?? new List<ItemCampaign>(); Capped = capped; CombinedCancellations = combinedCancellations; Fingerprint = fingerprint;
    }

    public ItemCampaign Campaign(string item) { return Campaigns.FirstOrDefault(c => c.Item == item); }
}

/// <summary>What the bulk campaign tab keeps in its Tag to come back to: the search, grid, settings and status.</summary>
public sealed class BulkCampaignPageState { public string Search; public DataGridView Grid; public Control Settings; public Label Status; }
