using System.Drawing;

/// <summary>The input colours of the client: white fields with the ink colour of its pages.</summary>
static class Theme
{
    public static readonly Color Input = Color.White;
    public static readonly Color Text = Color.FromArgb(30, 40, 61);
}
