/// <summary>The installer's start button: the program's own animated button in its primary colour.</summary>
internal sealed class SetupMotionButton : MotionButton
{
    public SetupMotionButton() { Primary = true; }
}
