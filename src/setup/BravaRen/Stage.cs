namespace BravaRen
{
    /// <summary>
    /// The pages of the window.
    /// </summary>
    internal enum Stage { Welcome, Installing, Done, NeedsPermission, Failed }

    /// <summary>
    /// What is installed already: nothing, an older version, or this one.
    /// </summary>
    internal enum Existing { No, Older, Same }
}
