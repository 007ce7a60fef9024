namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// The button of a message dialog.
    /// </summary>
    public enum DialogResultCode
    {
        None,
        OK,
        Cancel,
        OKCancel,
        NoDialog
    }
}
