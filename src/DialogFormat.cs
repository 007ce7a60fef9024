namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// The dialog a message is shown in.
    /// </summary>
    public enum DialogFormat
    {
        OK,
        Question,
        Error,
        Admin,
        OKCancel,
        QuestionCancel,
        NoDialog
    }
}
