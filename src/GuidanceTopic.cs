/// <summary>
/// Plain data holder for one guidance topic with matching phrases and steps.
/// </summary>
public class GuidanceTopic
{
	public string Id { get; set; }
	public string Title { get; set; }
	public string Section { get; set; }
	public string[] Matches { get; set; }
	public string[] Steps { get; set; }
}
