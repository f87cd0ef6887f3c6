namespace DSLibrary.Drawing
{
    public enum PictureType
    {
        // the signed document itself, as XML
        Normal
    }
}
