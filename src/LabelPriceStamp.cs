using System;
/// <summary>The label content signature that a user confirmed as printed on the shelf for one item.</summary>
public sealed class LabelPriceStamp{public string Item,Signature;public DateTime ConfirmedUtc;}
