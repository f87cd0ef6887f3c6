namespace DSLibrary
{
    /// <summary>
    /// What the file overloads of DSCreator write once the document is signed.
    /// </summary>
    public enum FileType
    {
        None,
        File,
        Picture
    }
}
