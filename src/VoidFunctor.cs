namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A method with two arguments and no result.
    /// </summary>
    public delegate void VoidFunctor<T1, T2>(T1 arg1, T2 arg2);

    /// <summary>
    /// A method with three arguments and no result.
    /// </summary>
    public delegate void VoidFunctor<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
}
