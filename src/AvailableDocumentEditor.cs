namespace OneNoteHelperNamespace
{
    /// <summary>
    /// The document editors text can be sent to. The values are stored in PlayerPrefs, so the order
    /// must stay as it is.
    /// </summary>
    public enum AvailableDocumentEditor
    {
        MicrosoftWord,
        OneNote,
        GoogleDocs,
        PDF,
        PowerPoint
    }
}
