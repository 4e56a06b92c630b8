namespace Desktop
{
    /// <summary>
    /// How a caption button is drawn. Normal is the default for a new button; Expanded marks a
    /// menu button whose drop-down menu is open.
    /// </summary>
    public enum CaptionButtonState
    {
        Normal,
        Over,
        Pressed,
        Expanded
    }
}
