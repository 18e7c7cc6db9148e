namespace ZalviDex.UI.Views.Dialogs
{
    /// <summary>
    /// The answer of OpenImageChoiceDialog; closing the window without a button gives Cancel.
    /// </summary>
    public enum OpenImageChoice
    {
        Cancel = 0,
        ReplaceImage,
        AddAsShape
    }
}
