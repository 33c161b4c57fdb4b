namespace FenbeRio
{
    /// <summary>
    /// A category a listing can be filtered by.
    /// </summary>
    public class CategoryObject
    {
        public CategoryObject(int id)
        {
            Id = id;
        }

        public int Id { get; private set; }
    }

    /// <summary>
    /// The categories files are listed under, and the prefix of a category lookup key.
    /// </summary>
    public static class CategoryObjects
    {
        public const string enumFile = ".";

        public static readonly CategoryObject Document = new CategoryObject((int)Category.Document);
        public static readonly CategoryObject Image = new CategoryObject((int)Category.Image);
        public static readonly CategoryObject Music = new CategoryObject((int)Category.Music);
        public static readonly CategoryObject Video = new CategoryObject((int)Category.Video);
        public static readonly CategoryObject Other = new CategoryObject((int)Category.Other);
    }
}
