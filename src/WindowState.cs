namespace Xbox360Game1
{
    /// <summary>
    /// Life of a menu window: it slides in while Starting, takes input while Active, slides out
    /// while Ending and is hidden while Inactive.
    /// </summary>
    public enum WindowState
    {
        Starting,
        Active,
        Ending,
        Inactive
    }
}
